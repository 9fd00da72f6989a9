/*
 * Holds a lazily built table of monster settings keyed by entity class name, and the world thing
 * for a placed or spawned monster, which looks its settings up when initialised. A QMonster is
 * killed when the player enters its approach box or when Kill is called directly. Killing counts
 * the monster, fires its targets and removes placed ones from the world. Using a spawned monster
 * raises its Woken hook, and QEventLightning strikes the first living boss through its Struck
 * hook. Behaviour behind the Action hooks lives elsewhere; these classes only call them.
 */
using System;

namespace QuakeLoader.Quake
{
    /// <summary>
    /// One kind per table entry; QEventLightning looks for Boss to pick its target.
    /// </summary>
    public enum MonsterKind
    {
        Army, Dog, Ogre, Knight, HellKnight, Wizard, Demon, Shambler, Zombie, Shalrath,
        Enforcer, Fish, Tarbaby, Boss, OldOne,
    }

    /// <summary>
    /// Defaults to Ground in MonsterDef; the table sets Fly for the Scrag, Swim for the Rotfish and
    /// Static for Chthon and Shub-Niggurath.
    /// </summary>
    public enum MonsterMove { Ground, Fly, Swim, Static }

    /// <summary>Per-monster data: the model file, its sounds, its frame runs, its body, its speed.</summary>
    public sealed class MonsterDef
    {
        /// <summary>
        /// Shared box of the Ogre, Fiend, Shambler and Vore: 64 units across and 88 tall.
        /// </summary>
        static readonly Vec3 BigMin = new Vec3(-32f, -32f, -24f), BigMax = new Vec3(32f, 32f, 64f);

        /// <summary>
        /// Model and Head are model paths; Head is left null for the Rotfish, Spawn, Chthon and
        /// Shub-Niggurath.
        /// </summary>
        public string ClassName, Name, Model, Head;
        public MonsterKind Kind;
        public MonsterMove Move = MonsterMove.Ground;
        /// <summary>
        /// The default box is 32 across and 64 tall, the same extents QMonster.Abs uses when no
        /// definition is found.
        /// </summary>
        public Vec3 Mins = new Vec3(-16f, -16f, -24f), Maxs = new Vec3(16f, 16f, 40f);
        public int Health;
        public int GibHealth = -40;             // overkill past zero that bursts the body
        public float WalkSpeed, RunSpeed;
        public string Sight, Idle, Idle2, Death, Attack;
        /// <summary>
        /// Pain, PainAnims and DeathAnims start as empty arrays, so entries that never set them,
        /// such as the Rotfish's pain sounds, read as empty rather than null.
        /// </summary>
        public string[] Pain = new string[0];
        /// <summary>
        /// Frame-name prefixes of the model's runs; entries may reuse one, as the Vore's Stand,
        /// Walk and Run are all "walk".
        /// </summary>
        public string Stand, Walk, Run;         // run sequence(s)
        /// <summary>
        /// Null where a monster lacks that attack; the Grunt sets only Missile, the Rotfish only
        /// Melee.
        /// </summary>
        public string Melee, Melee2, Missile, Leap;     // attack states per style
        public float MeleeRange = 80f;          // inside which Melee... is used instead of Missile
        /// <summary>
        /// FarChance stays 0 for every entry but the Scrag, which sets 0.1.
        /// </summary>
        public float NearChance = 0.2f, MidChance = 0.05f, FarChance;   // chance a player check makes a close / far attack
        public int GibBits;
        public string[] PainAnims = new string[0], DeathAnims = new string[0];
        /// <summary>
        /// Left at 1 unless set; the Rottweiler, Scrag, Rotfish and Spawn set 0.
        /// </summary>
        public float PainCooldown = 1f;
        public float PainIgnore;                // damage under this doesn't flinch
        public QAmmo DropAmmo;                  // what the corpse gives (the soldier's shells etc.)
        /// <summary>
        /// Only the Grunt (5 shells), Ogre (2 rockets) and Enforcer (5 cells) set a drop; the
        /// others keep 0.
        /// </summary>
        public int DropAmount;

        /// <summary>
        /// Taken from Maxs.X alone: 16 for the default box, 32 for BigMax, 128 for Chthon.
        /// </summary>
        public float Radius { get { return Maxs.X; } }
        /// <summary>
        /// Full vertical extent: 40 - (-24) = 64 by default, 88 for BigMin/BigMax, 280 for Chthon.
        /// </summary>
        public float Height { get { return Maxs.Z - Mins.Z; } }

