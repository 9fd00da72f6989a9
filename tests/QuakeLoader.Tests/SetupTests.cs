// The plug-in's setup: finding the Quake data (QuakeDir, the data folder, Steam's libraries), the config it
// reads at start and writes back, the Harmony patches, and the post-processing it turns off in a level.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuakeLoader.Example;
using QuakeLoader.Unity;
using UnityEngine;
using Xunit;
using static QuakeLoader.Tests.PluginTests;

namespace UnityEngine.Rendering.PostProcessing { public class PostProcessLayer : MonoBehaviour { } }
namespace AmplifyBloom { public class AmplifyBloomBase : UnityEngine.MonoBehaviour { } }

namespace QuakeLoader.Tests
{
    public class SetupTests
    {
        class Bloom : AmplifyBloom.AmplifyBloomBase { }

        static string Ready(Rig rig) => rig.Log.Split('\n').Single(l => l.Contains(" ready. Quake data: ")).Trim();

        /// <summary>
        /// The note must name the config file and its folder must be where the data is found.
        /// Rewriting it and starting again checks the note is only created when absent: a restart
        /// that rewrote it would bring back the default text instead of "mine".
        /// </summary>
        [Fact]
        public void TheDataFolderGetsItsNoteOnceAndIsWhereTheDataIsFound()
        {
            using var rig = Quick().Start();
            var note = Path.Combine(rig.DataFolder, "PUT YOUR PAKS HERE.txt");
            Assert.Contains("local.quakeloader.cfg", File.ReadAllText(note));
            Assert.EndsWith("Quake data: " + Path.Combine(rig.DataFolder, "id1") + " (pak0.pak)", Ready(rig));
            File.WriteAllText(note, "mine");
            Rig.Reset();
            GameHost.Start(rig.Dir.Path);
            Assert.Equal("mine", File.ReadAllText(note));
        }

        /// <summary>
        /// One case is a quoted path to the Quake folder and the other a path ending in id1; both
        /// must resolve to the same id1 folder.
        /// </summary>
        [Theory]
        [InlineData("\"{0}\"")]
        [InlineData("{0}/id1")]
        public void QuakeDirPointsAtTheQuakeFolderOrItsId1AndTheModBesideId1IsFound(string value)
        {
            using var rig = Quick();
            var root = Path.Combine(rig.Dir.Path, "My Quake");
            QuakeData.WriteGameDir(root);
            // The mod sits beside id1 with a pak holding only modmap, so "Built modmap" can only
            // come from the mod's pak.
            Directory.CreateDirectory(Path.Combine(root, "mymod"));
            File.WriteAllBytes(Path.Combine(root, "mymod", "pak0.pak"), QuakeData.Pak(new Dictionary<string, byte[]> { { "maps/modmap.bsp", QuakeData.E1m1Map().ToBsp() } }));
            // The new keys are appended to the existing config so its earlier settings stay. With
            // data: false the data folder holds no paks, as the no-data test shows, so the id1
            // found must come from QuakeDir.
            rig.Config(File.ReadAllText(rig.ConfigFile) + "QuakeDir = " + string.Format(value, root) + "\nMod = mymod\nMap = modmap\n").Start(data: false);
            Assert.EndsWith("Quake data: " + Path.Combine(root, "id1") + " (pak0.pak)", Ready(rig));
            rig.Press("Load modmap");
            Assert.Contains("Built modmap", rig.Log);
        }

        /// <summary>Makes the game's folder (rig.Dir) sit in a Steam library whose libraryfolders.vdf lists another
        /// library holding Quake (in common/Quake, or the manifest's installdir); returns Quake's folder.</summary>
        static (string quake, string lib) FakeSteam(Rig rig, string vdf, string installDir)
        {
            var lib = Path.Combine(rig.Dir.Path, "Other Library");
            // A steamapps folder directly in the game's folder makes that folder the Steam root
            // whose libraryfolders.vdf is read.
            Directory.CreateDirectory(Path.Combine(rig.Dir.Path, "steamapps"));
            File.WriteAllText(Path.Combine(rig.Dir.Path, "steamapps", "libraryfolders.vdf"), vdf.Replace("{0}", lib));
            var quake = Path.Combine(lib, "steamapps", "common", installDir ?? "Quake");
            QuakeData.WriteGameDir(quake);
            // Without a manifest the finder must rely on the default common/Quake folder name.
            if (installDir != null)
                File.WriteAllText(Path.Combine(lib, "steamapps", "appmanifest_2310.acf"), "\"AppState\"\n{\n\t\"appid\"\t\"2310\"\n\t\"installdir\"\t\"" + installDir + "\"\n}\n");
            return (quake, lib);
        }

