using System;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity {
    // Explosions that hurt reach the player as a blast from their centre. FistVR.Explosion and
    // FistVR.GrenadeExplosion are separate classes, so each is patched on its own.
    [HarmonyPatch(typeof(Explosion), "Explode")]
    public static class ExplosionPatch {

        /// <summary>
        /// Blast damage to the player, scaled by four while Quad is on, so 120 becomes 480.
        /// </summary>
        public const float QuakeDamage = 120f;

        // The prefix records whether the explosion had already gone off before this call.
        private static void Prefix(bool ___m_hasExploded, out bool __state) {
            // Harmony passes __state from the prefix to the postfix. Together with the flag after
            // the call, this isolates the one call that sets m_hasExploded.
            __state = ___m_hasExploded;
        }

        // A blast has a radius over a tenth of a metre and some way to hurt. Smoke, flash and gas are not blasts.
        public static bool IsBlast(Explosion e) {
            return e != null && IsBlast(e.gameObject.name, e.ExplosionRadius,
                e.DoesRadiusDamage || e.ExplosiveForce > 0f
                    || e.ShrapnelAmount > 0 || e.PointsDamageMax > 0f);
        }

        // For FistVR.GrenadeExplosion, MaxDam and ExplosiveForce are what say that it hurts.
        public static bool IsBlast(GrenadeExplosion e) {
            return e != null && IsBlast(e.gameObject.name, e.ExplosionRadius, e.MaxDam > 0f || e.ExplosiveForce > 0f);
        }

        private static bool IsBlast(string name, float radius, bool hurts) {
            return radius > 0.1f && hurts
                && name.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Gas", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Shared so the log and the applied damage are produced from the same test.
        public static void Exploded(Component c, bool blast, string details) {
            MonsterManager m = MonsterManager.Instance;
            // With no monsters, or no manager, nothing is logged and no damage is dealt.
            if (m == null || MonsterManager.All.Count == 0 || c == null) {
                return;
            }
            m.LogExplosion(c.gameObject.name + ": " + details + (blast ? "" : ": not a blast, ignored"));
            // Non-blasts are logged but do no damage. So does a blast that SameAsLastBlast reports
            // for this position.
            if (!blast || m.SameAsLastBlast(c.transform.position)) {
                return;
            }
            // Failures are logged here so they do not escape into the game's Explode call.
            try {
                m.PlayerBlast(c.transform.position, QuakeDamage * (QuadPatch.Quad ? 4f : 1f));
            } catch (Exception e) {
                if (m.Log != null) {
                    m.Log.LogWarning("Explosion: " + e.Message);
                }
            }
        }

        private static void Postfix(Explosion __instance, bool ___m_hasExploded, bool __state) {
            // Acts only when m_hasExploded went from false to true during this call. Repeat calls
            // after the explosion, and calls that did not set it, are ignored.
            if (__state || !___m_hasExploded || __instance == null) {
                return;
            }
            Exploded(__instance, IsBlast(__instance),
                "radius " + __instance.ExplosionRadius.ToString("0.##") + " m, force " + __instance.ExplosiveForce
                + ", radius damage " + __instance.DoesRadiusDamage + " (" + __instance.PointsDamageMax + "), shrapnel " + __instance.ShrapnelAmount);
        }
    }

    [HarmonyPatch(typeof(GrenadeExplosion), "Explode")]
    public static class GrenadeExplosionPatch {

        private static void Prefix(bool ___m_hasExploded, out bool __state) {
            __state = ___m_hasExploded;
        }

        /// <summary>
        /// Same false-to-true test as ExplosionPatch, applied to FistVR.GrenadeExplosion.
        /// </summary>
        private static void Postfix(GrenadeExplosion __instance, bool ___m_hasExploded, bool __state) {
            if (__state || !___m_hasExploded || __instance == null) {
                return;
            }
            ExplosionPatch.Exploded(__instance, ExplosionPatch.IsBlast(__instance),
                "grenade, radius " + __instance.ExplosionRadius.ToString("0.##") + " m, force " + __instance.ExplosiveForce + ", damage " + __instance.MaxDam);
        }
    }

    // While swimming or frozen, smooth locomotion velocity is cleared, and any turn of the movement root made
    // during smooth locomotion is applied about the head instead of about the root.
    [HarmonyPatch(typeof(FVRMovementManager), "UpdateSmoothLocomotion")]
    public static class SwimPatch {

        /// <summary>
        /// Captured by the prefix for the postfix. Active stays false when neither flag is set, and
        /// the postfix then does nothing.
        /// </summary>
        public struct Before {
            public bool Active;
            public Vector3 Root;
            public Vector3 Head;
            public Quaternion Rot;
        }

        /// <summary>
        /// Returns a ref, so assigning through LocoVel writes the private field on the given
        /// instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<FVRMovementManager, Vector3> LocoVel =
            AccessTools.FieldRefAccess<FVRMovementManager, Vector3>("m_smoothLocoVelocity");

        public static bool Swimming;
        public static bool Frozen;

        private static void Prefix(FVRMovementManager __instance, out Before __state) {
            __state = new Before();
            if (!Swimming && !Frozen) {
                return;
            }
            FVRPlayerBody body = GM.CurrentPlayerBody;
            Transform t = __instance.transform;
            __state.Active = true;
            __state.Root = t.position;
            __state.Rot = t.rotation;
            // Without a body or head, the head point falls back to the root, and the turn then
            // pivots about the root as before.
            __state.Head = body != null && body.Head != null ? body.Head.position : t.position;

            // The velocity is cleared both before and after the original update runs.
            LocoVel(__instance) = Vector3.zero;
        }

        private static void Postfix(FVRMovementManager __instance, Before __state) {
            if (!__state.Active) {
                return;
            }
            Transform t = __instance.transform;
            // The rotation the original applied during this call.
            Quaternion dq = t.rotation * Quaternion.Inverse(__state.Rot);
            // Pivot at the head's x and z, at root height. For a turn about the vertical axis,
            // Root minus onHead has zero y, so the root keeps its height.
            Vector3 onHead = new Vector3(__state.Head.x, __state.Root.y, __state.Head.z);
            // The position is rebuilt from the saved root, so any translation made by the original
            // is dropped. Root at (0,0,0), head at (1,1.7,0), 180° turn: the root moves to (2,0,0)
            // and the head stays over x = 1.
            t.position = onHead + dq * (__state.Root - onHead);
            LocoVel(__instance) = Vector3.zero;
        }
    }

    // While Quad is on, every kind of damage dealt to a sosig link is multiplied by four.
    [HarmonyPatch(typeof(SosigLink), "Damage")]
    public static class QuadPatch {

        /// <summary>
        /// Also read by ExplosionPatch for the player's blast damage.
        /// </summary>
        public static bool Quad;

        /// <summary>
        /// __0 is the first argument of SosigLink.Damage. It is changed in place before the
        /// original reads it.
        /// </summary>
        private static void Prefix(Damage __0) {
            if (!Quad || __0 == null) {
                return;
            }
            __0.Dam_Blunt *= 4f;
            __0.Dam_Cutting *= 4f;
            __0.Dam_Piercing *= 4f;
            __0.Dam_Thermal *= 4f;
            __0.Dam_TotalKinetic *= 4f;
        }
    }
}
