// Stand-in for the game's own code (H3VR, Assembly-CSharp), which can't be had here: holdable items, guns and ammunition.
// Plain components holding their counts and types; a gun fires by spending a live round and casting a ray from its muzzle.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType { a762_51_Nato, a792_33_Kurz, a792_57_Mauser, a12g_Shotgun, a40_46_Grenade, aRPG7Rocket }

    public enum FireArmRoundClass { FMJ, Buckshot, HE }

    public enum FireArmMagazineType { mNone, mMauserCarbine, mStG44 }

    public enum FireArmClipType { None, Stripper5 }

    /// <summary>Anything a hand can hold; m_hand is the hand holding it.</summary>
    public class FVRInteractiveObject : MonoBehaviour
    {
        public FVRViveHand m_hand;
        public bool IsHeld { get { return m_hand != null; } }
    }

    /// <summary>A physical item: its database entry and the quickbelt slot it sits in.</summary>
    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public FVRObject ObjectWrapper;
        public FVRQuickBeltSlot QuickbeltSlot;
        public Rigidbody RootRigidbody { get { return GetComponent<Rigidbody>(); } }

        public void SetQuickBeltSlot(FVRQuickBeltSlot slot)
        {
            if (QuickbeltSlot != null) QuickbeltSlot.CurObject = null;
            QuickbeltSlot = slot;
            if (slot == null) return;
            slot.CurObject = this;
            transform.SetPositionAndRotation(slot.transform.position, slot.transform.rotation);
        }
    }

    /// <summary>A second grip on a gun.</summary>
    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;
    }

    /// <summary>
    /// A gun. Its chambers are the FVRFireArmChamber components below it; Fire spends a live round (chamber
    /// first, then magazine, then clip) unless the player's infinite-ammo buff covers it, raises the scene's
    /// ShotFiredEvent and hurts what the ray from the muzzle hits.
    /// </summary>
    public class FVRFireArm : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmMagazineType MagazineType;
        public FireArmClipType ClipType;
        public bool UsesClips;
        public FVRFireArmMagazine Magazine;
        public FVRFireArmClip Clip;
        public Transform MuzzlePos;
        /// <summary>Energy (J) one shot deals as piercing damage.</summary>
        public float ShotDamage = 500f;

        public List<FVRFireArmChamber> GetChambers() { return new List<FVRFireArmChamber>(GetComponentsInChildren<FVRFireArmChamber>()); }

        /// <summary>Takes a detachable magazine out; it stays where it was.</summary>
        public void EjectMag(bool physical)
        {
            if (Magazine == null || Magazine.IsIntegrated) return;
            Magazine.FireArm = null;
            Magazine.transform.SetParent(null, true);
            Magazine = null;
        }

        public bool Fire()
        {
            FVRFireArmChamber live = null;
            foreach (FVRFireArmChamber c in GetChambers()) if (c.IsFull && !c.IsSpent) { live = c; break; }
            bool mag = Magazine != null && Magazine.m_numRounds > 0, clip = Clip != null && Clip.m_numRounds > 0;
            if (live == null && !mag && !clip) return false;
            if (GM.CurrentPlayerBody == null || !GM.CurrentPlayerBody.IsInfiniteAmmo)
            {
                if (live != null) live.IsSpent = true;
                else if (mag) Magazine.m_numRounds--;
                else Clip.m_numRounds--;
            }
            if (GM.CurrentSceneSettings != null) GM.CurrentSceneSettings.OnShotFired(this);
            Transform muzzle = MuzzlePos != null ? MuzzlePos : transform;
            RaycastHit hit;
            if (Physics.Raycast(muzzle.position, muzzle.forward, out hit, 1000f, ~0, QueryTriggerInteraction.Ignore))
                for (Transform t = hit.collider.transform; t != null; t = t.parent)
                    foreach (MonoBehaviour b in t.GetComponents<MonoBehaviour>())
                        if (b is IFVRDamageable)
                        {
                            ((IFVRDamageable)b).Damage(new Damage { Class = Damage.DamageClass.Projectile, Dam_Piercing = ShotDamage, Dam_TotalKinetic = ShotDamage, point = hit.point });
                            return true;
                        }
            return true;
        }
    }

    /// <summary>A chamber holding at most one round, live or spent.</summary>
    public class FVRFireArmChamber : FVRInteractiveObject
    {
        public FireArmRoundType RoundType;
        public bool IsFull;
        public bool IsSpent;

        public void Unload() { IsFull = false; IsSpent = false; }
    }

    /// <summary>A magazine: a count of rounds up to its capacity, in a gun (FireArm) or loose.</summary>
    public class FVRFireArmMagazine : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsIntegrated;
        public int m_capacity = 10;
        public int m_numRounds;
        public FVRFireArm FireArm;

        public void ForceEmpty() { m_numRounds = 0; }

        public void ReloadMagWithTypeUpToAmount(FireArmRoundClass rClass, int amount)
        {
            RoundClass = rClass;
            m_numRounds = Mathf.Clamp(amount, 0, m_capacity);
        }

        /// <summary>A held magazine brought to a gun of its type (within 0.15 m) goes in, as at the gun's magazine well.</summary>
        void Update()
        {
            if (m_hand == null || FireArm != null) return;
            foreach (FVRFireArm gun in FindObjectsOfType<FVRFireArm>())
                if (gun.MagazineType == ObjectWrapper?.MagazineType && Vector3.Distance(gun.transform.position, transform.position) < 0.15f)
                { Load(gun); return; }
        }

        /// <summary>Puts the magazine into the gun, out of the hand, in place of the gun's own.</summary>
        public void Load(FVRFireArm fireArm)
        {
            if (m_hand != null) m_hand.EndInteractionIfHeld(this);
            if (QuickbeltSlot != null) SetQuickBeltSlot(null);
            fireArm.EjectMag(false);
            FireArm = fireArm;
            fireArm.Magazine = this;
            transform.SetParent(fireArm.transform, true);
            transform.localPosition = Vector3.zero;
        }
    }

    /// <summary>A stripper or en-bloc clip: a count of rounds up to its capacity.</summary>
    public class FVRFireArmClip : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public int m_capacity = 5;
        public int m_numRounds;
        public FVRFireArm FireArm;

        public void ReloadClipWithTypeUpToAmount(FireArmRoundClass rClass, int amount)
        {
            RoundClass = rClass;
            m_numRounds = Mathf.Clamp(amount, 0, m_capacity);
        }
    }

    /// <summary>A revolver speedloader; its chambers are the SpeedloaderChamber components below it.</summary>
    public class Speedloader : FVRPhysicalObject
    {
        public List<SpeedloaderChamber> Chambers { get { return new List<SpeedloaderChamber>(GetComponentsInChildren<SpeedloaderChamber>()); } }
    }

    public class SpeedloaderChamber : MonoBehaviour
    {
        public FireArmRoundType Type;
        public FireArmRoundClass LoadedClass;
        public bool IsLoaded;

        public void Load(FireArmRoundClass rclass, bool playSound) { LoadedClass = rclass; IsLoaded = true; }

        public void Unload() { IsLoaded = false; }
    }

    /// <summary>A loose cartridge; ProxyRounds are more cartridges stacked with it.</summary>
    public class FVRFireArmRound : FVRPhysicalObject
    {
        public class ProxyRound { }

        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsSpent;
        public int NumProjectiles = 1;
        public GameObject BallisticProjectilePrefab;
        public GameObject ProjectilePrefab;
        public List<ProxyRound> ProxyRounds = new List<ProxyRound>();

        /// <summary>A held round brought to a gun of its type (within 0.15 m) fills an empty chamber, as at the breech.</summary>
        void Update()
        {
            if (m_hand == null) return;
            foreach (FVRFireArm gun in FindObjectsOfType<FVRFireArm>())
                if (gun.RoundType == RoundType && Vector3.Distance(gun.transform.position, transform.position) < 0.15f)
                    foreach (FVRFireArmChamber c in gun.GetChambers())
                        if (!c.IsFull || c.IsSpent)
                        {
                            c.IsFull = true; c.IsSpent = false;
                            m_hand.EndInteractionIfHeld(this);
                            Destroy(gameObject);
                            return;
                        }
        }
    }

    /// <summary>A projectile, with the submunitions it releases.</summary>
    public class BallisticProjectile : MonoBehaviour
    {
        public enum SubmunitionType { }

        public class Submunition
        {
            public SubmunitionType Type;
            public List<GameObject> Prefabs = new List<GameObject>();
        }

        public List<Submunition> Submunitions = new List<Submunition>();
    }

    /// <summary>A gun mounted on another, such as an underbarrel launcher.</summary>
    public class AttachableFirearm : MonoBehaviour
    {
        public FireArmRoundType RoundType;
    }

    public class AttachableBreakActions : AttachableFirearm
    {
        public FVRFireArmChamber Chamber;
        public bool m_isBreachOpen;
    }

    /// <summary>The grip by which a mounted gun is held.</summary>
    public class AttachableFirearmInterface : FVRInteractiveObject
    {
        public AttachableFirearm FA;
    }

    /// <summary>The round classes each round type comes in, each with its cartridge item.</summary>
    public class FVRFireArmRoundDisplayData
    {
        public class DisplayDataClass
        {
            public FireArmRoundClass Class;
            public FVRObject ObjectID;
        }

        public DisplayDataClass[] Classes = new DisplayDataClass[0];
    }

    /// <summary>The ammunition manager: the host registers round types in SRoundDisplayDataDic; the first class is the default.</summary>
    public static class AM
    {
        public static Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData> SRoundDisplayDataDic = new Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData>();

        public static FireArmRoundClass GetDefaultRoundClass(FireArmRoundType type)
        {
            FVRFireArmRoundDisplayData d;
            return SRoundDisplayDataDic.TryGetValue(type, out d) && d.Classes.Length > 0 ? d.Classes[0].Class : default(FireArmRoundClass);
        }

        public static FVRObject GetRoundSelfPrefab(FireArmRoundType type, FireArmRoundClass rClass)
        {
            FVRFireArmRoundDisplayData d;
            if (SRoundDisplayDataDic.TryGetValue(type, out d))
                foreach (FVRFireArmRoundDisplayData.DisplayDataClass c in d.Classes)
                    if (c.Class == rClass) return c.ObjectID;
            return null;
        }
    }
}