        /// <summary>
        /// Old-format library list: library paths are plain numbered values beside other keys such
        /// as ContentStatsID. FakeSteam swaps {0} for the library path.
        /// </summary>
        const string OldVdf = "\"LibraryFolders\"\n{\n\t\"ContentStatsID\"\t\"-42\"\n\t\"1\"\t\"{0}\"\n}\n";

        /// <summary>
        /// The second case is the nested format, where each library has a path and an apps block,
        /// paired with a manifest whose installdir is not the default folder name.
        /// </summary>
        [Theory]
        [InlineData(OldVdf, null)]
        [InlineData("\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"{0}\"\n\t\t\"apps\"\n\t\t{\n\t\t\t\"2310\"\t\"1\"\n\t\t}\n\t}\n}\n", "Quake Rerelease")]
        public void SteamsQuakeIsFoundThroughTheLibraryFoldersOfTheSteamAboveTheGame(string vdf, string installDir)
        {
            using var rig = Quick();
            var (quake, lib) = FakeSteam(rig, vdf, installDir);
            rig.Start(data: false);
            Assert.Contains("Found Quake's Steam install: " + quake + " (Steam library " + lib, rig.Log);
            Assert.EndsWith("Quake data: " + Path.Combine(quake, "id1") + " (pak0.pak)", Ready(rig));
        }

        [Fact]
        public void AQuakeDirWithoutPaksFallsBackToSteamWithOneWarning()
        {
            // QuakeDir names a folder with no PAKs, so the Steam install from FakeSteam must be
            // used instead.
            using var rig = Quick("QuakeDir = /nowhere/quake\n");
            var (quake, _) = FakeSteam(rig, OldVdf, null);
            // Load is pressed twice, yet the fallback warning must appear exactly once.
            rig.Start(data: false).Press("Load start").Press("Load start");
            Assert.Single(rig.Log.Split('\n'), l => l.Contains("QuakeDir '/nowhere/quake' has no Quake PAKs; using the Steam install at " + quake + " instead."));
            Assert.NotNull(Level("start"));
        }

        [Fact]
        public void WithNoDataAnywhereLoadSaysWhereToPutIt()
        {
            using var rig = Quick().Start(data: false);
            Assert.Contains("Steam check: ", rig.Log);
            // With no data anywhere the message lists the data folder as the only place looked in,
            // and no level object is made.
            rig.Press("Load start");
            Assert.Contains("No Quake data found. Put id1\\pak0.pak and pak1.pak (from your Quake, or LibreQuake's) in " + rig.DataFolder
                + ", or set QuakeDir in local.quakeloader.cfg. Looked in: " + rig.DataFolder, rig.Log);
            Assert.Null(Level("start"));
        }

        [Fact]
        public void WeaponIdsPerSlotAreTriedInOrderAndOldDefaultsAreUpdated()
        {
            // Shotgun's list has an unknown id and an empty entry before BreakActionShorty, so the
            // first id that exists is used. Nailgun's old default list is replaced, an empty
            // SuperShotgun is written back filled in, and a single valid SuperNailgun is kept as
            // it is.
            using var rig = new Rig().Config("[General]\nFirstLoadScene = \n[Weapons]\nShotgun = NoSuchGun, ,BreakActionShorty\n"
                + "Nailgun = MP5A3, MP5A2, MP5A5\nSuperShotgun = \nSuperNailgun = AKM47\n").Start();
            var cfg = File.ReadAllText(rig.ConfigFile);
            Assert.Contains("Weapons/Nailgun: old default 'MP5A3,MP5A2,MP5A5' updated to 'MauserAssaultCarbine'.", rig.Log);
            Assert.Contains("Nailgun = MauserAssaultCarbine\n", cfg);
            Assert.Contains("SuperShotgun = BreakActionShorty\n", cfg);
            Assert.Contains("SuperNailgun = AKM47\n", cfg);
            rig.Press("Load start");
            Assert.Contains("Shotgun is BreakActionShorty", rig.Log);
        }

