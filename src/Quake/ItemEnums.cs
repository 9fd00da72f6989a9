/*
 * The kinds that pickups and the player's inventory are sorted by: what an item is, which ammo it
 * carries (arrays are indexed by QAmmo) and which powerup it gives (QuakePlayer keeps bool[5]).
 */
namespace QuakeLoader.Quake
{
    public enum QItemKind { Health, Armor, Ammo, Weapon, Powerup, Sigil, Backpack }

    public enum QAmmo { Shells = 0, Nails = 1, Rockets = 2, Cells = 3 }

    /// <summary>None is what non-powerup items carry.</summary>
    public enum QPowerup { None = 0, Quad, Pent, Ring, Suit }
}