        /// <summary>
        /// Null until the first For or All call runs Build.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, MonsterDef> _all;
        /// <summary>
        /// A null or unknown class name gives null; keys are matched exactly with the dictionary's
        /// default comparer, so case matters.
        /// </summary>
        public static MonsterDef For(string className)
        {
            if (_all == null) Build();
            MonsterDef d;
            return className != null && _all.TryGetValue(className, out d) ? d : null;
        }

        public static System.Collections.Generic.IEnumerable<MonsterDef> All { get { if (_all == null) Build(); return _all.Values; } }

        static void Build()
        {
            // Each entry sets only the fields it names and the rest keep their field initialisers,
            // so the Knight and Death Knight keep GibHealth -40 and MeleeRange stays 80 for
            // entries such as the Grunt.
            var list = new System.Collections.Generic.List<MonsterDef>
            {
                new MonsterDef { ClassName="monster_army", Name="Grunt", Kind=MonsterKind.Army,
                    Model="progs/soldier.mdl", Head="progs/h_guard.mdl", Health=30, WalkSpeed=18, RunSpeed=110, GibHealth=-35,
                    Sight="soldier/sight1.wav", Idle="soldier/idle.wav", Death="soldier/death1.wav", Attack="soldier/sattck1.wav",
                    Pain=new[]{"soldier/pain1.wav","soldier/pain2.wav"},
                    Stand="stand", Walk="prowl_", Run="run",
                    PainAnims=new[]{"pain","painb","painc"}, DeathAnims=new[]{"death","deathc"},
                    Missile="shoot", NearChance=0.4f, MidChance=0.1f, PainCooldown=0.6f,
                    DropAmmo=QAmmo.Shells, DropAmount=5 },
                new MonsterDef { ClassName="monster_dog", Name="Rottweiler", Kind=MonsterKind.Dog,
                    Model="progs/dog.mdl", Head="progs/h_dog.mdl", Health=25, Mins=new Vec3(-32f, -32f, -24f), Maxs=new Vec3(32f, 32f, 40f),
                    WalkSpeed=80, RunSpeed=317, GibHealth=-35,
                    Sight="dog/dsight.wav", Idle="dog/idle.wav", Death="dog/ddeath.wav", Attack="dog/dattack1.wav",
                    Pain=new[]{"dog/dpain1.wav"},
                    Stand="stand", Walk="walk", Run="run",
                    PainAnims=new[]{"pain","painb"}, DeathAnims=new[]{"death","deathb"},
                    Melee="attack", Leap="leap", MeleeRange=70f, PainCooldown=0 },
                new MonsterDef { ClassName="monster_ogre", Name="Ogre", Kind=MonsterKind.Ogre,
                    Model="progs/ogre.mdl", Head="progs/h_ogre.mdl", Health=200, Mins=BigMin, Maxs=BigMax,
                    WalkSpeed=27f, RunSpeed=135f, GibHealth=-80,
                    Sight="ogre/ogwake.wav", Idle="ogre/ogidle.wav", Idle2="ogre/ogdrag.wav", Death="ogre/ogdth.wav", Attack="ogre/ogsawatk.wav",
                    Pain=new[]{"ogre/ogpain1.wav"},
                    Stand="stand", Walk="walk", Run="run",
                    PainAnims=new[]{"pain","painb","painc","paind","paine"}, DeathAnims=new[]{"death","bdeath"},
                    Melee="swing", Melee2="smash", Missile="shoot", MeleeRange=90, NearChance=0.1f, MidChance=0.05f,
                    DropAmmo=QAmmo.Rockets, DropAmount=2 },
                new MonsterDef { ClassName="monster_knight", Name="Knight", Kind=MonsterKind.Knight,
                    Model="progs/knight.mdl", Head="progs/h_knight.mdl", Health=75, WalkSpeed=32, RunSpeed=140,
                    Sight="knight/ksight.wav", Idle="knight/idle.wav", Death="knight/kdeath.wav", Attack="knight/sword1.wav",
                    Pain=new[]{"knight/khurt.wav"},
                    Stand="stand", Walk="walk", Run="runb",
                    PainAnims=new[]{"pain","painb"}, DeathAnims=new[]{"death","deathb"},
                    Melee="attackb", Melee2="runattack", MeleeRange=70 },
                new MonsterDef { ClassName="monster_hell_knight", Name="Death Knight", Kind=MonsterKind.HellKnight,
                    Model="progs/hknight.mdl", Head="progs/h_hellkn.mdl", Health=250, WalkSpeed=34, RunSpeed=190,
                    Sight="hknight/sight1.wav", Idle="hknight/idle.wav", Death="hknight/death1.wav", Attack="hknight/attack1.wav",
                    Pain=new[]{"hknight/pain1.wav"},
                    Stand="stand", Walk="walk", Run="run",
                    PainAnims=new[]{"pain"}, DeathAnims=new[]{"death","deathb"},
                    Melee="slice", Melee2="smash", Missile="magicc", MeleeRange=70, NearChance=0.2f, MidChance=0.05f,
                    PainCooldown=1, PainIgnore=30 },
                new MonsterDef { ClassName="monster_wizard", Name="Scrag", Kind=MonsterKind.Wizard, Move=MonsterMove.Fly,
                    Model="progs/wizard.mdl", Head="progs/h_wizard.mdl", Health=80, WalkSpeed=80, RunSpeed=160,
                    Sight="wizard/wsight.wav", Idle="wizard/widle1.wav", Idle2="wizard/widle2.wav", Death="wizard/wdeath.wav", Attack="wizard/wattack.wav",
                    Pain=new[]{"wizard/wpain.wav"},
                    Stand="hover", Walk="fly", Run="fly",
                    PainAnims=new[]{"pain"}, DeathAnims=new[]{"death"},
                    Missile="magatt", NearChance=0.6f, MidChance=0.4f, FarChance=0.1f, PainIgnore=70, PainCooldown=0 },
                new MonsterDef { ClassName="monster_demon1", Name="Fiend", Kind=MonsterKind.Demon,
                    Model="progs/demon.mdl", Head="progs/h_demon.mdl", Health=300, Mins=BigMin, Maxs=BigMax,
                    WalkSpeed=70, RunSpeed=237, GibHealth=-80,
                    Sight="demon/sight2.wav", Idle="demon/idle1.wav", Death="demon/ddeath.wav", Attack="demon/djump.wav",
                    Pain=new[]{"demon/dpain1.wav"},
                    Stand="stand", Walk="walk", Run="run",
                    PainAnims=new[]{"pain"}, DeathAnims=new[]{"death"},
                    Melee="attacka", Leap="leap", MeleeRange=90, PainIgnore=200 },
                new MonsterDef { ClassName="monster_shambler", Name="Shambler", Kind=MonsterKind.Shambler,
                    Model="progs/shambler.mdl", Head="progs/h_shams.mdl", Health=600, Mins=BigMin, Maxs=BigMax,
                    WalkSpeed=82, RunSpeed=213, GibHealth=-60,
                    Sight="shambler/ssight.wav", Idle="shambler/sidle.wav", Death="shambler/sdeath.wav", Attack="shambler/sattck1.wav",
                    Pain=new[]{"shambler/shurt2.wav"},
                    Stand="stand", Walk="walk", Run="run",
                    PainAnims=new[]{"pain"}, DeathAnims=new[]{"death"},
                    Melee="smash", Melee2="swingr", Missile="magic", MeleeRange=100,
                    NearChance=0.2f, MidChance=0.1f, PainCooldown=2, PainIgnore=400 },
                new MonsterDef { ClassName="monster_zombie", Name="Zombie", Kind=MonsterKind.Zombie,
                    Model="progs/zombie.mdl", Head="progs/h_zombie.mdl", Health=60, WalkSpeed=15, RunSpeed=40, GibHealth=0,
                    Sight="zombie/z_idle.wav", Idle="zombie/z_idle.wav", Idle2="zombie/z_idle1.wav", Death="zombie/z_gib.wav", Attack="zombie/z_shot1.wav",
                    Pain=new[]{"zombie/z_pain.wav","zombie/z_pain1.wav"},
                    Stand="stand", Walk="walk", Run="run",
                    PainAnims=new[]{"paina","painb","painc","paind"}, DeathAnims=new string[0],
                    Missile="atta", NearChance=0.4f, MidChance=0.1f },
                new MonsterDef { ClassName="monster_shalrath", Name="Vore", Kind=MonsterKind.Shalrath,
                    Model="progs/shalrath.mdl", Head="progs/h_shal.mdl", Health=400, Mins=BigMin, Maxs=BigMax,
                    WalkSpeed=30, RunSpeed=30, GibHealth=-90,
                    Sight="shalrath/sight.wav", Idle="shalrath/idle.wav", Death="shalrath/death.wav", Attack="shalrath/attack.wav",
                    Pain=new[]{"shalrath/pain.wav"},
                    Stand="walk", Walk="walk", Run="walk",
                    PainAnims=new[]{"pain"}, DeathAnims=new[]{"death"},
                    Missile="attack", NearChance=0.4f, MidChance=0.1f, PainCooldown=3 },
                new MonsterDef { ClassName="monster_enforcer", Name="Enforcer", Kind=MonsterKind.Enforcer,
                    Model="progs/enforcer.mdl", Head="progs/h_mega.mdl", Health=80, WalkSpeed=26, RunSpeed=121, GibHealth=-35,
                    Sight="enforcer/sight1.wav", Idle="enforcer/idle1.wav", Death="enforcer/death1.wav", Attack="enforcer/enfire.wav",
                    Pain=new[]{"enforcer/pain1.wav","enforcer/pain2.wav"},
                    Stand="stand", Walk="walk", Run="run",
                    PainAnims=new[]{"paina","painb","painc","paind"}, DeathAnims=new[]{"death","fdeath"},
                    Missile="attack", NearChance=0.4f, MidChance=0.1f,
                    DropAmmo=QAmmo.Cells, DropAmount=5 },
                new MonsterDef { ClassName="monster_fish", Name="Rotfish", Kind=MonsterKind.Fish, Move=MonsterMove.Swim,
                    Model="progs/fish.mdl", Health=25, Maxs=new Vec3(16, 16, 24), WalkSpeed=80, RunSpeed=120, GibHealth=0,
                    Idle="fish/idle.wav", Death="fish/death.wav", Attack="fish/bite.wav",
                    Stand="swim", Walk="swim", Run="swim",
                    PainAnims=new[]{"pain"}, DeathAnims=new[]{"death"},
                    Melee="attack", MeleeRange=60, PainCooldown=0 },
                new MonsterDef { ClassName="monster_tarbaby", Name="Spawn", Kind=MonsterKind.Tarbaby,
                    Model="progs/tarbaby.mdl", Health=80, WalkSpeed=40, RunSpeed=60, GibHealth=0,
                    Sight="blob/sight1.wav", Death="blob/death1.wav", Attack="blob/land1.wav",
                    Stand="walk", Walk="walk", Run="run",
                    DeathAnims=new[]{"exp"}, Leap="jump", PainCooldown=0, NearChance=0.4f, MidChance=0.1f },
                new MonsterDef { ClassName="monster_boss", Name="Chthon", Kind=MonsterKind.Boss, Move=MonsterMove.Static,
                    Model="progs/boss.mdl", Health=3, Mins=new Vec3(-128, -128, -24), Maxs=new Vec3(128, 128, 256), GibHealth=0,
                    Sight="boss1/sight1.wav", Death="boss1/death.wav", Attack="boss1/throw.wav", Pain=new[]{"boss1/pain.wav"},
                    Stand="walk", Walk="walk", Run="walk",
                    PainAnims=new[]{"shocka","shockb","shockc"}, DeathAnims=new[]{"death"},
                    Missile="attack" },
                new MonsterDef { ClassName="monster_oldone", Name="Shub-Niggurath", Kind=MonsterKind.OldOne, Move=MonsterMove.Static,
                    Model="progs/oldone.mdl", Health=40000, Mins=new Vec3(-160, -160, -24), Maxs=new Vec3(160, 160, 256), GibHealth=0,
                    Sight="boss2/sight.wav", Idle="boss2/idle.wav", Death="boss2/death.wav",
                    Stand="old", Walk="old", Run="old",
                    DeathAnims=new[]{"shake"} },
            };
            // Entries are keyed by ClassName through the indexer, so a repeated class name would
            // replace the earlier entry instead of throwing.
            _all = new System.Collections.Generic.Dictionary<string, MonsterDef>();
            foreach (var d in list) _all[d.ClassName] = d;
        }
    }

