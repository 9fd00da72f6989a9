/*
 * Describes Quake pickups and applies them to a QuakePlayer. ItemDef.For maps an entity's
 * classname and spawnflags to a definition built by small factory helpers, or to null when the
 * entity is not a pickup. Backpack builds one directly for dropped ammo. Apply checks whether the
 * player can take the item, changes the player's fields or calls its methods, and returns HUD
 * text, or null when the item should stay on the map. QItem places a definition in the world: its
 * touch box is its origin plus the definition's bounds.
 */
using System;
using UnityEngine;

namespace QuakeLoader.Quake
{
    // -----------------------------------------------------------------------
    //  Pickups — the classes the demo uses + generic touch
    // -----------------------------------------------------------------------

    /// <summary>Q1 classname → what it does.</summary>
    public sealed class ItemDef
    {
        /// <summary>
        /// Only the fields that match Kind are filled by the factories; ClassName is set only by
        /// Backpack.
        /// </summary>
        public string ClassName, Name;
        public QItemKind Kind;
        public Vec3 Mins, Maxs;
        public string Model, Sound;
        public float Heal;                     // health: + to value
        public bool Mega;
        public float ArmorType, ArmorValue;    // armor
        public int Skin;
        public QAmmo Ammo;                     // item_shells etc.
        public int Amount;
        public int WeaponBit;                  // weapon grant
        public QPowerup Powerup;

        /// <summary>
        /// BoxMin/BoxMax are corner-anchored (0..32) for the health and ammo box models, while
        /// ItemMin/ItemMax are centred on the origin.
        /// </summary>
        private static readonly Vec3 BoxMin = new Vec3(0, 0, 0), BoxMax = new Vec3(32, 32, 56);
        private static readonly Vec3 ItemMin = new Vec3(-16, -16, 0), ItemMax = new Vec3(16, 16, 56);

        /// <summary>Maps an entity's classname and spawnflags to its item definition,
        /// or null if it is not a known pickup.</summary>
        public static ItemDef For(Entity e)
        {
            int sf = e.SpawnFlags;
            // Spawnflag bit 1 selects the large ammo box, for example 40 shells instead of 20.
            bool big = (sf & 1) != 0;
            switch (e.ClassName)
            {
                case "item_health":
                    // Bit 1 is tested before bit 2, so spawnflags 3 give 15 health, not
                    // megahealth. Only bit 2 alone gives the 100-point megahealth.
                    if ((sf & 1) != 0) return Health("15 health", 15, false, "maps/b_bh10.bsp", "items/r_item1.wav");
                    if ((sf & 2) != 0) return Health("megahealth", 100, true, "maps/b_bh100.bsp", "items/r_item2.wav");
                    return Health("25 health", 25, false, "maps/b_bh25.bsp", "items/health1.wav");
                // Armour strength is type times value: green 0.3×100 = 30, yellow 0.6×150 = 90,
                // red 0.8×200 = 160. Apply compares pickups by this product.
                case "item_armor1": return Armor("Green armor", 0.3f, 100, 0);
                case "item_armor2": return Armor("Yellow armor", 0.6f, 150, 1);
                case "item_armorInv": return Armor("Red armor", 0.8f, 200, 2);
                case "item_shells": return AmmoBox(QAmmo.Shells, big ? 40 : 20, big ? "maps/b_shell1.bsp" : "maps/b_shell0.bsp");
                case "item_spikes": return AmmoBox(QAmmo.Nails, big ? 50 : 25, big ? "maps/b_nail1.bsp" : "maps/b_nail0.bsp");
                case "item_rockets": return AmmoBox(QAmmo.Rockets, big ? 10 : 5, big ? "maps/b_rock1.bsp" : "maps/b_rock0.bsp");
                case "item_cells": return AmmoBox(QAmmo.Cells, big ? 12 : 6, big ? "maps/b_batt1.bsp" : "maps/b_batt0.bsp");
                // A weapon grants its owned-weapon bit plus a starting amount of its ammo.
                case "weapon_nailgun": return Weapon("nailgun", QuakePlayer.ItNailgun, QAmmo.Nails, 30, "progs/g_nail.mdl");
                case "weapon_supernailgun": return Weapon("Super Nailgun", QuakePlayer.ItSuperNailgun, QAmmo.Nails, 30, "progs/g_nail2.mdl");
                case "weapon_grenadelauncher": return Weapon("Grenade Launcher", QuakePlayer.ItGrenadeLauncher, QAmmo.Rockets, 5, "progs/g_rock.mdl");
                case "weapon_rocketlauncher": return Weapon("Rocket Launcher", QuakePlayer.ItRocketLauncher, QAmmo.Rockets, 5, "progs/g_rock2.mdl");
                case "weapon_lightning": return Weapon("Thunder-Bolt", QuakePlayer.ItLightning, QAmmo.Cells, 15, "progs/g_light.mdl");
                case "weapon_supershotgun": return Weapon("Double-barrelled Shotgun", QuakePlayer.ItSuperShotgun, QAmmo.Shells, 5, "progs/g_shot.mdl");
                case "item_artifact_invulnerability": return Power("Pentagram of Protection", QPowerup.Pent, "progs/invulner.mdl", "items/protect.wav");
                case "item_artifact_super_damage": return Power("Quad Damage", QPowerup.Quad, "progs/quaddama.mdl", "items/damage.wav");
                case "item_artifact_invisibility": return Power("Ring of Shadows", QPowerup.Ring, "progs/invisibl.mdl", "items/inv1.wav");
                case "item_artifact_envirosuit": return Power("Biosuit", QPowerup.Suit, "progs/suit.mdl", "items/suit.wav");
                // Amount keeps the low four spawnflag bits, which Apply ORs into Runes. For
                // example, spawnflags 6 give Amount 6 and model end2.
                case "item_sigil":
                    return new ItemDef
                    {
                        Name = "rune",
                        Kind = QItemKind.Sigil,
                        Mins = PowMin, Maxs = PowMax,
                        Model = "progs/end" + RuneNumber(sf) + ".mdl",
                        Sound = "misc/runekey.wav",
                        Amount = sf & (SIGIL1 | SIGIL2 | SIGIL3 | SIGIL4)
                    };
            }
            // Unknown classnames return null, so callers treat them as non-pickups.
            return null;
        }

