/*
 * Builds a playable classic-shooter level from the player's own Quake data and keeps it running
 * inside H3VR. Awake binds the settings, adds the runner, pouch, monster, music and intermission
 * components to the plugin's GameObject, wires their callbacks and the multiplayer hooks, applies
 * the Harmony patches and fills the tablet menu. LoadMap is the central path: it mounts the PAKs
 * through ResolveGameDir and EnsureFs, parses the BSP, filters entities by skill or deathmatch,
 * builds the geometry far from the host scene, creates the world and hands it to the pouch, runner
 * and music, then places the player. Update polls the hotkey, the post-processing, deaths and
 * falls out of the map. ChangeLevel and CheckDeath reload maps, and _pendingMap carries a load
 * across a scene switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using QuakeLoader.Quake;
using QuakeLoader.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuakeLoader
{
    /// <summary>
    /// The soft dependency lets the plugin load without Sodalite, and the process filter keeps it
    /// out of any executable other than h3vr.exe.
    /// </summary>
    [BepInPlugin(Guid, "QLH3VR", Version)]
    [BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("h3vr.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as the plugin ID, the Harmony instance ID and the config file name that the
        /// user-facing messages point at (Guid + ".cfg").
        /// </summary>
        public const string Guid = "local.quakeloader";
        public const string Version = "0.3.0";

        /// <summary>
        /// These config entries are bound in Awake. LoadMap reads the map, scale, origin and visual
        /// values at each build, so edits to them apply from the next load.
        /// </summary>
        ConfigEntry<string> _quakeDir, _mod, _mapName, _firstScene;
        ConfigEntry<float> _scale, _originHeight, _originOffset, _surfaceDetail, _lightBoost, _minLight;
        ConfigEntry<int> _skill;
        ConfigEntry<bool> _noPostFx, _deathRestart, _giveAxe, _monsterTargets, _randomModded, _noReload;
        /// <summary>
        /// The buttons are kept in fields so their handlers can rewrite the label text after a
        /// setting changes.
        /// </summary>
        LionButton _noReloadButton;
        ConfigEntry<RandomWeapons> _randomWeapons;
        ConfigEntry<string> _randomSets;
        /// <summary>
        /// These hold the Sets and IncludeModdedGuns values last pushed into the catalog.
        /// ApplyGameplayConfig compares against them so it only clears and resets the catalog pools
        /// when one of them changed.
        /// </summary>
        string _appliedSets;
        bool _appliedModded;
        LionButton _randomButton;
        ConfigEntry<bool> _posedOnly;
        LionButton _posedButton;
        /// <summary>
        /// This is the PosedWeaponsOnly value last pushed into the catalog. ApplyPosedOnly compares
        /// against it together with _appliedPoseVersion.
        /// </summary>
        bool _appliedPosed;
        int _appliedPoseVersion;                  // PoseKitPoses.Version last applied
        ConfigEntry<string> _tnhCharacter;        // TNH character (display name) whose guns fill the weapon slots; "" = none
        LionButton _tnhButton;
        string _appliedCharacter = "";            // last applied value (spawn-time change only)
        ConfigEntry<string> _pouchOffset, _magOverrides;
        ConfigEntry<KeyboardShortcut> _loadKey;
        ConfigEntry<bool> _monstersOn;
        ConfigEntry<float> _monsterDamage, _monsterReaction;
        /// <summary>
        /// This component is attached to the plugin's GameObject in Awake and shared with the
        /// runner through _runner.Monsters.
        /// </summary>
        MonsterManager _monsters;
        ConfigEntry<bool> _musicOn;
        ConfigEntry<float> _musicVolume;
        ConfigEntry<string> _musicDir;
        MusicPlayer _music;
        ConfigEntry<bool> _intermissionOn;
        ConfigEntry<float> _swimSpeed;
        /// <summary>
        /// This component runs the end-of-level screen. ChangeLevel waits on its Run coroutine, and
        /// Unload stops it.
        /// </summary>
        Intermission _inter;
        // per-weapon comma-separated H3VR item ID lists, seeded from the defaults in WeaponDefaults
        readonly Dictionary<QuakeSlot, ConfigEntry<string>> _weaponIds = new Dictionary<QuakeSlot, ConfigEntry<string>>();
        /// <summary>
        /// Each entry holds an info_intermission origin in Quake units together with the yaw taken
        /// from its mangle. The list is refilled on every map load and read by ChangeLevel, which
        /// picks one entry at random.
        /// </summary>
        readonly List<KeyValuePair<Vec3, float>> _interSpots = new List<KeyValuePair<Vec3, float>>();
        /// <summary>
        /// This flag is true while ChangeLevel is running, so a second level exit during the
        /// intermission is ignored.
        /// </summary>
        bool _leaving;
        LionButton _loadButton;
        LionButton _scaleButton, _lightButton, _skillButton, _gameButton, _musicButton;
        /// <summary>
        /// Tick is called on it every frame from Update, and Restore is called on it by Unload.
        /// </summary>
        PostFxSuppressor _postFx;

        /// <summary>
        /// The FirstLoadScene switch is offered once per session. The flag is set even when no
        /// switch turns out to be needed.
        /// </summary>
        bool _firstLoadHandled;
        /// <summary>
        /// This is a map waiting for a scene to finish loading. While it is non-null, further
        /// LoadMap calls only replace it, so the newest request wins.
        /// </summary>
        string _pendingMap;

        /// <summary>
        /// This is the mounted Quake file system, together with the "dir|mod" key it was opened
        /// for. EnsureFs reuses the mount while the key is unchanged.
        /// </summary>
        QuakeFs _fs;
        string _fsKey;
        /// <summary>
        /// The palette is built from gfx/palette.lmp when the file system is mounted, and it is
        /// shared with the runner and the intermission.
        /// </summary>
        QuakePalette _palette;
        /// <summary>
        /// The level's root object and its geometry are set together by LoadMap and cleared
        /// together by Unload. Much of the code treats a non-null _level as "a level is loaded".
        /// </summary>
        GameObject _level;
        LevelGeometry _geo;
        LevelBuilder _levelBuilder;
        WorldRunner _runner;
        AmmoPouch _pouch;
        WeaponCatalog _catalog;
        /// <summary>
        /// One inventory is shared by the pouch, the runner and the world across levels. LoadMap
        /// saves it on a fresh level entry, and CheckDeath restores it before restarting.
        /// </summary>
        readonly QuakePlayer _inv = new QuakePlayer();

        /// <summary>
        /// _wasDead is used to detect the frame on which the player dies. _deathMap holds the map
        /// to restart, from that death until the respawn. _deadSince and _broughtBack time and
        /// limit the forced BringBackPlayer call.
        /// </summary>
        bool _wasDead, _broughtBack;
        string _deathMap;
        float _deadSince;

        /// <summary>
        /// CycleScale matches 1 / MetersPerUnit against these presets. 39.37 is the reciprocal of
        /// the default 0.0254.
        /// </summary>
        static readonly float[] ScalePresets = { 32f, 36f, 39.37f, 44f, 48f };   // Quake units per meter
        /// <summary>
        /// These are the LightBoost values stepped through by CycleLight, which matches the current
        /// value within 0.01.
        /// </summary>
        static readonly float[] LightPresets = { 1f, 1.25f, 1.5f, 2f };

        // earlier default item IDs per slot; a config still holding one of them is moved to the current default
        static readonly Dictionary<QuakeSlot, string[]> OldWeaponDefaults = new Dictionary<QuakeSlot, string[]>
        {
            { QuakeSlot.Shotgun, new[] { "Hammerless520,Hammerless520Short" } },
            { QuakeSlot.SuperShotgun, new[] { "" } },
            { QuakeSlot.Nailgun, new[] { "MP5A3,MP5A2,MP5A5", "SpectreM4" } },
            { QuakeSlot.SuperNailgun, new[] { "AKM" } },
        };

        /// <summary>
        /// The Steam lookup runs at most once per session. Its result is cached even when it is
        /// null or the lookup threw.
        /// </summary>
        bool _steamChecked;
        /// <summary>
        /// This flag makes sure the "QuakeDir has no PAKs, using Steam" warning is logged only
        /// once.
        /// </summary>
        bool _steamFallbackWarned;
        string _steamQuake;

        /// <summary>
        /// The order of steps matters here: the config entries are bound first, then the components
        /// are created, and only then can ApplyGameplayConfig run, because it writes into _pouch,
        /// _monsters, _music and _catalog. Patching and the tablet are each wrapped in a try block,
        /// so a failure in either one still leaves the plugin running.
        /// </summary>
        void Awake()
        {
            // The stored text is used raw. ResolveGameDir trims spaces and surrounding quotes
            // before using it as a path.
            _quakeDir = Config.Bind("General", "QuakeDir", "",
                "Your Quake folder (the one holding id1\\pak0.pak and pak1.pak), or the id1 folder itself." +
                " Empty = BepInEx/config/QLH3VR (an id1 folder in it, or loose PAKs), else Quake's Steam install is found by itself." +
                " Not distributed with this mod; LibreQuake's PAKs are a free alternative.");
            _mod = Config.Bind("General", "Mod", "",
                "Optional mod / mission pack folder next to id1 (hipnotic, rogue, or a custom map pack), mounted on top of id1. Empty = plain Quake.");
            _mapName = Config.Bind("General", "Map", "start",
                "Map to load (start, e1m1 ... e4m8, end, dm1 ..., or any maps/*.bsp in the PAKs or loose).");
            // LoadMap passes this into BuildOptions and QuakeSfx. The tablet displays its
            // reciprocal, so 0.0254 appears as 1/39.37.
            _scale = Config.Bind("General", "MetersPerUnit", 0.0254f,
                "World scale. 0.0254 = 1 Quake unit is one inch (the 56-unit Quake player is 1.42 m)." +
                " 1/32 makes Quake's player 1.75 m tall like DLH3VR's Doom scale.");
            // LoadMap places the level root at (OriginOffset, OriginHeight, OriginOffset), which
            // puts the same offset on x and z.
            _originHeight = Config.Bind("General", "OriginHeight", 500f,
                "Height (m) at which the map is built, to keep it clear of the host scene.");
            _originOffset = Config.Bind("General", "OriginOffset", 3000f,
                "How far (m) east and north of the host scene the map is built, so its NavMesh stays apart from the scene's.");
            // This is read only by the first eligible LoadMap call. Rebuilds that keep the
            // player's position never trigger the scene switch.
            _firstScene = Config.Bind("General", "FirstLoadScene", "Grillhouse_2Story",
                "Scene to switch to the first time you press Load in a session (the map is built once it has loaded). Empty = never switch.");
            // Values are limited to the range 0 to 3 here. OnSetSkill and SkillLabel clamp as
            // well, and FilterSkill receives the value at each load.
            _skill = Config.Bind("Gameplay", "Skill", 1,
                new ConfigDescription("Difficulty, Quake's numbering: 0 Easy, 1 Normal, 2 Hard, 3 Nightmare." +
                    " Decides which monsters and items appear (from stage 4 on).", new AcceptableValueRange<int>(0, 3)));
            _surfaceDetail = Config.Bind("Visuals", "SurfaceDetail", 1f,
                new ConfigDescription("Texels per Quake unit in the lit-surface atlas. 1 = the textures' own resolution." +
                    " 0.5 = a quarter of the texture memory and bake time, blurrier walls.", new AcceptableValueRange<float>(0.25f, 2f)));
            _lightBoost = Config.Bind("Visuals", "LightBoost", 1.25f,
                new ConfigDescription("Multiplies Quake's lightmaps. 1 = as Quake shows them (dark in a headset).", new AcceptableValueRange<float>(0.5f, 4f)));
            _minLight = Config.Bind("Visuals", "MinLight", 0.08f,
                new ConfigDescription("Darkest a lit surface gets, as a fraction of full brightness (0 = Quake's pitch-black corners).",
                new AcceptableValueRange<float>(0f, 1f)));
            _noPostFx = Config.Bind("Visuals", "DisableGameColorGrading", true,
                "Turn off H3VR's color grading / tonemapping / bloom while a Quake level is loaded.");
            _loadKey = Config.Bind("Debug", "LoadKey", new KeyboardShortcut(KeyCode.F9),
                "Desktop hotkey to load the configured map.");
            _swimSpeed = Config.Bind("Gameplay", "SwimSpeed", 4f, new ConfigDescription(
                "Top swimming speed in m/s at full stick. Quake's own (224 units a second) is 5.7 m/s at the default scale.",
                new AcceptableValueRange<float>(1f, 8f)));
            _deathRestart = Config.Bind("Gameplay", "RestartOnDeath", true,
                "Quake rules when you die: the level restarts and you have what you entered it with (guns taken on the level are lost).");
            _giveAxe = Config.Bind("Gameplay", "GiveAxe", true,
                "Start a new game with an axe (a melee weapon) as well as the shotgun.");
            _noReload = Config.Bind("Gameplay", "NoReload", false,
                "No reloading: guns fire straight from your Quake ammo (one shell / nail / rocket / cell a shot), so a" +
                " magazine never runs dry while you have ammo. Magazines and rounds from the pouch come free and go" +
                " back with no refund. When the ammo runs out, the gun is emptied.");
            _monsterTargets = Config.Bind("Gameplay", "MonsterTargetsOnApproach", true,
                "With monsters off (or for a monster that couldn't be placed): monsters that fire targets when killed" +
                " (doors, lifts, messages) fire them when you come within 192 units of where they stood, so levels can be finished.");
            _monsterReaction = Config.Bind("Monsters", "ReactionTime", 0.5f, new ConfigDescription(
                "Extra seconds after a monster wakes before it may first attack, on top of Quake's 1 s." +
                " Monsters also have to turn to face you before attacking, as in Quake. 0 = Quake's own timing.",
                new AcceptableValueRange<float>(0f, 3f)));
            _monstersOn = Config.Bind("Monsters", "Enabled", true,
                "Quake's own monsters (grunts, dogs, ogres, knights, scrags, fiends, shamblers, zombies, vores, enforcers," +
                " rotfish, spawn, Chthon, Shub-Niggurath) with their QuakeC behaviour and MDL models. Off = an empty level.");
            // ApplyGameplayConfig copies this into MonsterManager.NineMil once, at startup.
            _monsterDamage = Config.Bind("Monsters", "DamageFor9mm", 10f, new ConfigDescription(
                "Quake damage a 9 mm round does to a monster (Quake's shotgun pellet does 4, a grunt has 30 health)." +
                " Other hits scale with the square root of their energy; explosions count three times.",
                new AcceptableValueRange<float>(1f, 100f)));
            // ApplyGameplayConfig parses this as three invariant-culture floats separated by
            // commas, so decimals must use a point. Any other shape of value is ignored and the
            // pouch keeps its previous offset.
            _pouchOffset = Config.Bind("Gameplay", "PouchOffset", "0,-0.4,0.18",
                "Ammo pouch position relative to your head (meters: right,up,forward). Grab it with an empty hand for" +
                " a magazine or rounds for the gun you hold; drop magazines into it to return their rounds.");
            // This is parsed into pairs of the form Gun=Mag. Entries without exactly one '=' or
            // with an empty gun ID are dropped, and a repeated gun ID keeps its last magazine.
            _magOverrides = Config.Bind("Gameplay", "MagazineOverrides", "", "Force a magazine per gun: GunItemID=MagazineItemID, comma separated. Candidates are listed in the log.");
            // CycleRandom steps through the first three enum values and then wraps around.
            _randomWeapons = Config.Bind("Weapons", "Randomize", RandomWeapons.Off,
                "Off = the guns below. PerGame = one random gun per Quake weapon each new game. PerPickup = each gun in a level rolled separately." +
                " Pools come from H3VR's item tags: Axe = melee weapons (no shields), Shotgun = non-break-action shotguns," +
                " Double-barrelled = break-action shotguns, Nailgun = full-auto pistol-calibre guns (SMGs), Super nailgun =" +
                " full-size full-auto rifles / machine guns, Grenade launcher = non-rocket launchers, Rocket launcher =" +
                " rocket launchers, Thunderbolt = bulky belt-fed guns. Also on the LionLoader tablet's QUAKE Options tab.");
            _randomModded = Config.Bind("Weapons", "IncludeModdedGuns", false, "Let random (and fallback) weapons include guns added by mods.");
            _posedOnly = Config.Bind("Weapons", "PosedWeaponsOnly", false,
                "Only spawn weapons that have hand poses in the GlovesTan3 PoseKit (the pose files in BepInEx/config/GlovesTan3Poses, matched" +
                " by item ID like the PoseKit does; with its auto copy on, similarly named guns count too). Random picks come only from posed" +
                " guns of the slot's kind (this overrides Sets and IncludeModdedGuns); a configured gun without poses is swapped for a posed" +
                " one of the same kind. A slot with no posed guns falls back to the usual gun. Also on the LionLoader tablet's QUAKE Options tab.");
            _tnhCharacter = Config.Bind("Weapons", "TnhCharacter", "",
                "Take & Hold character (class) whose guns Quake's weapon slots use, by its display name as shown in TNH (e.g. \"Ricky Dicky\");" +
                " modded characters work too. The guns come from its starting loadout and its equipment pool (what TNH supply points sell), sorted into" +
                " the Randomize kinds; a slot it has nothing for uses a related kind (Double-barrelled -> any shotgun, Thunderbolt -> super nailgun, then" +
                " any rifle / SMG...), else the usual gun. With Randomize Off it picks once per game (like PerGame); PerPickup rolls every gun. Sets and" +
                " IncludeModdedGuns don't apply (the character decides); PosedWeaponsOnly still does. Empty = none (the mod's own pools). Set by the" +
                " LionLoader tablet's TNH class button; applies at the next map load.");
            // These names are parsed case-insensitively as FVRObject.OTagSet values. An unknown
            // name is logged and skipped.
            _randomSets = Config.Bind("Weapons", "Sets", "Real,GroundedFictional",
                "H3VR item sets random weapons may come from: Real, GroundedFictional, SciFiFictional, Meme, MeatFortress, Holiday, TNH, NonCombat, Sulfur.");
            // Maps each configurable slot to its description. The default value itself comes from
            // WeaponDefaults, and slots not listed here get no config entry.
            var weaponDescriptions = new Dictionary<QuakeSlot, string>
            {
                { QuakeSlot.Axe, "H3VR item IDs for the axe (melee). Empty = a melee weapon named like 'axe', else the first melee weapon." },
                { QuakeSlot.Shotgun, "H3VR item IDs for the starting shotgun (pump-action), uses shells. Default:" +
                    " the Ithaca 37 Shorty (I37Shorty)." },
                { QuakeSlot.SuperShotgun, "H3VR item IDs for the double-barrelled shotgun (weapon_supershotgun), uses shells." +
                    " Default: the Break Action Shorty (short side-by-side double barrel). Empty = the" +
                    " first break-action shotgun in H3VR." },
                { QuakeSlot.Nailgun, "H3VR item IDs for the nailgun (weapon_nailgun), uses nails. Default: the" +
                    " Mauser Assault Carbine." },
                { QuakeSlot.SuperNailgun, "H3VR item IDs for the super nailgun (weapon_supernailgun), uses nails. Default:" +
                    " the StG-44." },
                { QuakeSlot.GrenadeLauncher, "H3VR item IDs for the grenade launcher (weapon_grenadelauncher), uses rockets. Falls back to any grenade launcher." },
                { QuakeSlot.RocketLauncher, "H3VR item IDs for the rocket launcher (weapon_rocketlauncher), uses rockets." },
                { QuakeSlot.Thunderbolt, "H3VR item IDs for the Thunderbolt (weapon_lightning), uses cells. Empty = a minigun or other belt-fed machine gun." },
            };
            // Binds one Weapons/<slot> entry per slot. If the stored value, with its spaces
            // removed, equals one of that slot's earlier defaults, it is replaced by the current
            // default, and any other value is kept. For example, "MP5A3, MP5A2, MP5A5" under
            // Nailgun becomes "MauserAssaultCarbine". Because SuperShotgun lists "" among its
            // earlier defaults, an empty SuperShotgun value is reset to "BreakActionShorty" at
            // every start.
            foreach (var slot in weaponDescriptions)
            {
                var entry = Config.Bind("Weapons", slot.Key.ToString(), string.Join(",", WeaponDefaults(slot.Key)), slot.Value);
                string[] old;
                string was = null;
                if (OldWeaponDefaults.TryGetValue(slot.Key, out old))
                    was = Array.Find(old, o => entry.Value.Replace(" ", "") == o);
                if (was != null)
                {
                    // DefaultValue is the comma-joined WeaponDefaults list passed to Bind just
                    // above.
                    entry.Value = (string)entry.DefaultValue;
                    Logger.LogInfo("Weapons/" + slot.Key + ": old default '" + was + "' updated to '" + entry.Value + "'.");
                }
                _weaponIds[slot.Key] = entry;
            }
            _musicOn = Config.Bind("Audio", "Music", true,
                "Quake's soundtrack: each map plays the CD track it asks for, from trackNN.ogg / .wav files" +
                " (not distributed with this mod). Found in the music folders of the Quake rerelease" +
                " (rerelease\\id1\\music, or a mod's own music folder), id1\\music, or MusicDir.");
            _musicVolume = Config.Bind("Audio", "MusicVolume", 0.5f, new ConfigDescription("Music volume.", new AcceptableValueRange<float>(0f, 1f)));
            _musicDir = Config.Bind("Audio", "MusicDir", "", "Optional folder with track02.ogg ... track11.ogg (or .wav), looked in first. Empty = find them next to your Quake data.");
            _intermissionOn = Config.Bind("Gameplay", "Intermission", true,
                "Quake's end-of-level screen: leaving a level shows your time, secrets and kills from the map's intermission" +
                " spot (you can't be hurt there). After 2 s any button goes on. Off = straight to the next map.");

            // Its Tick and Restore calls decide when H3VR's color grading is switched off and back
            // on.
            _postFx = new PostFxSuppressor(Logger);
            // Deferred maps are picked up in OnSceneLoaded once the scene switch started by
            // LoadMap completes.
            SceneManager.sceneLoaded += OnSceneLoaded;

            // The components are added to the plugin's own GameObject, so they live for as long as
            // the plugin does.
            _runner = gameObject.AddComponent<WorldRunner>();
            _runner.Log = Logger;
            // Teleports requested by the world are forwarded to H3VR's movement manager. They are
            // dropped when no movement manager exists.
            _runner.OnTeleport = (pos, fwd) =>
            {
                if (FistVR.GM.CurrentMovementManager != null)
                    FistVR.GM.CurrentMovementManager.TeleportToPoint(pos, true, fwd);
            };
            // In deathmatch, level exits are ignored. Otherwise ChangeLevel runs as a coroutine,
            // so the intermission can play before the next map is built.
            _runner.OnChangeLevel = map =>
            {
                if (QuakeMultiplayer.Deathmatch)
                {
                    Logger.LogInfo("Deathmatch: level exits do nothing (the host picks the next map).");
                    return;
                }
                StartCoroutine(ChangeLevel(map));
            };
            // These delegates let QuakeMultiplayer start and stop matches, and query the maps, mod
            // and scale, without holding a reference to Plugin.
            QuakeMultiplayer.StartHandler = StartDeathmatch;
            QuakeMultiplayer.StopHandler = StopDeathmatch;
            // This may mount the Quake data on demand. It returns a copy of the map list, or an
            // empty list when no data is found.
            QuakeMultiplayer.MapsHandler = () => EnsureFs() ? new List<string>(_fs.MapNames()) : new List<string>();
            QuakeMultiplayer.ModHandler = () => _mod.Value.Trim();
            QuakeMultiplayer.ScaleHandler = () => _scale.Value;
            // This does nothing unless a level is loaded. Otherwise it resets the pouch's
            // deathmatch loadout and the player's health.
            QuakeMultiplayer.RespawnHandler = () =>
            {
                if (_pouch == null || _level == null) return;
                _pouch.DeathmatchRespawn();
                if (FistVR.GM.CurrentPlayerBody != null) FistVR.GM.CurrentPlayerBody.ResetHealth();
                Logger.LogInfo("Deathmatch respawn: shotgun, axe, 25 shells.");
            };
            QuakeMultiplayer.MessageHandler = m => { if (_pouch != null) _pouch.Message(m, 3f); };
            // The skill is clamped to 0–3, and the call is ignored if the value is unchanged. It
            // only takes effect when LoadMap next calls FilterSkill.
            _runner.OnSetSkill = sk =>
            {
                sk = Mathf.Clamp(sk, 0, 3);
                if (sk == _skill.Value) return;
                _skill.Value = sk;
                if (_skillButton != null) _skillButton.Text = SkillLabel();
                Logger.LogInfo("Skill set to " + SkillLabel() + " (from the next map).");
            };

            // The catalog is shared with the pouch. The Sets, modded, posed and TNH settings all
            // work by changing it and calling Reset.
            _catalog = new WeaponCatalog { Log = Logger };
            _pouch = gameObject.AddComponent<AmmoPouch>();
            _pouch.Log = Logger;
            _pouch.Catalog = _catalog;
            // Binding the pouch to _inv makes it use the same inventory as the runner and the
            // world.
            _pouch.Bind(_inv);
            _runner.Pouch = _pouch;
            _runner.Inv = _inv;
            _monsters = gameObject.AddComponent<MonsterManager>();
            _monsters.Log = Logger;
            _runner.Monsters = _monsters;
            _music = gameObject.AddComponent<MusicPlayer>();
            _music.Log = Logger;
            _inter = gameObject.AddComponent<Intermission>();
            _inter.Log = Logger;
            // Weapon IDs, monster settings, pouch offset and magazine overrides are read from the
            // config here, at startup. The tablet toggles push their own single values afterwards.
            ApplyGameplayConfig();

            try
            {
                var harmony = new HarmonyLib.Harmony(Guid);
                // Each patch class is applied on its own, so one that fails is logged and the rest
                // still go in.
                foreach (var patch in new[] { typeof(ArmorPatch), typeof(InvisibilityPatch), typeof(QuadPatch), typeof(ExplosionPatch), typeof(GrenadeExplosionPatch), typeof(SwimPatch), typeof(NoReloadPatch) })
                {
                    try { harmony.CreateClassProcessor(patch).Patch(); }
                    catch (Exception e) { Logger.LogWarning("Patch " + patch.Name + " failed: " + e.Message); }
                }
                // The patched method list is logged in "Type.Method" form.
                var names = new List<string>();
                foreach (var m in harmony.GetPatchedMethods())
                    names.Add(m.DeclaringType.Name + "." + m.Name);
                Logger.LogInfo("Patched: " + string.Join(", ", names.ToArray()));
            }
            catch (Exception e) { Logger.LogError("Harmony setup failed: " + e); }

            // This runs before the tablet and the data lookup, so the note file is present the
            // first time the user looks in the folder.
            EnsureDataFolder();
            try { BuildWristMenu(); }
            catch (Exception e) { Logger.LogError("LionLoader tablet setup failed: " + e); }

            // Resolving the folder here may already run the one-time Steam lookup.
            Logger.LogInfo("QLH3VR " + Version + " ready. Quake data: " + GameFolderDescription());
        }

        /// <summary>
        /// Returns the built-in item IDs for each slot. Axe and Thunderbolt return an empty array,
        /// which joins to an empty config value.
        /// </summary>
        static string[] WeaponDefaults(QuakeSlot slot)
        {
            switch (slot)
            {
                case QuakeSlot.Shotgun: return new[] { "I37Shorty" };
                case QuakeSlot.SuperShotgun: return new[] { "BreakActionShorty" };
                case QuakeSlot.Nailgun: return new[] { "MauserAssaultCarbine" };
                case QuakeSlot.SuperNailgun: return new[] { "StG44" };
                case QuakeSlot.GrenadeLauncher: return new[] { "M79" };
                case QuakeSlot.RocketLauncher: return new[] { "RPG7" };
                default: return new string[0];
            }
        }

        /// <summary>
        /// Pushes the config values into the components. Weapon IDs are split on commas, trimmed,
        /// and empty pieces dropped, so " I37Shorty, ,M79" becomes ["I37Shorty","M79"]. _pouch.Defs
        /// must already hold every slot that has a config entry.
        /// </summary>
        void ApplyGameplayConfig()
        {
            foreach (var slot in _weaponIds)
            {
                var ids = new List<string>();
                foreach (var raw in slot.Value.Value.Split(','))
                    if (raw.Trim().Length > 0) ids.Add(raw.Trim());
                _pouch.Defs[slot.Key].Ids = ids.ToArray();
            }

            _runner.MonstersEnabled = _monstersOn.Value;
            _runner.SwimSpeed = _swimSpeed.Value;
            _monsters.NineMil = _monsterDamage.Value;
            _monsters.ReactionTime = _monsterReaction.Value;
            _pouch.RandomMode = _randomWeapons.Value;
            _pouch.GiveAxe = _giveAxe.Value;
            _pouch.NoReload = _noReload.Value;
            // The catalog pools are rebuilt only when Sets or IncludeModdedGuns changed since the
            // last call. The first call always rebuilds, because _appliedSets starts out null.
            if (_appliedSets != _randomSets.Value || _appliedModded != _randomModded.Value)
            {
                _appliedSets = _randomSets.Value;
                _appliedModded = _randomModded.Value;
                _catalog.IncludeModded = _randomModded.Value;
                _catalog.AllowedSets.Clear();
                // Empty pieces are removed and each name is parsed case-insensitively, so "real,
                // Meme" gives Real and Meme.
                foreach (var raw in _randomSets.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try { _catalog.AllowedSets.Add((FistVR.FVRObject.OTagSet)Enum.Parse(
                    typeof(FistVR.FVRObject.OTagSet), raw.Trim(), true)); }
                    catch (Exception) { Logger.LogWarning("Unknown item set '" + raw.Trim() + "' in [Weapons] Sets."); }
                }
                _catalog.Reset();
            }
            ApplyPosedOnly();
            _music.Enabled = _musicOn.Value;
            _music.Volume = _musicVolume.Value;
            // With the default "0,-0.4,0.18", this gives an offset of (0, -0.4, 0.18) m relative
            // to the head.
            var off = _pouchOffset.Value.Split(',');
            float px, py, pz;
            if (off.Length == 3 && float.TryParse(off[0], NumberStyles.Float, CultureInfo.InvariantCulture, out px)
                && float.TryParse(off[1], NumberStyles.Float, CultureInfo.InvariantCulture, out py)
                && float.TryParse(off[2], NumberStyles.Float, CultureInfo.InvariantCulture, out pz))
                _pouch.PouchOffset = new Vector3(px, py, pz);
            // The overrides are rebuilt from scratch, so entries removed from the config disappear
            // too.
            _pouch.MagazineOverrides.Clear();
            foreach (var raw in _magOverrides.Value.Split(','))
            {
                var kv = raw.Split('=');
                if (kv.Length == 2 && kv[0].Trim().Length > 0) _pouch.MagazineOverrides[kv[0].Trim()] = kv[1].Trim();
            }
        }

        // --- wrist menu (LionLoader tablet) ---
        void BuildWristMenu()
        {
            // The button handlers are closures that read the config when clicked. For example,
            // "Load" loads whatever _mapName holds at that moment.
            LionLoader.Init("QLH3VR");
            var levels = LionLoader.CreateSection("QUAKE Levels");
            _loadButton = new LionButton("Load " + _mapName.Value, (s, e) => LoadMap(_mapName.Value));
            levels.Buttons.Add(_loadButton);
            levels.Buttons.Add(new LionButton("Next map", (s, e) => SelectMap(1)));
            levels.Buttons.Add(new LionButton("Prev map", (s, e) => SelectMap(-1)));
            levels.Buttons.Add(new LionButton("Back to start", (s, e) => TeleportToStart()));
            levels.Buttons.Add(new LionButton("New game", (s, e) => NewGame()));
            levels.Buttons.Add(new LionButton("Unload level", (s, e) => Unload()));

            var opt = LionLoader.CreateSection("QUAKE Options");
            _gameButton = new LionButton(GameLabel(), (s, e) => CycleMod());
            opt.Buttons.Add(_gameButton);
            _skillButton = new LionButton(SkillLabel(), (s, e) =>
            {
                // Skill wraps from Nightmare (3) back to Easy (0). The new value applies from the
                // next map load.
                _skill.Value = (_skill.Value + 1) % 4;
                _skillButton.Text = SkillLabel();
            });
            opt.Buttons.Add(_skillButton);
            _scaleButton = new LionButton(ScaleLabel(), (s, e) => CycleScale());
            opt.Buttons.Add(_scaleButton);
            _lightButton = new LionButton(LightLabel(), (s, e) => CycleLight());
            opt.Buttons.Add(_lightButton);
            // Music is switched on or off at once, unlike most other options, which wait for the
            // next load.
            _musicButton = new LionButton(MusicLabel(), (s, e) => { _musicOn.Value = !_musicOn.Value; _music.Enabled = _musicOn.Value; _musicButton.Text = MusicLabel(); });
            opt.Buttons.Add(_musicButton);
            _randomButton = new LionButton(RandomLabel(), (s, e) => CycleRandom());
            opt.Buttons.Add(_randomButton);
            _posedButton = new LionButton(PosedLabel(), (s, e) => TogglePosed());
            opt.Buttons.Add(_posedButton);
            _tnhButton = new LionButton(TnhLabel(), (s, e) => CycleTnhCharacter());
            opt.Buttons.Add(_tnhButton);
            _noReloadButton = new LionButton(NoReloadLabel(), (s, e) => ToggleNoReload());
            opt.Buttons.Add(_noReloadButton);
            // The button counts in this message are fixed text.
            Logger.LogInfo("LionLoader tablet: added sections QUAKE Levels (6 buttons) and QUAKE Options (9 buttons).");
        }

        string TnhLabel()
        {
            var v = _tnhCharacter.Value.Trim();
            return "TNH class: " + (v.Length > 0 ? v : "none");
        }

        /// <summary>
        /// Builds a list that starts with "" for none, followed by the installed display names
        /// de-duplicated case-insensitively, and moves one step past the current value. An unknown
        /// current value gives index -1, so the next value is "" (none). For example, with ["",
        /// "A", "B"] and the current value "b", the index is 2, and (2+1) % 3 selects none. Only
        /// the config is changed here; LoadMap applies it later.
        /// </summary>
        void CycleTnhCharacter()
        {
            var names = new List<string> { "" };   // "" = none
            foreach (var c in TnhCharacters.Installed())
                if (!names.Exists(x => string.Equals(x, c.DisplayName, StringComparison.OrdinalIgnoreCase))) names.Add(c.DisplayName);
            int i = names.FindIndex(x => string.Equals(x, _tnhCharacter.Value.Trim(), StringComparison.OrdinalIgnoreCase));
            _tnhCharacter.Value = names[(i + 1) % names.Count];
            _tnhButton.Text = TnhLabel();
            Logger.LogInfo((_tnhCharacter.Value.Length > 0 ? "TNH class selected: " + _tnhCharacter.Value : "TNH class off") +
                " (" + (names.Count - 1) + " installed). Applies at the next map load.");
        }

        /// <summary>
        /// Nothing happens when the wanted name matches the applied one and either no character is
        /// wanted or the catalog already holds one. Otherwise the character is looked up again, so
        /// a name not found earlier is retried at every load. The catalog is reset only if the
        /// definition it holds actually changes.
        /// </summary>
        void ApplyTnhCharacter()
        {
            var want = _tnhCharacter.Value.Trim();
            if (string.Equals(_appliedCharacter, want, StringComparison.OrdinalIgnoreCase) &&
                (want.Length == 0 || _catalog.Character != null)) return;
            var def = TnhCharacters.Find(want);
            // When the name is not found, def is null, so the catalog gets no character and falls
            // back to its usual pools.
            if (want.Length > 0 && def == null)
                Logger.LogWarning("TNH character '" + want + "' not found; using the usual weapon pools. Installed: " +
                    string.Join(", ", TnhCharacters.Installed().ConvertAll(c => c.DisplayName).ToArray()));
            _appliedCharacter = want;
            if (_catalog.Character != def) { _catalog.Character = def; _catalog.Reset(); }
        }

        string NoReloadLabel()
        {
            return "No reloading: " + (_noReload.Value ? "ON" : "OFF");
        }

        /// <summary>
        /// The pouch is updated at once, so the setting applies to the guns in hand without waiting
        /// for a reload.
        /// </summary>
        void ToggleNoReload()
        {
            _noReload.Value = !_noReload.Value;
            _pouch.NoReload = _noReload.Value;
            _noReloadButton.Text = NoReloadLabel();
            Logger.LogInfo("No reloading: " + (_noReload.Value ? "on (shots come out of your Quake ammo)" : "off"));
        }

        string RandomLabel() {
            return "Random guns " + _randomWeapons.Value;
        }
        void CycleRandom()
        {
            // Randomize cycles through its first three enum values. For example, Off moves to the
            // next value and the third wraps back to Off.
            _randomWeapons.Value = (RandomWeapons)(((int)_randomWeapons.Value + 1) % 3);
            _pouch.RandomMode = _randomWeapons.Value;
            _randomButton.Text = RandomLabel();
            Logger.LogInfo("Random weapons: " + _randomWeapons.Value + " (guns spawned from now on; New game re-rolls PerGame picks).");
        }

        string PosedLabel()
        {
            return "Posed guns only: " + (_posedOnly.Value ? "ON" : "OFF");
        }

        /// <summary>
        /// The setting takes effect for guns spawned from now on, because ApplyPosedOnly resets the
        /// catalog.
        /// </summary>
        void TogglePosed()
        {
            _posedOnly.Value = !_posedOnly.Value;
            _posedButton.Text = PosedLabel();
            ApplyPosedOnly();
            Logger.LogInfo("Posed weapons only: " + (_posedOnly.Value ? "on" : "off") + " (guns spawned from now on).");
        }

        /// <summary>
        /// Pose files are re-read only while the option is on. The catalog is reset when the option
        /// flips, or when it is on and PoseKitPoses.Version differs from the version last applied.
        /// While the option is off, version changes are ignored.
        /// </summary>
        void ApplyPosedOnly()
        {
            if (_posedOnly.Value) PoseKitPoses.Refresh(Logger);
            if (_appliedPosed != _posedOnly.Value ||
                (_posedOnly.Value && _appliedPoseVersion != PoseKitPoses.Version))
            {
                _appliedPosed = _posedOnly.Value;
                _appliedPoseVersion = PoseKitPoses.Version;
                _catalog.PosedOnly = _posedOnly.Value;
                _catalog.Reset();
            }
        }

        /// <summary>
        /// Runs every frame. It checks the load hotkey, keeps post-processing off only while a
        /// level is loaded and the option is set, checks for death, and returns the player to the
        /// start once their head is more than 20 below the geometry's MinY, measured from the level
        /// root.
        /// </summary>
        void Update()
        {
            if (_loadKey.Value.IsDown()) LoadMap(_mapName.Value);
            _postFx.Tick(_level != null && _noPostFx.Value);
            CheckDeath();
            if (_level != null && _geo != null && FistVR.GM.CurrentPlayerBody != null &&
                FistVR.GM.CurrentPlayerBody.Head.position.y - _level.transform.position.y < _geo.MinY - 20f)
            {
                Logger.LogInfo("Player fell out of the map; returning to start.");
                TeleportToStart();
            }
        }

        /// <summary>
        /// This is BepInEx's config folder with QLH3VR appended. It is the fallback data location
        /// and the last place searched for music.
        /// </summary>
        public static string DataFolder { get { return Path.Combine(Paths.ConfigPath, "QLH3VR"); } }

        /// <summary>
        /// The folder is created and the note is written only if it is missing, so a note the user
        /// has edited is never overwritten. A failure here only logs a warning.
        /// </summary>
        void EnsureDataFolder()
        {
            try
            {
                Directory.CreateDirectory(DataFolder);
                var note = Path.Combine(DataFolder, "PUT YOUR PAKS HERE.txt");
                if (!File.Exists(note))
                    File.WriteAllText(note,
                        "QLH3VR looks in this folder for Quake's data (not included with the mod):\r\n\r\n" +
                        "  * An id1 folder with pak0.pak and pak1.pak from your copy of Quake\r\n" +
                        "    (QLH3VR\\id1\\pak0.pak, QLH3VR\\id1\\pak1.pak), or those PAKs dropped straight in here.\r\n" +
                        "    The shareware pak0.pak alone gives episode 1.\r\n" +
                        "  * Or LibreQuake's free PAKs (https://github.com/lavenderdotpet/LibreQuake), the same way.\r\n" +
                        "  * Custom maps: a maps folder in here (QLH3VR\\maps\\mymap.bsp) or inside id1.\r\n\r\n" +
                        "Or point QuakeDir in BepInEx/config/" + Guid + ".cfg at your Quake install (the folder holding id1).\r\n" +
                        "If you own Quake on Steam and nothing is set here, its install is found by itself.\r\n");
            }
            catch (Exception e) { Logger.LogWarning("Couldn't create " + DataFolder + ": " + e.Message); }
        }

        // The game folder that should hold id1, and whether $game selects a mod within it.
        // Resolution order: QuakeDir if it really holds PAKs or id1, then DataFolder, then Quake's
        // Steam install; with nothing found, the typed value (or DataFolder) stands for the
        // "not found" messages that point at it and the log.
        void ResolveGameDir(out string dir, out string game)
        {
            // The game is always "id1". A non-empty QuakeDir without PAKs skips the DataFolder
            // check and goes straight to Steam. For example, an empty folder in QuakeDir plus a
            // found Steam install gives the Steam path and a one-time warning. Without Steam, the
            // typed folder is returned as it is.
            game = "id1";
            string quakeDir = _quakeDir.Value.Trim().Trim('"');
            if (quakeDir.Length > 0 && HasPaks(quakeDir, game)) { dir = quakeDir; return; }
            // DataFolder is checked only when QuakeDir is empty.
            if (quakeDir.Length == 0 && HasPaks(DataFolder, game)) { dir = DataFolder; return; }
            string steam = SteamQuake();
            if (steam != null)
            {
                if (quakeDir.Length > 0 && !_steamFallbackWarned)
                {
                    _steamFallbackWarned = true;
                    Logger.LogWarning("QuakeDir '" + quakeDir + "' has no Quake PAKs; using the Steam install at "
                        + steam + " instead.");
                }
                dir = steam;
                return;
            }
            dir = quakeDir.Length > 0 ? quakeDir : DataFolder;
        }

        /// <summary>
        /// A folder counts as a game folder only if FindGameDir finds the game directory and that
        /// directory holds at least one PAK.
        /// </summary>
        static bool HasPaks(string dir, string game)
        {
            string g = QuakeFs.FindGameDir(dir, game);
            return g != null && QuakeFs.PakFiles(g).Count > 0;
        }

        /// <summary>
        /// The lookup runs once per session. After the first call, the cached path is returned, or
        /// null if the lookup found nothing or threw.
        /// </summary>
        string SteamQuake()
        {
            if (_steamChecked) return _steamQuake;
            _steamChecked = true;
            try
            {
                string reason;
                _steamQuake = SteamLocator.FindQuake(out reason);
                Logger.LogInfo(_steamQuake != null
                    ? "Found Quake's Steam install: " + _steamQuake + " (" + reason + ")."
                    : "Steam check: " + reason + ".");
            }
            catch (Exception e) { Logger.LogWarning("Steam check failed: " + e.Message); }
            return _steamQuake;
        }

        // e.g. "C:\Steam\...\Quake (C:\Steam\...\Quake\id1\pak0.pak, C:\Steam\...\Quake\id1\pak1.pak)"
        string GameFolderDescription()
        {
            string dir, game;
            ResolveGameDir(out dir, out game);
            string g = QuakeFs.FindGameDir(dir, game);
            if (g == null) return dir + " (not found)";
            var paks = QuakeFs.PakFiles(g);
            return g + (paks.Count > 0 ? " (" + string.Join(", ", paks.ConvertAll(p => Path.GetFileName(p)).ToArray()) + ")" : " (no PAKs)");
        }

        /// <summary>
        /// The mount is cached by "dir|mod", for example "D:\Quake|hipnotic". A failed mount does
        /// not replace _fs or _fsKey, so the next call tries again.
        /// </summary>
        bool EnsureFs()
        {
            string dir, defaultGame;
            ResolveGameDir(out dir, out defaultGame);
            string mod = _mod.Value.Trim();
            string key = dir + "|" + mod;
            if (_fs != null && _fsKey == key) return true;
            try
            {
                var fs = QuakeFs.OpenGameDir(dir, defaultGame);
                if (mod.Length > 0)
                {
                    // the mod folder next to id1: mounted on top (the dir may hold id1, or be id1 itself)
                    string sibling = Path.GetDirectoryName(QuakeFs.FindGameDir(dir, defaultGame) ?? dir);
                    if (sibling == null) sibling = dir;
                    string modDir = Path.Combine(sibling, mod);
                    if (Directory.Exists(modDir)) fs.MountGame(modDir);
                    else Logger.LogWarning("Mod folder not found: " + modDir);
                }
                // The mount is accepted only if it has the palette and at least one map. This is
                // why SelectMap and CycleMod can index map 0 after a successful EnsureFs.
                var pal = fs.Read("gfx/palette.lmp");
                if (pal == null || fs.MapNames().Count == 0)
                {
                    Logger.LogError("No Quake data found. Put id1\\pak0.pak and pak1.pak (from your Quake, or LibreQuake's) in "
                        + DataFolder + ", or set QuakeDir in " + Guid + ".cfg. Looked in: " + dir);
                    return false;
                }
                _fs = fs;
                _fsKey = key;
                _palette = new QuakePalette(pal);
                Logger.LogInfo("Mounted " + string.Join(" + ", fs.Mounted.ToArray()) + ": " + fs.Count + " files, maps: " + string.Join(" ", fs.MapNames().ToArray()));
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("Couldn't read the Quake data in " + dir + ": " + e.Message);
                return false;
            }
        }

        // Places to look for the CD-track audio (trackNN.ogg / .wav). Looked in the rerelease mod
        // folders too.
        List<string> MusicFolders()
        {
            var folders = new List<string>();
            string extra = _musicDir.Value.Trim().Trim('"');
            if (extra.Length > 0) folders.Add(extra);
            string quakeDir, defaultGame;
            ResolveGameDir(out quakeDir, out defaultGame);
            string gameDir = QuakeFs.FindGameDir(quakeDir, defaultGame) ?? quakeDir;
            // root is the parent folder when the game directory is named id1 (ignoring case).
            // Otherwise it is the game directory itself.
            string root = Path.GetFileName(gameDir).Equals(defaultGame, StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(gameDir) : gameDir;
            var mods = new List<string>();
            if (_mod.Value.Trim().Length > 0) mods.Add(_mod.Value.Trim());
            mods.Add(defaultGame);
            foreach (var m in mods)
            {
                folders.Add(Path.Combine(Path.Combine(root, m), "music"));
                folders.Add(Path.Combine(Path.Combine(Path.Combine(root, "rerelease"), m), "music"));
                folders.Add(Path.Combine(Path.Combine(Path.Combine(Path.GetDirectoryName(root) ?? root, "rerelease"), m), "music"));
            }
            folders.Add(Path.Combine(gameDir, "music"));
            folders.Add(Path.Combine(root, "music"));
            folders.Add(Path.Combine(DataFolder, "music"));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Duplicates are dropped by full path, ignoring case, and the first occurrence is
            // kept, so the priority order survives.
            return folders.FindAll(p => seen.Add(Path.GetFullPath(p)));
        }

        /// <summary>
        /// Steps the selected map without loading it. A name that is not in the list selects index
        /// 0. With 10 maps, index 9 plus 1 wraps to 0, and index 0 minus 1 gives -1 % 10 = -1,
        /// which the next line corrects to 9.
        /// </summary>
        void SelectMap(int dir)
        {
            if (!EnsureFs()) return;
            var names = _fs.MapNames();
            int i = names.IndexOf(_mapName.Value.ToLowerInvariant());
            i = (i < 0 ? 0 : i + dir) % names.Count;
            if (i < 0) i += names.Count;
            _mapName.Value = names[i];
            _loadButton.Text = "Load " + names[i];
        }

        string GameLabel() { return "Game: " + (_mod.Value.Trim().Length > 0 ? _mod.Value.Trim() : "id1"); }

        /// <summary>
        /// The options are "" (plain id1) followed by the sibling folders of id1 that hold PAKs or
        /// a maps folder. Siblings are listed only when the resolved game directory is itself named
        /// id1. An unknown current mod moves to the first option. After the switch, EnsureFs
        /// remounts because the key changed, and a map missing from the new game is replaced by its
        /// first map.
        /// </summary>
        void CycleMod()
        {
            // mods are the folders next to id1 that hold PAKs or a maps folder
            string quakeDir, defaultGame;
            ResolveGameDir(out quakeDir, out defaultGame);
            string gameDir = QuakeFs.FindGameDir(quakeDir, defaultGame);
            var options = new List<string> { "" };
            if (gameDir != null && Path.GetFileName(gameDir).Equals(defaultGame, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var sub in Directory.GetDirectories(Path.GetDirectoryName(gameDir)))
                {
                    string name = Path.GetFileName(sub);
                    if (name.Equals(defaultGame, StringComparison.OrdinalIgnoreCase)) continue;
                    if (QuakeFs.PakFiles(sub).Count > 0 || Directory.Exists(Path.Combine(sub, "maps")))
                        options.Add(name);
                }
            }
            int i = options.FindIndex(c => c.Equals(_mod.Value.Trim(), StringComparison.OrdinalIgnoreCase));
            _mod.Value = options[(i + 1) % options.Count];
            _gameButton.Text = GameLabel();
            if (EnsureFs())
            {
                var names = _fs.MapNames();
                if (!names.Contains(_mapName.Value.ToLowerInvariant()))
                {
                    _mapName.Value = names[0];
                    _loadButton.Text = "Load " + names[0];
                }
            }
            Logger.LogInfo(GameLabel() + ". Press Load to play.");
        }

        // --- level loading ---
        void LoadMap(string mapName) { LoadMap(mapName, false); }

        /// <summary>
        /// Builds the map, replacing the current level. With keepPosition set, the player is put
        /// back at the same spot in Quake units and the entry inventory is not re-saved. This is
        /// how the scale and light changes rebuild the level in place.
        /// </summary>
        void LoadMap(string mapName, bool keepPosition)
        {
            // While a scene is loading or a map is already pending, the request only replaces the
            // pending map. LoadWhenPlayerReady builds it later.
            if (_pendingMap != null || SteamVR_LoadLevel.loading)
            {
                _pendingMap = mapName;
                Logger.LogInfo("Scene still loading; " + mapName + " will be built when it's ready.");
                return;
            }
            // The posed and TNH weapon choices are spawn-time settings, so they are re-applied at
            // every load.
            ApplyPosedOnly();
            ApplyTnhCharacter();
            // The first load may switch the scene and defer the build until OnSceneLoaded and
            // LoadWhenPlayerReady run. The flag is set before the scene check, so the switch is
            // offered only once.
            if (!_firstLoadHandled && !keepPosition)
            {
                _firstLoadHandled = true;
                string want = _firstScene.Value.Trim();
                if (want.Length > 0 && SceneManager.GetActiveScene().name != want)
                {
                    _pendingMap = mapName;
                    Logger.LogInfo("First load: switching to scene " + want + ", then building " + mapName + ".");
                    SteamVR_LoadLevel.Begin(want, false, 0.5f);
                    return;
                }
            }
            try
            {
                if (!EnsureFs()) return;
                mapName = mapName.ToLowerInvariant();
                var bspData = _fs.Read("maps/" + mapName + ".bsp");
                if (bspData == null) { Logger.LogError("Map not found: maps/" + mapName + ".bsp"); return; }
                var sw = Stopwatch.StartNew();

                // The position is captured in the old level's Quake units: the head's x and z, the
                // feet's height, divided by the old scale. For example, a local point of (2.54, 0,
                // 5.08) m at 0.0254 becomes (100, 0, 200). After a rebuild at 1/32, that point is
                // (3.125, 0, 6.25) m plus a 0.05 m lift.
                bool follow = false;
                Vector3 afterPos = Vector3.zero, afterFwd = Vector3.forward;
                if (keepPosition)
                {
                    if (_level != null && _geo != null && FistVR.GM.CurrentPlayerBody != null)
                    {
                        var head = FistVR.GM.CurrentPlayerBody.Head;
                        var feet = FistVR.GM.CurrentPlayerBody.transform.position;
                        afterPos = _level.transform.InverseTransformPoint(new Vector3(head.position.x, feet.y, head.position.z)) / _geo.MetersPerUnit;
                        afterFwd = Vector3.ProjectOnPlane(head.forward, Vector3.up);
                        follow = true;
                    }
                }
                // The old level is destroyed before the new one is parsed, so an exception further
                // on leaves no level loaded.
                Unload();

                var bsp = BspFile.Load(bspData);
                // The .lit file is optional. Its presence only changes the colored-light note in
                // the log.
                bool colored = bsp.AttachLit(_fs.Read("maps/" + mapName + ".lit"));
                bool dm = QuakeMultiplayer.Deathmatch;
                var parsed = EntityParser.Parse(bsp.EntityText);
                // Deathmatch keeps its own entity set. Single player filters the entities by the
                // current skill.
                var entities = dm ? QuakeWorld.FilterDeathmatch(parsed) : QuakeWorld.FilterSkill(parsed, _skill.Value);
                // The build options are taken fresh from the config at each load. The runner keeps
                // them as BoxOptions.
                var opts = new BuildOptions
                {
                    MetersPerUnit = _scale.Value,
                    SurfaceDetail = _surfaceDetail.Value,
                    LightBoost = _lightBoost.Value,
                    MinLight = _minLight.Value,
                };
                var builder = new LevelGeometryBuilder(bsp, _palette, opts);
                var geo = builder.Build(mapName, entities);
                var buildMs = sw.ElapsedMilliseconds;

                _runner.Fs = _fs;
                _runner.Palette = _palette;
                _runner.BoxOptions = opts;
                _levelBuilder = new LevelBuilder(Logger);
                // The level root is placed at (OriginOffset, OriginHeight, OriginOffset), away
                // from the host scene and its NavMesh.
                _level = _levelBuilder.Build(geo, builder, new Vector3(_originOffset.Value, _originHeight.Value, _originOffset.Value));
                _geo = geo;
                _mapName.Value = mapName;

                var world = QuakeWorld.Create(bsp, entities);
                // Registered is set from whether gfx/pop.lmp exists in the mounted data.
                world.Registered = _fs.Exists("gfx/pop.lmp");
                // In deathmatch, both monsters and the approach-triggered monster targets are off,
                // whatever the config says.
                world.MonsterTargetsOnApproach = _monsterTargets.Value && !dm;
                world.Deathmatch = dm;
                world.Inv = _inv;
                _runner.MonstersEnabled = _monstersOn.Value && !dm;
                QuakeMultiplayer.HookWorld(world);
                // CollectSpawns converts points through _level.transform, so it must run after
                // _level is assigned.
                CollectSpawns(entities, opts.MetersPerUnit);
                // Only a fresh entry saves the inventory. After a rebuild in place, dying still
                // restores what the player had when they first entered the level.
                _pouch.OnLevelLoaded(_level.transform, world, !keepPosition);
                if (!keepPosition) _inv.SaveParms();
                QuakeSfx.Load(_fs);
                QuakeSfx.MetersPerUnit = geo.MetersPerUnit;
                _runner.Init(world, _level.transform, _levelBuilder.Models, geo.MetersPerUnit, _levelBuilder.Layer);

                _loadButton.Text = "Load " + mapName;
                // The title and CD track come from worldspawn's "message" and "sounds" keys. A
                // missing "sounds" gives 0, and a later worldspawn would overwrite an earlier one.
                string title = "";
                int track = 0;
                foreach (var e in entities)
                    if (e.ClassName == "worldspawn")
                    {
                        title = e.Get("message").Replace("\n", " ");
                        track = e.Int("sounds", 0);
                    }
                // Each intermission spot keeps its origin and the Y component of mangle, which is
                // the yaw in Quake's pitch-yaw-roll order.
                _interSpots.Clear();
                foreach (var e in entities)
                    if (e.ClassName == "info_intermission")
                        _interSpots.Add(new KeyValuePair<Vec3, float>(e.Vector("origin", new Vec3(0, 0, 0)), e.Vector("mangle", new Vec3(0, 0, 0)).Y));
                // The music folders are recomputed at each load, so a changed mod or MusicDir is
                // picked up.
                _music.Folders = MusicFolders();
                _music.Play(track);
                // The brush model count excludes model 0, which in a BSP is the world itself.
                Logger.LogInfo(string.Format(
                    "Built {0}{1} in {2} ms (geometry {3} ms): {4} faces ({5} lit, {6} sky, {7} liquid, " + geo.AnimatedFaces + " animated), {8} textures, {9} entities, {10} brush models, atlas {11} pages / {12:0.0} M texels{13}",
                    mapName, title.Length > 0 ? " \"" + title + "\"" : "", sw.ElapsedMilliseconds, buildMs,
                    bsp.Faces.Length, geo.LitFaces, geo.SkyFaces, geo.LiquidFaces, bsp.Textures.Length, entities.Count,
                    geo.Models.Count - 1, geo.AtlasPages.Count, geo.AtlasTexels / 1e6, colored ? ", colored light (.lit)" : ""));

                // Placement follows a fixed priority. A rebuild returns the player to the saved
                // spot. Otherwise deathmatch uses a random spawn, and everything else uses the
                // map's player start.
                if (follow)
                {
                    var at = _level.transform.TransformPoint(afterPos * geo.MetersPerUnit + Vector3.up * 0.05f);
                    FistVR.GM.CurrentMovementManager.TeleportToPoint(at, true, afterFwd.sqrMagnitude > 0.0001f ? afterFwd.normalized : Vector3.forward);
                }
                else if (dm && QuakeMultiplayer.Spawns.Count > 0)
                {
                    var sp = QuakeMultiplayer.Spawns[UnityEngine.Random.Range(0, QuakeMultiplayer.Spawns.Count)];
                    FistVR.GM.CurrentMovementManager.TeleportToPoint(sp.Feet, true, sp.Forward);
                }
                else TeleportToStart();
                // The loaded map and mod are published before the event is raised, so listeners
                // can read them.
                QuakeMultiplayer.LoadedMap = mapName;
                QuakeMultiplayer.LoadedMod = _mod.Value.Trim();
                QuakeMultiplayer.RaiseLevelLoaded();
            }
            catch (Exception e)
            {
                // Any failure is logged with its stack trace. Because Unload has already run by
                // then, no level remains loaded.
                Logger.LogError("Failed to load " + mapName + ": " + e);
            }
        }

        // teleporter exit between levels (Quake's intermission)
        IEnumerator ChangeLevel(string map)
        {
            // The guard stops a second exit while one is in progress. The old level is captured so
            // the next map is built only if that level is still the current one when the
            // intermission ends.
            if (_leaving) yield break;
            _leaving = true;
            var old = _level;
            var world = _runner.World;
            // The intermission is skipped when it is disabled, when no world exists, or when the
            // world sets NoIntermission. In that case there is a short 0.3 s pause instead.
            if (_intermissionOn.Value && world != null && !world.NoIntermission && _geo != null)
            {
                _music.Play(3);
                Vector3? spot = null;
                float angle = 0f;
                if (_interSpots.Count > 0)
                {
                    var s = _interSpots[UnityEngine.Random.Range(0, _interSpots.Count)];
                    float m = _geo.MetersPerUnit;
                    // Quake's (X, Y, Z) with Z up maps to level-local (X, Z, Y) times the scale.
                    // For example, (100, 200, 64) at 0.0254 becomes (2.54, 1.6256, 5.08).
                    spot = _level.transform.TransformPoint(new Vector3(s.Key.X * m, s.Key.Z * m, s.Key.Y * m));
                    angle = s.Value;
                }
                yield return StartCoroutine(_inter.Run(world, _fs, _palette, spot, angle, _level.transform));
            }
            else yield return new WaitForSeconds(0.3f);
            _leaving = false;
            // If the player unloaded or loaded another level during the intermission, the exit is
            // dropped. An empty map name also ends the exit without a load.
            if (_level != null && _level == old && !string.IsNullOrEmpty(map))
                LoadMap(map);
        }

        /// <summary>
        /// Spawn classes are tried in priority order, and the first class that has any entity
        /// supplies all the spawns. The origin is lowered 24 units, from the player's origin to the
        /// feet, converted to level-local meters with a 5 cm lift, and the Quake angle is turned
        /// into a forward vector. For example, angle 90 gives (0, 0, 1), which is Quake's +Y.
        /// </summary>
        void CollectSpawns(List<Entity> ents, float s)
        {
            QuakeMultiplayer.Spawns.Clear();
            foreach (var className in new[] { "info_player_deathmatch", "info_player_start", "info_player_coop", "info_player_start2" })
            {
                foreach (var e in ents)
                    if (e.ClassName == className)
                    {
                        var o = e.Origin; o.Z -= 24f;
                        float yaw = e.Float("angle", 0f) * Mathf.Deg2Rad;
                        QuakeMultiplayer.Spawns.Add(new QuakeMultiplayer.Spawn
                        {
                            Feet = _level.transform.TransformPoint(new Vector3(o.X * s, o.Z * s + 0.05f, o.Y * s)),
                            Forward = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw)),
                        });
                    }
                if (QuakeMultiplayer.Spawns.Count > 0) break;
            }
        }

        /// <summary>
        /// Adopts the host's mod, and its scale when that is positive and differs. It clears any
        /// pending death restart, starts a new game inventory, and loads the map as a fresh entry.
        /// </summary>
        void StartDeathmatch(string map, string mod, float scale)
        {
            if (!string.Equals(_mod.Value.Trim(), mod, StringComparison.OrdinalIgnoreCase))
            {
                _mod.Value = mod;
                if (_gameButton != null) _gameButton.Text = GameLabel();
            }
            if (scale > 0f && Mathf.Abs(_scale.Value - scale) > 1e-6f)
            {
                _scale.Value = scale;
                if (_scaleButton != null) _scaleButton.Text = ScaleLabel();
            }
            _deathMap = null;
            _pouch.NewGame();
            Logger.LogInfo("Deathmatch: building " + map + (mod.Length > 0 ? " (" + mod + ")" : "") + " at 1/" + (1f / _scale.Value).ToString("0.##") + " scale.");
            LoadMap(map);
        }

        /// <summary>
        /// Only the world's deathmatch flag is cleared. The level stays as it is until another map
        /// is loaded.
        /// </summary>
        void StopDeathmatch()
        {
            var world = _runner != null ? _runner.World : null;
            if (world != null) world.Deathmatch = false;
            Logger.LogInfo("Deathmatch over: single player rules (load a map to play it with monsters).");
        }

        /// <summary>
        /// The teardown order matters: the multiplayer hook, spawns and runner are cleared before
        /// the level object is destroyed and the builder disposed, and post-processing is restored
        /// last. Every step checks for null, so it also works when nothing is loaded.
        /// </summary>
        void Unload()
        {
            QuakeMultiplayer.HookWorld(null);
            QuakeMultiplayer.LoadedMap = null;
            QuakeMultiplayer.Spawns.Clear();
            if (_runner != null) _runner.Clear();
            if (_music != null) _music.Stop();
            if (_inter != null) _inter.Stop();
            if (_pouch != null) _pouch.OnLevelUnloaded();
            if (_level != null) Destroy(_level);
            if (_levelBuilder != null) _levelBuilder.Dispose();
            _level = null;
            _geo = null;
            _levelBuilder = null;
            _postFx.Restore();
        }

        /// <summary>
        /// The inventory is reset before the fresh load, so SaveParms records the new-game loadout.
        /// </summary>
        void NewGame()
        {
            _pouch.NewGame();
            Logger.LogInfo("New game.");
            LoadMap(_mapName.Value);
        }

        // --- death ---
        void CheckDeath()
        {
            bool dead = FistVR.GM.IsDead();
            if (QuakeMultiplayer.Deathmatch)
            {
                _wasDead = dead;
                _deathMap = null;
                return;
            }
            if (dead && !_wasDead && _level != null && _deathRestart.Value && _deathMap == null)
            {
                _deathMap = _mapName.Value;
                _deadSince = Time.time;
                _broughtBack = false;
                Logger.LogInfo("You died on " + _deathMap + ". The level restarts when you respawn.");
            }
            _wasDead = dead;
            if (_deathMap == null) return;
            if (dead)
            {
                var settings = FistVR.GM.CurrentSceneSettings;
                // If the player is still dead after the fade plus 6 s, BringBackPlayer is called
                // once. For example, a death fade of 2 and a respawn delay of 1 give 4 + 3 = 7, so
                // the call comes after 13 s.
                float fade = 4f + (settings != null ? settings.PlayerDeathFade + settings.PlayerRespawnLoadDelay : 0f);
                if (!_broughtBack && Time.time - _deadSince > fade + 6f)
                {
                    _broughtBack = true;
                    Logger.LogInfo("Still dead; bringing the player back.");
                    try { FistVR.ManagerSingleton<FistVR.GM>.Instance.BringBackPlayer(); }
                    catch (Exception e) { Logger.LogWarning("BringBackPlayer failed: " + e.Message); }
                }
                return;
            }
            if (SteamVR_LoadLevel.loading) return;
            string map = _deathMap;
            _deathMap = null;
            Logger.LogInfo("Respawned: restarting " + map + ".");
            _pouch.LoseLevelGuns();
            _inv.RestoreParms();
            if (FistVR.GM.CurrentPlayerBody != null) FistVR.GM.CurrentPlayerBody.ResetHealth();
            // If the respawn left no level loaded, the restart is deferred through _pendingMap and
            // LoadWhenPlayerReady.
            if (_level != null) LoadMap(map);
            else { _pendingMap = map; StartCoroutine(LoadWhenPlayerReady()); }
        }

        // --- map settings (tablet) ---
        static readonly string[] SkillName = { "Easy", "Normal", "Hard", "Nightmare" };
        /// <summary>
        /// Shows the reciprocal of the scale, so 0.0254 shows as "Scale 1/39.37".
        /// </summary>
        string ScaleLabel() { return "Scale 1/" + (1f / _scale.Value).ToString("0.##"); }
        /// <summary>
        /// Finds the last preset within 0.05 of 1 / scale and moves to the next one. An unmatched
        /// scale moves to 32. For example, 39.37 becomes 44, which stores a scale of 1/44, and 48
        /// wraps back to 32. The logged height is 56 / preset, so 44 gives 1.27 m.
        /// </summary>
        void CycleScale()
        {
            float cur = 1f / _scale.Value;
            int i = 0;
            for (int k = 0; k < ScalePresets.Length; k++)
                if (Mathf.Abs(ScalePresets[k] - cur) < 0.05f) i = k + 1;
            float next = ScalePresets[i % ScalePresets.Length];
            _scale.Value = 1f / next;
            _scaleButton.Text = ScaleLabel();
            Logger.LogInfo("Scale set to 1/" + next + " m per Quake unit (Quake player = " + (56f / next).ToString("0.00") + " m tall).");
            if (_level != null) LoadMap(_mapName.Value, true);   // rebuild in place at the same spot
        }

        string LightLabel() { return "Light x" + _lightBoost.Value.ToString("0.##"); }
        /// <summary>
        /// Works like CycleScale: a value of 1.25 moves to 1.5, 2 wraps to 1, and a value not in
        /// the presets becomes 1. A loaded level is rebuilt in place.
        /// </summary>
        void CycleLight()
        {
            int i = 0;
            for (int k = 0; k < LightPresets.Length; k++)
                if (Mathf.Abs(LightPresets[k] - _lightBoost.Value) < 0.01f) i = k + 1;
            _lightBoost.Value = LightPresets[i % LightPresets.Length];
            _lightButton.Text = LightLabel();
            if (_level != null) LoadMap(_mapName.Value, true);
        }

        string MusicLabel() { return "Music: " + (_musicOn.Value ? "On" : "Off"); }
        /// <summary>
        /// Clamping keeps an out-of-range config value from indexing past SkillName.
        /// </summary>
        string SkillLabel() { return "Skill: " + SkillName[Mathf.Clamp(_skill.Value, 0, 3)]; }

        /// <summary>
        /// Acts only when a map is pending. It builds in whatever scene loaded, with a warning if
        /// that scene is not the configured one.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_pendingMap == null) return;
            if (scene.name != _firstScene.Value.Trim())
                Logger.LogWarning("Expected scene " + _firstScene.Value + " but " + scene.name + " loaded; building " + _pendingMap + " here.");
            StartCoroutine(LoadWhenPlayerReady());
        }

        /// <summary>
        /// Waits up to 20 s of real time for the player body and movement manager to exist with no
        /// scene loading, then 1 s more, then up to 40 s from the start for any loading to finish.
        /// The pending map is cleared before LoadMap runs, so LoadMap does not defer it again.
        /// </summary>
        IEnumerator LoadWhenPlayerReady()
        {
            float giveUp = Time.realtimeSinceStartup + 20f;
            while ((FistVR.GM.CurrentPlayerBody == null || FistVR.GM.CurrentMovementManager == null || SteamVR_LoadLevel.loading) &&
                   Time.realtimeSinceStartup < giveUp)
                yield return null;
            yield return new WaitForSeconds(1f);
            while (SteamVR_LoadLevel.loading && Time.realtimeSinceStartup < giveUp + 20f)
                yield return null;
            string pend = _pendingMap;
            _pendingMap = null;
            if (pend != null) LoadMap(pend, false);
        }

        /// <summary>
        /// PlayerStart is treated as a level-local point already in meters, lifted 5 cm. The yaw
        /// uses the same (cos, 0, sin) convention as the spawns. Nothing happens when no level or
        /// movement manager exists.
        /// </summary>
        void TeleportToStart()
        {
            if (_level == null || _geo == null || FistVR.GM.CurrentMovementManager == null) return;
            var p = _geo.PlayerStart;
            var at = _level.transform.TransformPoint(new Vector3(p.X, p.Y + 0.05f, p.Z));
            float yaw = _geo.PlayerStartAngleDeg * Mathf.Deg2Rad;
            var fwd = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
            FistVR.GM.CurrentMovementManager.TeleportToPoint(at, true, fwd);
        }
    }
}