    /// <summary>
    /// A map-placed monster: its position, facing and definition, with hooks for being
    /// woken, telefragged, teleported and struck, and the kill that fires its targets.
    /// </summary>
    public sealed class QMonster : QThing
    {
        /// <summary>
        /// Copied from the entity in Init; Abs and TouchBox are both centred on it.
        /// </summary>
        public Vec3 Origin;
        /// <summary>
        /// The entity's "angle" value, 0 when absent.
        /// </summary>
        public float Yaw;
        /// <summary>
        /// Null for a class name missing from the table; Abs then falls back to a 16/24/40 box and
        /// QEventLightning skips the monster.
        /// </summary>
        public MonsterDef Def;
        public bool Spawned;            // spawned rather than placed: not removed from the world when killed
        /// <summary>
        /// Set once by Kill and never cleared here; it turns off TouchBox and Use and makes later
        /// Kill calls do nothing.
        /// </summary>
        public bool Killed;
        public bool Awake;
        public const float Reach = 192f;        // half-width of the approach box

        /// <summary>
        /// Woken is called from Use and Struck from QEventLightning, each only when not null.
        /// </summary>
        public System.Action Woken, Telefragged, Struck;
        public System.Action<Vec3, float> Teleported;

        /// <summary>
        /// Origin, Yaw and Def all come from the entity E here, so Abs and TouchBox reflect the map
        /// values only after Init.
        /// </summary>
        public override void Init() { Origin = E.Origin; Yaw = E.Float("angle", 0); Def = MonsterDef.For(E.ClassName); }

