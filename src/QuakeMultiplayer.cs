/*
 * Acts as a static bridge between the loader and a multiplayer mod: the loader installs handler
 * delegates and a world reference, and the public methods forward to them, doing nothing or
 * returning a default when a handler is missing. Starting a deathmatch sets the flag and calls
 * StartHandler, and stopping calls StopHandler only if a session is active. HookWorld turns the
 * world's local thing actions and item pickups into public events, while remote changes flow back
 * only into a world in deathmatch. Spawns and the LocalOnly set are shared state filled by other
 * loader code. Subscriber exceptions from LevelLoaded and Released are logged, not propagated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuakeLoader
{
    public static class QuakeMultiplayer
    {
        internal static Action<string, string, float> StartHandler;
        internal static Action StopHandler;
        internal static Func<List<string>> MapsHandler;
        internal static Func<string> ModHandler;
        internal static Func<float> ScaleHandler;
        internal static Quake.QuakeWorld World;

        public static bool Deathmatch { get; private set; }

        public static string LoadedMap { get; internal set; }

        public static string LoadedMod { get; internal set; }

        public static int LevelSerial { get; private set; }

        public static event Action LevelLoaded;
        public static event Action<int, byte> LocalThingAction;
        public static event Action<int> LocalItemTaken;

        public static List<string> Maps()
        {
            // With no handler installed this returns a new empty list rather than null.
            return MapsHandler == null ? new List<string>() : MapsHandler();
        }

        public static void StartDeathmatch(string map, string mod, float metersPerUnit)
        {
            // The flag is set even when no StartHandler is installed, and a null mod reaches the
            // handler as an empty string.
            Deathmatch = true;
            // Copying into a local keeps the null check and the call on the same delegate even if
            // the field is reassigned in between.
            var h = StartHandler;
            if (h != null) h(map, mod ?? "", metersPerUnit);
        }

        public static void StopDeathmatch()
        {
            // The guard makes repeated stops harmless, so StopHandler runs at most once per
            // started session.
            if (!Deathmatch) return;
            Deathmatch = false;
            var h = StopHandler;
            if (h != null) h();
        }

        public static string CurrentMod { get { return ModHandler == null ? "" : ModHandler(); } }

        public static float CurrentScale { get { return ScaleHandler == null ? 0.0254f : ScaleHandler(); } }

        internal static void RaiseLevelLoaded()
        {
            // The serial is bumped before subscribers run, so they already see the new value, and
            // comparing serials lets callers detect a level change.
            LevelSerial++;
            var h = LevelLoaded;
            if (h == null) return;
            try { h(); }
            catch (Exception ex) { Debug.LogError("QuakeMultiplayer.LevelLoaded: " + ex); }
        }

        internal static void HookWorld(Quake.QuakeWorld w)
        {
            World = w;
            // Passing null clears World, which turns both remote apply methods into no-ops.
            if (w == null) return;
            w.ThingAction = (i, act) => { var h = LocalThingAction; if (h != null) h(i, act); };
            w.ItemTakenHere = i => { var h = LocalItemTaken; if (h != null) h(i); };
        }

        public static void ApplyRemoteThing(int index, byte act)
        {
            var w = World;
            // Remote changes are dropped unless a world is hooked and that world is in deathmatch.
            if (w != null && w.Deathmatch) w.ApplyRemote(index, act);
        }

        public static void ApplyRemoteItemTaken(int index)
        {
            var w = World;
            if (w != null && w.Deathmatch) w.RemoteItemTaken(index);
        }

        // ---- spawns & presence ------------------------------------------------------

        public struct Spawn
        {
            public UnityEngine.Vector3 Feet;
            public UnityEngine.Vector3 Forward;
        }

        internal static readonly List<Spawn> Spawns = new List<Spawn>();

        /// <summary>
        /// Callers get a copy, so changing it cannot alter the shared Spawns list.
        /// </summary>
        public static List<Spawn> DeathmatchSpawns() { return new List<Spawn>(Spawns); }

        internal static Action RespawnHandler;
        internal static Action<string> MessageHandler;

        public static void Respawned()
        {
            var h = RespawnHandler;
            if (h != null) h();
        }

        internal static int LocalSpawnDepth;

        public static bool IsLocalOnly(UnityEngine.Transform t)
        {
            // While LocalSpawnDepth is positive, every transform counts as local-only, even null
            // or unregistered ones.
            if (LocalSpawnDepth > 0) return true;
            return t != null && LocalOnly.Contains(t.gameObject);
        }

        internal static readonly HashSet<UnityEngine.GameObject> LocalOnly =
            new HashSet<UnityEngine.GameObject>();

        internal static void Release(UnityEngine.GameObject go)
        {
            // Released fires only for an object actually removed from the set, so releasing the
            // same object twice raises it once.
            if (go == null || !LocalOnly.Remove(go)) return;
            var h = Released;
            if (h == null) return;
            try { h(go); }
            catch (Exception ex) { Debug.LogError("QuakeMultiplayer.Released: " + ex); }
        }

        internal static void Forget(UnityEngine.GameObject go)
        {
            // Unlike Release, this removes the object without raising Released.
            if (go != null) LocalOnly.Remove(go);
        }

        // ---- messages & sound ----------------------------------------------------

        public static void Message(string text)
        {
            var h = MessageHandler;
            if (h != null && !string.IsNullOrEmpty(text)) h(text);
        }

        public static void CenterPrint(string text)
        {
            if (!string.IsNullOrEmpty(text)) Unity.CenterPrint.Show(text);
        }

        public static void Sound(string sample, UnityEngine.Vector3 at)
        {
            Unity.QuakeSfx.Play(sample, at, 1f);
        }

        public static event Action<UnityEngine.GameObject> Released;
    }
}
