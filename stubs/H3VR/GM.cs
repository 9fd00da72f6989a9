// Stand-in for the game's own code (H3VR, Assembly-CSharp), which can't be had here: the game manager and scene state.
// The host sets GM's statics as the game does on scene load; SteamVR_LoadLevel switches the stand-in scene.
using System.Collections;
using UnityEngine;

namespace FistVR
{
    /// <summary>A manager the game keeps one of; Instance is set when the component wakes.</summary>
    public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
    {
        public static T Instance;

        protected virtual void Awake() { Instance = (T)this; }
    }

    /// <summary>
    /// The player's current rig and the scene's settings. The host creates the rig and fills these,
    /// and adds a GM component somewhere so ManagerSingleton&lt;GM&gt;.Instance exists.
    /// </summary>
    public class GM : ManagerSingleton<GM>
    {
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRMovementManager CurrentMovementManager;
        public static Transform CurrentPlayerRoot;
        public static FVRSceneSettings CurrentSceneSettings;
        public static GameOptions Options = new GameOptions();

        public static bool IsDead() { return CurrentPlayerBody != null && CurrentPlayerBody.m_isDead; }

        /// <summary>Revives a dead player with full health where he stands.</summary>
        public void BringBackPlayer()
        {
            if (CurrentPlayerBody != null) CurrentPlayerBody.Revive();
        }
    }

    public class GameOptions
    {
        public MovementOptions MovementOptions = new MovementOptions();
    }

    public class MovementOptions
    {
        public enum TwinStickLeftRightSetup { LeftStickMove, RightStickMove }

        public TwinStickLeftRightSetup TwinStickLeftRightState = TwinStickLeftRightSetup.LeftStickMove;
    }

    public delegate void ShotFired(FVRFireArm firearm);

    /// <summary>Per-scene settings: the death fade and respawn delay, and the shot-fired event guns raise.</summary>
    public class FVRSceneSettings : MonoBehaviour
    {
        public float PlayerDeathFade = 2f;
        public float PlayerRespawnLoadDelay = 1f;
        public event ShotFired ShotFiredEvent;

        public void OnShotFired(FVRFireArm firearm)
        {
            if (ShotFiredEvent != null) ShotFiredEvent(firearm);
        }
    }
}

/// <summary>
/// Scene switching with a fade: Begin starts it, loading stays true until the new scene is active and one
/// frame has passed.
/// </summary>
public class SteamVR_LoadLevel : MonoBehaviour
{
    static SteamVR_LoadLevel _active;
    public static bool loading { get { return _active != null; } }

    public string levelName;
    public float fadeOutTime;

    public static void Begin(string levelName, bool showGrid = false, float fadeOutTime = 0.5f)
    {
        var go = new GameObject("loader");
        DontDestroyOnLoad(go);
        _active = go.AddComponent<SteamVR_LoadLevel>();
        _active.levelName = levelName;
        _active.fadeOutTime = fadeOutTime;
        _active.StartCoroutine(_active.LoadLevel());
    }

    IEnumerator LoadLevel()
    {
        yield return new WaitForSeconds(fadeOutTime);
        Host.LoadScene(levelName);
        yield return null;
        _active = null;
        Destroy(gameObject);
    }
}
