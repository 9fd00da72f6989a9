using System;
using FistVR;
using HarmonyLib;

namespace QuakeLoader.Unity
{
    // No-reloading: a gun asks the player's body whether infinite ammo is on before it spends a round. While
    // Active, the answer is whether the Quake ammo count still covers a shot from a held gun, so the shot is
    // paid from the pouch's counts (the pouch charges it on ShotFired) instead of the magazine.
    [HarmonyPatch(typeof(FVRPlayerBody), "IsInfiniteAmmo", MethodType.Getter)]
    public static class NoReloadPatch
    {
        /// <summary>Set every frame by the pouch while it runs a level with reloading off.</summary>
        public static bool Active;

        /// <summary>True when a held gun's Quake ammo covers a shot; null when no pouch hooks shots.</summary>
        public static Func<bool> Covered;

        /// <summary>
        /// Runs after the getter, so the game's own answer stands whenever no-reloading is off.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (!Active || Covered == null) { return; }
            __result = Covered();
        }
    }
}
