using System.IO;
using UnityEngine;
using Xunit;

namespace QuakeLoader.Tests;

public class PluginTests
{
    [Fact]
    public void LoadButtonBuildsTheMapAndPlacesThePlayerAtItsStart()
    {
        using var rig = new Rig().Start();
        rig.Load("start");
        Assert.Contains("Built start \"Test Start\"", rig.Log);
        Assert.True(FistVR.GM.CurrentPlayerRoot.position.y > 400f, rig.Log);
    }
}