        /// <summary>
        /// Absolute bounds: an Ogre at the origin covers (-32, -32, -24) to (32, 32, 64).
        /// </summary>
        public Box Abs { get { var d = Def; return d == null ? new Box(Origin - new Vec3(16, 16, 24), Origin + new Vec3(16, 16, 40)) : new Box(Origin + d.Mins, Origin + d.Maxs); } }

        /// <summary>The approach test: a placed, living monster with a target or killtarget is touched when the player comes within <see cref="Reach"/> units, if the world enables it.</summary>
        public override Box? TouchBox
        {
            // Returns null, switching the approach test off, for spawned or killed monsters, when
            // the world setting is off, or when there is neither a target nor a killtarget.
            // Otherwise the box spans Reach each way horizontally and 128 vertically: at origin
            // (100, 0, 0) it runs from (-92, -192, -128) to (292, 192, 128).
            get { return !Spawned && !Killed && W.MonsterTargetsOnApproach && (!string.IsNullOrEmpty(Target) || !string.IsNullOrEmpty(KillTarget)) ? new Box(Origin + new Vec3(-Reach, -Reach, -128), Origin + new Vec3(Reach, Reach, 128)) : (Box?)null; }
        }
        /// <summary>
        /// Entering the approach box kills the monster outright; Killed then makes TouchBox null,
        /// so this fires once.
        /// </summary>
        public override void Touch() { Kill(); }