        [Fact]
        public void APouchOffsetOfAnotherShapeKeepsTheDefault()
        {
            // Two components where three are needed, so the value is rejected and the default (0,
            // -0.4, 0.18) stays.
            using var rig = new Rig().Config("[Gameplay]\nPouchOffset = 0.1,0.2\n").Start();
            Assert.Equal(new Vector3(0f, -0.4f, 0.18f), rig.Plugin.GetComponent<AmmoPouch>().PouchOffset);
        }

        [Fact]
        public void TheLevelIsBuiltAtTheConfiguredOrigin()
        {
            // OriginOffset applies to both x and z: -40.5 and height 120 give (-40.5, 120, -40.5).
            // The player's feet must land just above that height.
            using var rig = Quick("OriginHeight = 120\nOriginOffset = -40.5\n").Start();
            rig.Press("Load start");
            Assert.Equal(new Vector3(-40.5f, 120f, -40.5f), Level("start").transform.position);
            Assert.InRange(Feet.y, 119.9f, 120.2f);
        }

        [Fact]
        public void ASettingChangedOnTheTabletIsSavedAndReadBackAtTheNextStart()
        {
            using var rig = new Rig().Start();
            // Each press advances a setting to its next value: Normal becomes Hard, saved as Skill
            // = 2, and Off becomes PerGame.
            rig.Press("Skill: Normal", 0).Press("Random guns Off", 0);
            var cfg = File.ReadAllText(rig.ConfigFile);
            Assert.Contains("Skill = 2\n", cfg);
            Assert.Contains("Randomize = PerGame\n", cfg);
            Rig.Reset();
            // The second start must read the saved values back, so the tablet shows Hard and
            // PerGame.
            GameHost.Start(rig.Dir.Path);
            Assert.Contains("Skill: Hard | Scale", GameHost.TabletText());
            Assert.Contains("Random guns PerGame |", GameHost.TabletText());
        }

        [Fact]
        public void EveryHarmonyPatchIsApplied()
        {
            using var rig = new Rig().Start();
            // Method names are sorted, so the comparison does not depend on the order the patches
            // were applied in. The expected list is sorted too.
            var patched = new HarmonyLib.Harmony(Plugin.Guid).GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            Assert.Equal(new[] { "Explosion.Explode", "FVRMovementManager.UpdateSmoothLocomotion", "FVRPlayerBody.get_IsInfiniteAmmo",
                "FVRPlayerBody.PlayerEntityUpdate", "FVRPlayerBody.RegisterPlayerHit", "GrenadeExplosion.Explode", "SosigLink.Damage" }, patched);
            // No "failed" in the log means no patch reported an error while being applied.
            Assert.DoesNotContain("failed", rig.Log);
        }

        [Fact]
        public void PostProcessingIsOffWhileALevelIsLoadedAndBackOnAfterUnload()
        {
            using var rig = Quick().Start();
            // The camera carries a post-process layer, an enabled bloom and a bloom that was
            // already disabled. One Host.Frame runs before the first check.
            var cam = new GameObject("Camera (eye)");
            cam.AddComponent<Camera>();
            var layer = cam.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessLayer>();
            var bloom = cam.AddComponent<Bloom>();
            var off = cam.AddComponent<Bloom>();
            off.enabled = false;
            Host.Frame();
            Assert.True(layer.enabled && bloom.enabled);
            rig.Press("Load start");
            // While the level is loaded, both enabled effects must be switched off.
            Assert.False(layer.enabled || bloom.enabled);
            rig.Press("Unload level");
            Assert.True(layer.enabled && bloom.enabled);
            // Only components the plug-in turned off are restored, so the bloom that was disabled
            // beforehand stays off and the count is 2: the layer plus one bloom.
            Assert.False(off.enabled);
            Assert.Contains("Post-FX restored (2 components).", rig.Log);
        }
    }
}
