/*
 * Harmony hooks on the player body, driven by static fields that other code sets. A prefix on
 * RegisterPlayerHit rewrites the incoming damage and can skip the game's own handling. A postfix
 * on PlayerEntityUpdate raises the visibility of the player's AI entities.
 */
using FistVR;
using HarmonyLib;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // hits on the player's body: invulnerability and the pentagram cancel them, armor absorbs part of the rest
    [HarmonyPatch(typeof(FVRPlayerBody), "RegisterPlayerHit")]
    public static class ArmorPatch
    {
        public static QuakePlayer Player;
        public static bool Active;
        public static float Now;
        public static bool Invulnerable;

        /// <summary>
        /// Returning false skips the game's hit handling, so a zeroed hit does nothing at all.
        /// Invulnerable wins even when Active is off or Player is null.
        /// </summary>
        private static bool Prefix(FVRPlayerBody __instance, ref float __0)
        {
            if (Invulnerable) { __0 = 0f; return false; }
            if (!Active || Player == null || __0 <= 0f) { return true; }
            if (Player.Has(QPowerup.Pent, Now)) { __0 = 0f; return false; }
            float max = __instance.GetMaxHealthPlayerRaw();
            if (max <= 0f) { return true; }
            // Absorb takes the damage and max health over 100 (max 5000 gives 50), and its result
            // is the damage the game applies.
            __0 = Player.Absorb(__0, max / 100f);
            return true;
        }
    }

    // while invisible, the player's AI entities get a raised visibility multiplier
    [HarmonyPatch(typeof(FVRPlayerBody), "PlayerEntityUpdate")]
    public static class InvisibilityPatch
    {
        public static bool Invisible;

        /// <summary>
        /// This runs after every PlayerEntityUpdate call, so 2.2 is written again on each update
        /// while Invisible holds.
        /// </summary>
        private static void Postfix(System.Collections.Generic.List<AIEntity> ___PlayerEntities)
        {
            if (!Invisible || ___PlayerEntities == null) { return; }
            foreach (AIEntity entity in ___PlayerEntities)
            {
                if (entity != null) { entity.VisibilityMultiplier = 2.2f; }
            }
        }
    }
}