        /// <summary>Wakes a living spawned monster, unless the player holds the ring.</summary>
        public override void Use(bool byPlayer) { if (Spawned && !Killed && !W.Inv.Has(QPowerup.Ring, W.Time)) { var w = Woken; if (w != null) w(); } }

        /// <summary>
        /// Killed is set before the counter and targets, so a second call, including one reached
        /// while targets fire, returns at once and is not counted twice.
        /// </summary>
        public void Kill()
        {
            if (Killed) return;
            Killed = true;
            W.MonstersKilled++;
            W.UseTargets(this, true);       // a monster's own targets
            // Removal comes last, after the targets have fired with this monster as the source.
            if (!Spawned) W.Remove(this);
        }
    }

    /// <summary>Strikes the first living boss: plays the power sound and fires its
    /// <see cref="QMonster.Struck"/> hook, or kills it when there is none.</summary>
    public sealed class QEventLightning : QThing
    {
        public override void Use(bool byPlayer)
        {
            // Scans W.Monsters in order and acts on the first living one whose kind is Boss; break
            // stops after one, and monsters without a definition are skipped.
            foreach (var m in W.Monsters)
                if (!m.Killed && m.Def != null && m.Def.Kind == MonsterKind.Boss)
                {
                    W.PlaySound("misc/power.wav", m.Origin);
                    // The sound plays before the hook or Kill runs; without a Struck hook the boss
                    // is killed at once, which counts it and fires its targets.
                    if (m.Struck != null) m.Struck(); else m.Kill();
                    break;
                }
        }
    }
}
