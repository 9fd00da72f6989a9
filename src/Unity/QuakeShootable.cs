using FistVR;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    // Lets the game's guns shoot level things: a door, button or other mover with health, or a trigger
    // spawned with health. Any damage counts as one shot; Quake's rules do the rest.
    public sealed class QuakeShootable : MonoBehaviour, IFVRDamageable
    {
        private QuakeWorld _world;
        private QThing _target;

        public void Init(QuakeWorld world, QThing target)
        {
            _world = world;
            _target = target;
        }

        /// <summary>Called by the game for a hit on this collider. Dead things, movers without health
        /// and triggers without health ignore it.</summary>
        public void Damage(Damage d)
        {
            if (_world == null || _target == null || _target.Dead) return;
            QMover m = _target as QMover;
            QTrigger t = _target as QTrigger;
            if ((m != null && m.Shootable) || (t != null && t.MaxHealth > 0))
            {
                _world.Shoot(_target);
            }
        }
    }
}
