// Stand-in for the game's own code (H3VR, Assembly-CSharp), which can't be had here: the player's rig.
// A body with head and health, a movement manager that walks, falls and teleports the rig, and two hands that hold items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    /// <summary>
    /// The player's body, at the rig's feet. Health starts at the maximum; a hit that takes it to zero kills
    /// the player, who is revived after the scene's death fade and respawn delay.
    /// </summary>
    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public float Health;
        public float m_startingHealth = 5000f;
        /// <summary>The player's entities the AI senses; one sits on the head once there is a head.</summary>
        public List<AIEntity> PlayerEntities = new List<AIEntity>();
        private bool m_isInfiniteAmmo;
        private float m_buffTime_InfiniteAmmo;
        internal bool m_isDead;
        private float m_deathTime;

        /// <summary>What a gun asks before spending a round: true while the infinite-ammo buff runs.</summary>
        public bool IsInfiniteAmmo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_isInfiniteAmmo; }
        }

        void Awake() { Health = m_startingHealth; }

        public float GetMaxHealthPlayerRaw() { return m_startingHealth; }

        public void ResetHealth() { Health = m_startingHealth; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterPlayerHit(float DamagePoints, bool FromSelf, int iff)
        {
            if (m_isDead || DamagePoints <= 0f) return;
            Health -= DamagePoints;
            if (Health <= 0f)
            {
                Health = 0f;
                m_isDead = true;
                m_deathTime = Time.time;
            }
        }

        /// <summary>Keeps the player's AI entities in step: full visibility each update.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void PlayerEntityUpdate()
        {
            if (PlayerEntities.Count == 0 && Head != null) PlayerEntities.Add(Head.gameObject.AddComponent<AIEntity>());
            foreach (AIEntity e in PlayerEntities)
                if (e != null) { e.VisibilityMultiplier = 1f; }
        }

        internal void Revive()
        {
            m_isDead = false;
            ResetHealth();
        }

        void Update()
        {
            if (m_buffTime_InfiniteAmmo > 0f)
            {
                m_buffTime_InfiniteAmmo -= Time.deltaTime;
                if (m_buffTime_InfiniteAmmo <= 0f) { m_buffTime_InfiniteAmmo = 0f; m_isInfiniteAmmo = false; }
            }
            PlayerEntityUpdate();
            FVRSceneSettings s = GM.CurrentSceneSettings;
            if (m_isDead && Time.time - m_deathTime >= (s != null ? s.PlayerDeathFade + s.PlayerRespawnLoadDelay : 0f)) Revive();
        }
    }

    /// <summary>Something the AI can sense.</summary>
    public class AIEntity : MonoBehaviour
    {
        public float VisibilityMultiplier = 1f;
    }

    /// <summary>
    /// Sits on the rig's root. Every frame smooth locomotion walks the rig by the movement hand's stick in the
    /// head's facing, stops it at walls, lets it fall and stands it on the ground below.
    /// </summary>
    public class FVRMovementManager : MonoBehaviour
    {
        public FVRViveHand[] Hands;
        public float SmoothSpeed = 2.5f;
        private Vector3 m_smoothLocoVelocity;

        /// <summary>Turns the rig so the head faces the direction, then puts the feet at the point, head above it.</summary>
        public void TeleportToPoint(Vector3 point, bool isAbsolute, Vector3 directionFacing)
        {
            Transform head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            if (head != null && new Vector3(directionFacing.x, 0f, directionFacing.z).sqrMagnitude > 1e-6f)
            {
                Vector3 f = head.forward;
                float turn = (Mathf.Atan2(directionFacing.x, directionFacing.z) - Mathf.Atan2(f.x, f.z)) * Mathf.Rad2Deg;
                transform.rotation = Quaternion.AngleAxis(turn, Vector3.up) * transform.rotation;
            }
            Vector3 off = head != null ? head.position - transform.position : Vector3.zero;
            transform.position = point - new Vector3(off.x, 0f, off.z);
            m_smoothLocoVelocity = Vector3.zero;
        }

        void Update() { UpdateSmoothLocomotion(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateSmoothLocomotion()
        {
            bool right = GM.Options != null && GM.Options.MovementOptions != null
                && GM.Options.MovementOptions.TwinStickLeftRightState == MovementOptions.TwinStickLeftRightSetup.RightStickMove;
            Vector2 stick = Vector2.zero;
            if (Hands != null)
                foreach (FVRViveHand h in Hands)
                    if (h != null && h.IsThisTheRightHand == right)
                        stick = h.Input.TouchpadAxes.sqrMagnitude >= h.Input.Secondary2AxisInputAxes.sqrMagnitude ? h.Input.TouchpadAxes : h.Input.Secondary2AxisInputAxes;
            Transform head = GM.CurrentPlayerBody != null && GM.CurrentPlayerBody.Head != null ? GM.CurrentPlayerBody.Head : transform;
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            Vector3 walk = (fwd * stick.y + Vector3.Cross(Vector3.up, fwd) * stick.x) * SmoothSpeed;
            float dt = Time.deltaTime;
            m_smoothLocoVelocity = new Vector3(walk.x, Mathf.Max(m_smoothLocoVelocity.y - 9.81f * dt, -50f), walk.z);

            Vector3 feet = transform.position;
            Vector3 move = new Vector3(walk.x, 0f, walk.z) * dt;
            if (move.sqrMagnitude > 0f && Physics.Raycast(feet + Vector3.up * 0.5f, move.normalized, move.magnitude + 0.2f, ~0, QueryTriggerInteraction.Ignore))
                move = Vector3.zero;
            // ground within a step (0.45 m) above the feet to the fall of this frame below them
            float fall = -m_smoothLocoVelocity.y * dt;
            RaycastHit hit;
            if (Physics.Raycast(feet + move + Vector3.up * 0.45f, Vector3.down, out hit, 0.45f + fall + 0.01f, ~0, QueryTriggerInteraction.Ignore))
            {
                move.y = hit.point.y - feet.y;
                m_smoothLocoVelocity.y = 0f;
            }
            else move.y = -fall;
            transform.position = feet + move;
        }
    }

    /// <summary>A controller's buttons and axes; the host sets them for each frame.</summary>
    public struct HandInput
    {
        public bool TriggerDown;
        public bool GripDown;
        public bool GripPressed;
        public bool AXButtonDown;
        public bool BYButtonDown;
        public bool TouchpadDown;
        public Vector2 TouchpadAxes;
        public bool Secondary2AxisInputDown;
        public Vector2 Secondary2AxisInputAxes;
    }

    /// <summary>A hand: holds one item, which follows it (at PoseOverride when set).</summary>
    public class FVRViveHand : MonoBehaviour
    {
        public bool IsThisTheRightHand;
        public FVRViveHand OtherHand;
        public Transform PointingTransform;
        public Transform PoseOverride;
        public HandInput Input;
        public FVRInteractiveObject CurrentInteractable;

        /// <summary>Puts the item in this hand, taking it from the other hand or a quickbelt slot, and dropping what was held.</summary>
        public void RetrieveObject(FVRPhysicalObject obj)
        {
            if (CurrentInteractable != null) EndInteractionIfHeld(CurrentInteractable);
            if (obj.m_hand != null) obj.m_hand.EndInteractionIfHeld(obj);
            if (obj.QuickbeltSlot != null) obj.SetQuickBeltSlot(null);
            CurrentInteractable = obj;
            obj.m_hand = this;
            Follow();
        }

        /// <summary>Lets go of the item if this hand holds it; it stays where it was let go.</summary>
        public void EndInteractionIfHeld(FVRInteractiveObject obj)
        {
            if (obj == null || CurrentInteractable != obj) return;
            CurrentInteractable = null;
            obj.m_hand = null;
        }

        /// <summary>A grip with an empty hand takes the nearest loose item within reach (0.2 m), as the game's hand does.</summary>
        void Update()
        {
            if (Input.GripDown && CurrentInteractable == null)
            {
                FVRPhysicalObject best = null;
                float bestD = 0.2f;
                foreach (FVRPhysicalObject o in FindObjectsOfType<FVRPhysicalObject>())
                {
                    float d = Vector3.Distance(o.transform.position, transform.position);
                    if (d < bestD && o.m_hand == null && o.transform.parent == null) { best = o; bestD = d; }
                }
                if (best != null) RetrieveObject(best);
            }
            Follow();
        }

        void Follow()
        {
            if (CurrentInteractable == null) return;
            Transform p = PoseOverride != null ? PoseOverride : transform;
            CurrentInteractable.transform.SetPositionAndRotation(p.position, p.rotation);
        }
    }

    /// <summary>A slot on the player's belt an item can sit in.</summary>
    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public FVRPhysicalObject CurObject;
    }
}