        private const int SIGIL1 = 1, SIGIL2 = 2, SIGIL3 = 4, SIGIL4 = 8;

        /// <summary>The rune model number for the spawnflags.</summary>
        private static int RuneNumber(int sf)
        {
            // The lowest of bits 2, 4 and 8 decides the number, so spawnflags 12 give 3. Only bit
            // 1 or no rune bit gives 1.
            if ((sf & SIGIL2) != 0) return 2;
            if ((sf & SIGIL3) != 0) return 3;
            if ((sf & SIGIL4) != 0) return 4;
            return 1;
        }

        /// <summary>A backpack carrying the given ammo.</summary>
        public static ItemDef Backpack(QAmmo ammo, int amount) => new ItemDef
        {
            ClassName = "item_backpack",
            Name = "backpack",
            Kind = QItemKind.Backpack,
            Ammo = ammo,
            Amount = amount,
            Model = "progs/backpack.mdl",
            Sound = "weapons/lock4.wav",
            Mins = ItemMin, Maxs = ItemMax,
        };

        private static ItemDef Health(string name, float heal, bool mega, string model, string sound) =>
            new ItemDef { Name = name, Kind = QItemKind.Health, Heal = heal, Mega = mega, Model = model, Sound = sound, Mins = BoxMin, Maxs = BoxMax };

        private static ItemDef Armor(string name, float type, float value, int skin) =>
            new ItemDef { Name = name, Kind = QItemKind.Armor, ArmorType = type, ArmorValue = value, Skin = skin, Model = "progs/armor.mdl", Sound = "items/armor1.wav", Mins = ItemMin, Maxs = ItemMax };

        /// <summary>
        /// The pickup name is the pool's name from AmmoNames, so the HUD shows, for example, "You
        /// got the shells".
        /// </summary>
        private static ItemDef AmmoBox(QAmmo ammo, int amount, string model) =>
            new ItemDef { Name = QuakePlayer.AmmoNames[(int)ammo], Kind = QItemKind.Ammo, Ammo = ammo, Amount = amount, Model = model, Sound = "weapons/lock4.wav", Mins = BoxMin, Maxs = BoxMax };

