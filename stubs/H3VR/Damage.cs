// Stand-in for the game's own code (H3VR, Assembly-CSharp), which can't be had here: damage and explosions.
// A Damage is a bundle of kinds of harm handed to whatever IFVRDamageable is hit; explosions go off once.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class Damage
    {
        public enum DamageClass { Projectile, Explosive }

        public DamageClass Class;
        public float Dam_Blunt;
        public float Dam_Piercing;
        public float Dam_Cutting;
        public float Dam_TotalKinetic;
        public float Dam_Thermal;
        public float Dam_TotalEnergetic;
        public Vector3 point;
    }

    public interface IFVRDamageable
    {
        void Damage(Damage d);
    }

    /// <summary>A part of a sosig (the game's enemies); hits wear down its integrity.</summary>
    public class SosigLink : MonoBehaviour, IFVRDamageable
    {
        public float m_integrity = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Damage(Damage d)
        {
            m_integrity -= Mathf.Max(d.Dam_TotalKinetic, d.Dam_Blunt + d.Dam_Piercing + d.Dam_Cutting) + d.Dam_Thermal;
        }
    }

    /// <summary>An explosion effect; Explode sets it off once.</summary>
    public class Explosion : MonoBehaviour
    {
        public float ExplosionRadius = 2f;
        public bool DoesRadiusDamage = true;
        public float ExplosiveForce;
        public float PointsDamageMax = 1000f;
        public int ShrapnelAmount;
        private bool m_hasExploded;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Explode()
        {
            if (m_hasExploded) return;
            m_hasExploded = true;
        }
    }

    /// <summary>A grenade's blast; Explode sets it off once.</summary>
    public class GrenadeExplosion : MonoBehaviour
    {
        public float ExplosionRadius = 3f;
        public float ExplosiveForce;
        public float MaxDam = 1000f;
        private bool m_hasExploded;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Explode()
        {
            if (m_hasExploded) return;
            m_hasExploded = true;
        }
    }
}
