// The small enums of the game side: the weapon slots, the random-gun modes and the monster missiles.
namespace QuakeLoader.Unity
{
    /// <summary>
    /// Quake's weapon slots, in the order of its weapon bits: slot n (n > 0) is bit n - 1, the axe has
    /// none. The names are also the config keys under [Weapons].
    /// </summary>
    public enum QuakeSlot
    {
        Axe = 0,
        Shotgun,
        SuperShotgun,
        Nailgun,
        SuperNailgun,
        GrenadeLauncher,
        RocketLauncher,
        Thunderbolt
    }

    /// <summary>How guns are swapped for random ones; the tablet cycles through them in this order.</summary>
    public enum RandomWeapons
    {
        /// <summary>The configured guns.</summary>
        Off,
        /// <summary>One random gun per slot, kept for the whole game.</summary>
        PerGame,
        /// <summary>A new random gun every pickup.</summary>
        PerPickup
    }

    /// <summary>What a monster throws; QuakeMissile picks model, speed, gravity and damage from it.</summary>
    public enum MissileKind
    {
        Laser,
        WizSpike,
        KnightSpike,
        Grenade,
        ZomGib,
        VoreBall,
        LavaBall
    }
}