        private static ItemDef Weapon(string name, int bit, QAmmo ammo, int amount, string model) =>
            new ItemDef { Name = name, Kind = QItemKind.Weapon, WeaponBit = bit, Ammo = ammo, Amount = amount, Model = model, Sound = "weapons/pkup.wav", Mins = ItemMin, Maxs = ItemMax };

        /// <summary>pentagram, ring, quad, biosuit: bbox -16 -16 -24 / 16 16 32.</summary>
        private static readonly Vec3 PowMin = new Vec3(-16, -16, -24), PowMax = new Vec3(16, 16, 32);
        private static ItemDef Power(string name, QPowerup p, string model, string sound) =>
            new ItemDef { Name = name, Kind = QItemKind.Powerup, Powerup = p, Model = model, Sound = sound, Mins = PowMin, Maxs = PowMax };

        /// <summary>Returns the HUD string, or null if the pickup is refused (already full etc).</summary>
        public string Apply(QuakePlayer p, float time)
        {
            switch (Kind)
            {
                case QItemKind.Health:
                    // Megahealth is refused at 250 health or above. Heal with ignoreMax adds
                    // ceil(100), capped at 250, so 180 becomes 250. StartRot then schedules the
                    // decay to begin 5 seconds later.
                    if (Mega)
                    {
                        if (p.Health >= 250f) return null;
                        if (!p.Heal(Heal, true)) return null;
                        p.StartRot(time);
                    }
                    else if (!p.Heal(Heal, false)) return null;
                    return "You receive " + Heal + " health";

                case QItemKind.Armor:
                    // The new armour is refused unless it is stronger by type×value, and it
                    // replaces the old armour rather than adding to it. Yellow with 40 points left
                    // (24) loses to green (30), so green is taken.
                    if (p.ArmorType * p.ArmorValue >= ArmorType * ArmorValue) return null;
                    p.ArmorType = ArmorType;
                    p.ArmorValue = ArmorValue;
                    // Writing the armour fields directly does not notify listeners, so Raise is
                    // called by hand.
                    p.Raise();
                    return "You got armor";

                case QItemKind.Ammo:
                    // The item is refused only when the pool is already full. Otherwise Add grants
                    // up to the cap, so 90 shells + 20 gives 100.
                    if (p.Ammo[(int)Ammo] >= QuakePlayer.MaxAmmo[(int)Ammo]) return null;
                    p.Add(Ammo, Amount);
                    return "You got the " + Name;

                case QItemKind.Weapon:
                    // Weapons are never refused, even when Add grants no ammo because the pool is
                    // full.
                    p.Weapons |= WeaponBit;
                    p.Add(Ammo, Amount);
                    return "You got the " + Name;

                case QItemKind.Powerup:
                    // Give sets the expiry to time + 30 and re-arms that powerup's fading warning.
                    p.Give(Powerup, time);
                    return "You got the " + Name;

                case QItemKind.Sigil:
                    // Runes accumulate bitwise, so picking up the same rune twice changes nothing.
                    p.Runes |= Amount;
                    p.Raise();
                    return "You got the rune!";

                case QItemKind.Backpack:
                    // Backpacks are never refused. The message quotes Amount, not the value Add
                    // returned.
                    p.Add(Ammo, Amount);
                    return "You get " + Amount + " " + QuakePlayer.AmmoNames[(int)Ammo];
            }
            return null;
        }
    }

    /// <summary>A pickup placed in the world, touched through its bounding box.</summary>
    public sealed class QItem : QThing
    {
        public ItemDef Def;
        public Vec3 Origin;

        /// <summary>
        /// A weapon has no touch box when W.WeaponsByGrab is set. Otherwise the box is in world
        /// units: origin (100,0,0) with item bounds gives (84,-16,0) to (116,16,56).
        /// </summary>
        public override Quake.Box? TouchBox
        {
            get
            {
                if (Def.Kind == QItemKind.Weapon && W.WeaponsByGrab) return null;
                return new Quake.Box(Origin + Def.Mins, Origin + Def.Maxs);
            }
        }

        public override void Init()
        {
            // Without an entity, Origin keeps whatever value it was given before Init.
            if (E != null) Origin = E.Origin;
        }

        public override void Touch() => W.PickUp(this);
    }
}
