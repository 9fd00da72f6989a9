/*
 * Loads Quake maps into H3VR as a BepInEx plugin. It binds every config entry, then adds the
 * runtime components to the plugin's own GameObject and links them: the world runner, ammo pouch,
 * monster manager, music player and intermission screen all share one QuakePlayer inventory and
 * one weapon catalog. A load runs through EnsureFs, which mounts the PAKs, then parses the BSP,
 * keeps only the entities for the chosen skill and builds geometry away from the host scene. It
 * then hands the new QuakeWorld to the pouch and runner, starts the map's music track and
 * teleports the player. A map asked for while a scene is loading is held in _pendingMap;
 * OnSceneLoaded and LoadWhenPlayerReady build it later. Update polls the hotkey, colour-grading
 * suppression, death restarts and falls out of the map.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FistVR;
using HarmonyLib;
using QuakeLoader.Quake;
using QuakeLoader.Unity;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QuakeLoader
{
    /// <summary>
    /// BepInEx loads this plugin only inside h3vr.exe and only when the nrgill28.Sodalite plugin is
    /// present. One instance owns all loaded-level state.
    /// </summary>
    [BepInPlugin(Guid, "QLH3VR", Version)]
    [BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("h3vr.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake. BepInEx names the config file after it,
        /// which is why the readme points at local.quakeloader.cfg.
        /// </summary>
        public const string Guid = "local.quakeloader";
        public const string Version = "0.1.0";

        private ConfigEntry<string> _quakeDir;
        private ConfigEntry<string> _mod;
        private ConfigEntry<string> _mapName;
        private ConfigEntry<string> _firstScene;
        private ConfigEntry<float> _scale;
        private ConfigEntry<float> _originHeight;
        private ConfigEntry<float> _originSide;
        private ConfigEntry<float> _surfaceDetail;
        private ConfigEntry<float> _lightBoost;
        private ConfigEntry<float> _minLight;
        private ConfigEntry<int> _skill;
        private ConfigEntry<bool> _noPostFx;
        private ConfigEntry<bool> _deathRestart;
        private ConfigEntry<bool> _giveAxe;
        private ConfigEntry<bool> _monsterTargets;
        private ConfigEntry<bool> _randomModded;
        private ConfigEntry<RandomWeapons> _randomWeapons;
        private ConfigEntry<string> _randomSets;
        /// <summary>
        /// These hold the Sets and IncludeModdedGuns values last pushed into the catalog.
        /// ApplyGameplayConfig compares against them so the catalog is only rebuilt when one of
        /// them changes. They start as null/false, so the first call always applies non-null sets.
        /// </summary>
        private string _appliedSets;
        private bool _appliedModded;
        private LionButton _randomButton;
        private ConfigEntry<bool> _posedOnly;
        private LionButton _posedButton;
        /// <summary>
        /// The posed-only flag and PoseKitPoses.Version as last given to the catalog. A changed
        /// pose version while the flag is on also forces a catalog reset.
        /// </summary>
        private bool _appliedPosed;
        private int _appliedPoseVersion;
        /// <summary>
        /// Starts empty so that, with TnhCharacter empty, the first ApplyTnhCharacter returns at
        /// once and leaves the catalog untouched.
        /// </summary>
        private string _appliedCharacter = "";
        private ConfigEntry<string> _tnhCharacter;
        private LionButton _tnhButton;

        /// <summary>
        /// Runs at each map load, not at the button press. It returns early when the name is
        /// unchanged and either no character is wanted or the catalog already has one. So a name
        /// that wasn't found leaves Character null, gets looked up again on every load, and logs
        /// the warning again. The catalog is reset only when the resolved definition really
        /// differs, which discards weapon picks made with the old pools.
        /// </summary>
        private void ApplyTnhCharacter()
        {
            string want = _tnhCharacter.Value.Trim();
            if (string.Equals(_appliedCharacter, want, StringComparison.OrdinalIgnoreCase)
                && (want.Length == 0 || _catalog.Character != null)) return;
            TNH_CharacterDef def = TnhCharacters.Find(want);
            if (want.Length > 0 && def == null)
                Logger.LogWarning("TNH character '" + want + "' not found; using the usual weapon pools. Installed: "
                    + string.Join(", ", TnhCharacters.Installed().ConvertAll(c => c.DisplayName).ToArray()));
            _appliedCharacter = want;
            if (_catalog.Character != def)
            {
                _catalog.Character = def;
                _catalog.Reset();
            }
        }

        /// <summary>
        /// Button text, e.g. "TNH class: none" when the setting is empty.
        /// </summary>
        private string TnhLabel()
        {
            string name = _tnhCharacter.Value.Trim();
            return "TNH class: " + (name.Length > 0 ? name : "none");
        }

        /// <summary>
        /// Builds a list of "" (off) plus each installed display name, keeping only the first of
        /// any names that match ignoring case. Then it steps to the entry after the current one. A
        /// current name not in the list gives index -1, and (-1 + 1) % n = 0 selects off. With A
        /// and B installed and B selected: index 2, 3 % 3 = 0, so off again. The logged count is
        /// list.Count - 1, the number of distinct installed names.
        /// </summary>
        private void CycleTnhCharacter()
        {
            List<string> list = new List<string> { "" };
            foreach (var def in TnhCharacters.Installed())
                if (!list.Exists(n => string.Equals(n, def.DisplayName, StringComparison.OrdinalIgnoreCase)))
                    list.Add(def.DisplayName);
            int i = list.FindIndex(n => string.Equals(n, _tnhCharacter.Value.Trim(), StringComparison.OrdinalIgnoreCase));
            _tnhCharacter.Value = list[(i + 1) % list.Count];
            _tnhButton.Text = TnhLabel();
            Logger.LogInfo((_tnhCharacter.Value.Length > 0 ? "TNH class selected: " + _tnhCharacter.Value : "TNH class off")
                + " (" + (list.Count - 1) + " installed). Applies at the next map load.");
        }
        /// <summary>
        /// Text "right,up,forward" in metres, parsed in ApplyGameplayConfig; a malformed value
        /// keeps the pouch's previous offset.
        /// </summary>
        private ConfigEntry<string> _pouchOffset;
        private ConfigEntry<string> _magOverrides;
        private ConfigEntry<KeyboardShortcut> _loadKey;
        private ConfigEntry<bool> _monstersOn;
        private ConfigEntry<float> _monsterDamage;
        private ConfigEntry<float> _monsterReaction;
        private MonsterManager _monsters;
        private ConfigEntry<bool> _musicOn;
        private ConfigEntry<float> _musicVolume;
        private ConfigEntry<string> _musicDir;
        private MusicPlayer _music;
        private ConfigEntry<bool> _intermissionOn;
        private ConfigEntry<float> _swimSpeed;
        private Intermission _inter;
        /// <summary>
        /// True while ChangeLevel is running, so further exit triggers during an intermission are
        /// ignored.
        /// </summary>
        private bool _leaving;
        /// <summary>
        /// One entry per info_intermission: its origin in Quake units (Z up) and the second mangle
        /// component, used as the view angle.
        /// </summary>
        private readonly List<KeyValuePair<Vec3, float>> _interSpots = new List<KeyValuePair<Vec3, float>>();
        private LionButton _loadButton;
        private LionButton _scaleButton;
        private LionButton _lightButton;
        private LionButton _skillButton;
        private LionButton _gameButton;
        private LionButton _musicButton;
        private PostFxSuppressor _postFx;
        /// <summary>
        /// The FirstLoadScene switch happens at most once per session, on the first LoadMap that
        /// isn't a rebuild.
        /// </summary>
        private bool _firstLoadHandled;
        /// <summary>
        /// Map waiting for a scene or the player to be ready. While non-null, LoadMap only
        /// overwrites it instead of building, so the latest request wins.
        /// </summary>
        private string _pendingMap;

        private QuakeFs _fs;
        /// <summary>
        /// Cache key "gameDir|mod" for _fs; a different resolved folder or mod makes EnsureFs
        /// reopen the data.
        /// </summary>
        private string _fsKey;
        private QuakePalette _palette;
        private GameObject _level;
        private LevelGeometry _geo;
        private LevelBuilder _unity;
        private WorldRunner _runner;
        private AmmoPouch _pouch;
        private WeaponCatalog _catalog;
        /// <summary>
        /// One inventory shared by the pouch, the runner and each QuakeWorld.
        /// SaveParms/RestoreParms on it give the restart-on-death loadout.
        /// </summary>
        private readonly QuakePlayer _inv = new QuakePlayer();
        private readonly Dictionary<QuakeSlot, ConfigEntry<string>> _weaponIds =
            new Dictionary<QuakeSlot, ConfigEntry<string>>();
        /// <summary>
        /// Death tracking for CheckDeath: the previous frame's state, whether BringBackPlayer was
        /// already tried, the map to restart (null when no restart is pending) and when death
        /// began.
        /// </summary>
        private bool _wasDead;
        private bool _broughtBack;
        private string _deathMap;
        private float _deadSince;

        /// <summary>
        /// Quake units per metre that the Scale button cycles through; 39.37 is 1/0.0254, one inch
        /// per unit, the config default.
        /// </summary>
        private static readonly float[] ScalePresets = { 32f, 36f, 39.37f, 44f, 48f };
        /// <summary>
        /// LightBoost values the Light button cycles through.
        /// </summary>
        private static readonly float[] LightPresets = { 1f, 1.25f, 1.5f, 2f };

        // Earlier config defaults; a slot still set to one of these is moved to the current default.
        private static readonly Dictionary<QuakeSlot, string> OldWeaponDefaults = new Dictionary<QuakeSlot, string>
        {
            { QuakeSlot.Shotgun, "Hammerless520,Hammerless520Short" },
            { QuakeSlot.SuperShotgun, "" },
            { QuakeSlot.Nailgun, "MP5A3,MP5A2,MP5A5" },
        };

        /// <summary>
        /// Order matters here. Config entries are bound first. The components are created before
        /// ApplyGameplayConfig, which writes into _pouch, _runner, _monsters, _catalog and _music.
        /// The tablet is built last because its labels read the config.
        /// </summary>
        void Awake()
        {
            _quakeDir = Config.Bind("General", "QuakeDir", "",
                "Your Quake folder (the one holding id1\\pak0.pak and pak1.pak), or the id1 folder itself. "
                + "Empty = BepInEx/config/QLH3VR (an id1 folder in it, or loose PAKs), else Quake's Steam install "
                + "is found by itself. Not distributed with this mod; LibreQuake's PAKs are a free alternative.");
            _mod = Config.Bind("General", "Mod", "",
                "Optional mod / mission pack folder next to id1 (hipnotic, rogue, or a custom map pack), "
                + "mounted on top of id1. Empty = plain Quake.");
            _mapName = Config.Bind("General", "Map", "start",
                "Map to load (start, e1m1 ... e4m8, end, dm1 ..., or any maps/*.bsp in the PAKs or loose).");
            _scale = Config.Bind("General", "MetersPerUnit", 0.0254f,
                "World scale. 0.0254 = 1 Quake unit is one inch (the 56-unit Quake player is 1.42 m). "
                + "1/32 makes Quake's player 1.75 m tall like DLH3VR's Doom scale.");
            _originHeight = Config.Bind("General", "OriginHeight", 500f,
                "Height (m) at which the map is built, to keep it clear of the host scene.");
            _originSide = Config.Bind("General", "OriginOffset", 3000f,
                "How far (m) east and north of the host scene the map is built, so its NavMesh stays apart from the scene's.");
            _firstScene = Config.Bind("General", "FirstLoadScene", "Grillhouse_2Story",
                "Scene to switch to the first time you press Load in a session (the map is built once it has loaded). "
                + "Empty = never switch.");
            // The AcceptableValueRange makes BepInEx clamp the stored value to 0..3; SkillLabel
            // clamps again when indexing its names.
            _skill = Config.Bind("Gameplay", "Skill", 1,
                new ConfigDescription("Difficulty, Quake's numbering: 0 Easy, 1 Normal, 2 Hard, 3 Nightmare. Decides which "
                    + "monsters and items appear (from stage 4 on).",
                    new AcceptableValueRange<int>(0, 3)));
            _surfaceDetail = Config.Bind("Visuals", "SurfaceDetail", 1f,
                new ConfigDescription("Texels per Quake unit in the lit-surface atlas. 1 = the textures' own resolution. "
                    + "0.5 = a quarter of the texture memory and bake time, blurrier walls.",
                    new AcceptableValueRange<float>(0.25f, 2f)));
            _lightBoost = Config.Bind("Visuals", "LightBoost", 1.25f,
                new ConfigDescription("Multiplies Quake's lightmaps. 1 = as Quake shows them (dark in a headset).",
                    new AcceptableValueRange<float>(0.5f, 4f)));
            _minLight = Config.Bind("Visuals", "MinLight", 0.08f,
                new ConfigDescription("Darkest a lit surface gets, as a fraction of full brightness (0 = Quake's pitch-black corners).",
                    new AcceptableValueRange<float>(0f, 1f)));
            _noPostFx = Config.Bind("Visuals", "DisableGameColorGrading", true,
                "Turn off H3VR's color grading / tonemapping / bloom while a Quake level is loaded.");
            _loadKey = Config.Bind("Debug", "LoadKey", new KeyboardShortcut(KeyCode.F9),
                "Desktop hotkey to load the configured map.");
            _swimSpeed = Config.Bind("Gameplay", "SwimSpeed", 4f,
                new ConfigDescription("Top swimming speed in m/s at full stick. Quake's own (224 units a second) is 5.7 m/s at "
                    + "the default scale.", new AcceptableValueRange<float>(1f, 8f)));
            _deathRestart = Config.Bind("Gameplay", "RestartOnDeath", true,
                "Quake rules when you die: the level restarts and you have what you entered it with "
                + "(guns taken on the level are lost).");
            _giveAxe = Config.Bind("Gameplay", "GiveAxe", true,
                "Start a new game with an axe (a melee weapon) as well as the shotgun.");
            _monsterTargets = Config.Bind("Gameplay", "MonsterTargetsOnApproach", true,
                "With monsters off (or for a monster that couldn't be placed): monsters that fire targets when killed "
                + "(doors, lifts, messages) fire them when you come within 192 units of where they stood, so levels can be finished.");
            _monsterReaction = Config.Bind("Monsters", "ReactionTime", 0.5f,
                new ConfigDescription("Extra seconds after a monster wakes before it may first attack, on top of Quake's 1 s. "
                    + "Monsters also have to turn to face you before attacking, as in Quake. 0 = Quake's own timing.",
                    new AcceptableValueRange<float>(0f, 3f)));
            _monstersOn = Config.Bind("Monsters", "Enabled", true,
                "Quake's own monsters (grunts, dogs, ogres, knights, scrags, fiends, shamblers, zombies, vores, enforcers, "
                + "rotfish, spawn, Chthon, Shub-Niggurath) with their QuakeC behaviour and MDL models. Off = an empty level.");
            _monsterDamage = Config.Bind("Monsters", "DamageFor9mm", 10f,
                new ConfigDescription("Quake damage a 9 mm round does to a monster (Quake's shotgun pellet does 4, a grunt has 30 health). "
                    + "Other hits scale with the square root of their energy; explosions count three times.",
                    new AcceptableValueRange<float>(1f, 100f)));
            _pouchOffset = Config.Bind("Gameplay", "PouchOffset", "0,-0.4,0.18",
                "Ammo pouch position relative to your head (meters: right,up,forward). Grab it with an empty hand for a "
                + "magazine or rounds for the gun you hold; drop magazines into it to return their rounds.");
            _magOverrides = Config.Bind("Gameplay", "MagazineOverrides", "",
                "Force a magazine per gun: GunItemID=MagazineItemID, comma separated. Candidates are listed in the log.");
            _randomWeapons = Config.Bind("Weapons", "Randomize", RandomWeapons.Off,
                "Off = the guns below. PerGame = one random gun per Quake weapon each new game. PerPickup = each gun "
                + "in a level rolled separately. Pools come from H3VR's item tags: Axe = melee weapons (no shields), "
                + "Shotgun = non-break-action shotguns, Double-barrelled = break-action shotguns, Nailgun = full-auto "
                + "pistol-calibre guns (SMGs), Super nailgun = full-size full-auto rifles / machine guns, "
                + "Grenade launcher = non-rocket launchers, Rocket launcher = rocket launchers, Thunderbolt = bulky "
                + "belt-fed guns. Also on the LionLoader tablet's QUAKE Options tab.");
            _randomModded = Config.Bind("Weapons", "IncludeModdedGuns", false,
                "Let random (and fallback) weapons include guns added by mods.");
            _posedOnly = Config.Bind("Weapons", "PosedWeaponsOnly", false,
                "Only spawn weapons that have hand poses in the GlovesTan3 PoseKit (the pose files in "
                + "BepInEx/config/GlovesTan3Poses, matched by item ID like the PoseKit does; with its auto copy on, "
                + "similarly named guns count too). Random picks come only from posed guns of the slot's kind "
                + "(this overrides Sets and IncludeModdedGuns); a configured gun without poses is swapped for a posed "
                + "one of the same kind. A slot with no posed guns falls back to the usual gun. "
                + "Also on the LionLoader tablet's QUAKE Options tab.");
            _tnhCharacter = Config.Bind("Weapons", "TnhCharacter", "",
                "Take & Hold character (class) whose guns Quake's weapon slots use, by its display name as shown in TNH "
                + "(e.g. \"Ricky Dicky\"); modded characters work too. The guns come from its starting loadout and its "
                + "equipment pool (what TNH supply points sell), sorted into the Randomize kinds; a slot it has nothing for "
                + "uses a related kind (Double-barrelled -> any shotgun, Thunderbolt -> super nailgun, then any rifle / SMG...), "
                + "else the usual gun. With Randomize Off it picks once per game (like PerGame); PerPickup rolls every gun. "
                + "Sets and IncludeModdedGuns don't apply (the character decides); PosedWeaponsOnly still does. "
                + "Empty = none (the mod's own pools). Set by the LionLoader tablet's TNH class button; applies at the next map load.");
            _randomSets = Config.Bind("Weapons", "Sets", "Real,GroundedFictional",
                "H3VR item sets random weapons may come from: Real, GroundedFictional, SciFiFictional, Meme, "
                + "MeatFortress, Holiday, TNH, NonCombat, Sulfur.");
            // Only the descriptions live here. Each slot's default value comes from
            // WeaponDefaults, which leaves Axe and Thunderbolt empty so they use the fallbacks
            // their descriptions name.
            Dictionary<QuakeSlot, string> defaultsOrListed = new Dictionary<QuakeSlot, string>
            {
                { QuakeSlot.Axe, "H3VR item IDs for the axe (melee). Empty = a melee weapon named like 'axe', else the first melee weapon." },
                { QuakeSlot.Shotgun, "H3VR item IDs for the starting shotgun (pump-action), uses shells. Default: the Ithaca 37 Shorty (I37Shorty)." },
                { QuakeSlot.SuperShotgun, "H3VR item IDs for the double-barrelled shotgun (weapon_supershotgun), uses shells. Default: the Break Action Shorty (short side-by-side double barrel). Empty = the first break-action shotgun in H3VR." },
                { QuakeSlot.Nailgun, "H3VR item IDs for the nailgun (weapon_nailgun), uses nails. Default: the Spectre M4." },
                { QuakeSlot.SuperNailgun, "H3VR item IDs for the super nailgun (weapon_supernailgun), uses nails." },
                { QuakeSlot.GrenadeLauncher, "H3VR item IDs for the grenade launcher (weapon_grenadelauncher), uses rockets. Falls back to any grenade launcher." },
                { QuakeSlot.RocketLauncher, "H3VR item IDs for the rocket launcher (weapon_rocketlauncher), uses rockets." },
                { QuakeSlot.Thunderbolt, "H3VR item IDs for the Thunderbolt (weapon_lightning), uses cells. Empty = a minigun or other belt-fed machine gun." },
            };
            foreach (KeyValuePair<QuakeSlot, string> kv in defaultsOrListed)
            {
                // One entry per slot, keyed by the enum name (Axe, Shotgun, ...), with its default
                // as a comma-joined ID list.
                ConfigEntry<string> entry = Config.Bind("Weapons", kv.Key.ToString(),
                    string.Join(",", WeaponDefaults(kv.Key)), kv.Value);
                string oldDefault;
                // Spaces are stripped before comparing, so "MP5A3, MP5A2, MP5A5" still counts as
                // the old Nailgun default and becomes "SpectreM4". Because SuperShotgun's old
                // default is "", an empty SuperShotgun entry is set to "BreakActionShorty" at
                // every start.
                if (OldWeaponDefaults.TryGetValue(kv.Key, out oldDefault)
                    && entry.Value.Replace(" ", "") == oldDefault)
                {
                    entry.Value = (string)entry.DefaultValue;
                    Logger.LogInfo("Weapons/" + kv.Key + ": old default '" + oldDefault + "' updated to '" + entry.Value + "'.");
                }
                _weaponIds[kv.Key] = entry;
            }
            _musicOn = Config.Bind("Audio", "Music", true,
                "Quake's soundtrack: each map plays the CD track it asks for, from trackNN.ogg / .wav files (not distributed "
                + "with this mod). Found in the music folders of the Quake rerelease (rerelease\\id1\\music, or a mod's own "
                + "music folder), id1\\music, or MusicDir.");
            _musicVolume = Config.Bind("Audio", "MusicVolume", 0.5f,
                new ConfigDescription("Music volume.", new AcceptableValueRange<float>(0f, 1f)));
            _musicDir = Config.Bind("Audio", "MusicDir", "",
                "Optional folder with track02.ogg ... track11.ogg (or .wav), looked in first. Empty = find them next to your Quake data.");
            _intermissionOn = Config.Bind("Gameplay", "Intermission", true,
                "Quake's end-of-level screen: leaving a level shows your time, secrets and kills from the map's intermission "
                + "spot (you can't be hurt there). After 2 s any button goes on. Off = straight to the next map.");
            _postFx = new PostFxSuppressor(Logger);
            SceneManager.sceneLoaded += OnSceneLoaded;
            _runner = gameObject.AddComponent<WorldRunner>();
            _runner.Log = Logger;
            // Teleports requested by the Quake world are dropped while H3VR has no movement
            // manager.
            _runner.OnTeleport = (pos, fwd) => { if (GM.CurrentMovementManager != null) GM.CurrentMovementManager.TeleportToPoint(pos, true, fwd); };
            // Level exits run as a coroutine so the intermission can play before the next load.
            _runner.OnChangeLevel = map => StartCoroutine(ChangeLevel(map));
            // Skill changes from the map (Quake's skill-select triggers) are clamped to 0..3 and
            // ignored if unchanged. They take effect at the next LoadMap, which filters entities
            // by _skill. The button may not exist if the tablet failed to build.
            _runner.OnSetSkill = sk => {
                sk = Mathf.Clamp(sk, 0, 3);
                if (sk == _skill.Value) return;
                _skill.Value = sk;
                if (_skillButton != null) _skillButton.Text = SkillLabel();
                Logger.LogInfo("Skill set to " + SkillLabel() + " (from the next map).");
            };
            // The catalog is shared with the pouch; the Reset calls elsewhere in this class are
            // what rebuild its pools after settings change.
            _catalog = new WeaponCatalog { Log = Logger };
            _pouch = gameObject.AddComponent<AmmoPouch>();
            _pouch.Log = Logger;
            _pouch.Catalog = _catalog;
            // Binding the pouch to the shared inventory lets ammo it hands out and takes back show
            // up in the runner's QuakePlayer.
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
            // Pushes the config into the components once here. Later changes reach them through
            // the tablet buttons, and the TNH and posed options also through LoadMap.
            ApplyGameplayConfig();
            try
            {
                // Each patch class is applied on its own, so one failing patch is logged and the
                // others still go in.
                Harmony harmony = new Harmony(Guid);
                Type[] patches = { typeof(ArmorPatch), typeof(InvisibilityPatch), typeof(QuadPatch), typeof(ExplosionPatch), typeof(GrenadeExplosionPatch), typeof(SwimPatch) };
                foreach (Type p in patches)
                {
                    try { harmony.PatchAll(p); }
                    catch (Exception pe) { Logger.LogWarning("Patch " + p.Name + " failed: " + pe.Message); }
                }
                List<string> names = new List<string>();
                // Lists the methods actually patched, so the log shows which patches took effect.
                foreach (System.Reflection.MethodBase m in harmony.GetPatchedMethods())
                    names.Add(m.DeclaringType.Name + "." + m.Name);
                Logger.LogInfo("Patched: " + string.Join(", ", names.ToArray()));
            }
            catch (Exception e) { Logger.LogError("Harmony setup failed: " + e); }
            // Creating the data folder before GameFolderDescription lets an empty install see the
            // readme it should fill. The description also runs the Steam lookup once.
            EnsureDataFolder();
            try { BuildWristMenu(); }
            catch (Exception e) { Logger.LogError("LionLoader tablet setup failed: " + e); }
            string folder = GameFolderDescription();
            Logger.LogInfo("QLH3VR " + Version + " ready. Quake data: " + folder);
        }

        /// <summary>
        /// Defaults for the weapon config entries; slots without a case (Axe, Thunderbolt) get an
        /// empty list.
        /// </summary>
        private static string[] WeaponDefaults(QuakeSlot slot)
        {
            switch (slot)
            {
                case QuakeSlot.Shotgun: return new[] { "I37Shorty" };
                case QuakeSlot.SuperShotgun: return new[] { "BreakActionShorty" };
                case QuakeSlot.Nailgun: return new[] { "SpectreM4" };
                case QuakeSlot.SuperNailgun: return new[] { "AKM" };
                case QuakeSlot.GrenadeLauncher: return new[] { "M79" };
                case QuakeSlot.RocketLauncher: return new[] { "RPG7" };
                default: return new string[0];
            }
        }

        /// <summary>
        /// Each slot's ID list is split on commas, trimmed and stripped of blanks: " I37Shorty ,
        /// ,X" gives [I37Shorty, X].
        /// </summary>
        private void ApplyGameplayConfig()
        {
            foreach (KeyValuePair<QuakeSlot, ConfigEntry<string>> kv in _weaponIds)
            {
                List<string> ids = new List<string>();
                foreach (string s in kv.Value.Value.Split(','))
                    if (s.Trim().Length > 0) ids.Add(s.Trim());
                _pouch.Defs[kv.Key].Ids = ids.ToArray();
            }
            _runner.MonstersEnabled = _monstersOn.Value;
            _runner.SwimSpeed = _swimSpeed.Value;
            _monsters.NineMil = _monsterDamage.Value;
            _monsters.ReactionTime = _monsterReaction.Value;
            _pouch.RandomMode = _randomWeapons.Value;
            _pouch.GiveAxe = _giveAxe.Value;
            // Set names are parsed ignoring case, so "real, meme" gives Real and Meme; unknown
            // names are warned about and skipped. The catalog is cleared and reset only when Sets
            // or IncludeModdedGuns changed since the last apply.
            if (_appliedSets != _randomSets.Value || _appliedModded != _randomModded.Value)
            {
                _appliedSets = _randomSets.Value;
                _appliedModded = _randomModded.Value;
                _catalog.IncludeModded = _randomModded.Value;
                _catalog.AllowedSets.Clear();
                foreach (string part in _randomSets.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try { _catalog.AllowedSets.Add((FVRObject.OTagSet)Enum.Parse(typeof(FVRObject.OTagSet), part.Trim(), true)); }
                    catch (Exception) { Logger.LogWarning("Unknown item set '" + part.Trim() + "' in [Weapons] Sets."); }
                }
                _catalog.Reset();
            }
            ApplyPosedOnly();
            _music.Enabled = _musicOn.Value;
            _music.Volume = _musicVolume.Value;
            // Needs exactly three numbers written with '.' decimals (invariant culture), so a
            // comma-decimal locale can't break the parse. Any other shape leaves the pouch's
            // offset as it was.
            string[] off = _pouchOffset.Value.Split(',');
            float x, y, z;
            if (off.Length == 3
                && float.TryParse(off[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && float.TryParse(off[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                && float.TryParse(off[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                _pouch.PouchOffset = new Vector3(x, y, z);
            // Rebuilt from scratch each apply. An item without exactly one '=' or with an empty
            // key is skipped, and a repeated key keeps its last value: "A=B,C" maps only A to B.
            _pouch.MagazineOverrides.Clear();
            foreach (string pair in _magOverrides.Value.Split(','))
            {
                string[] p = pair.Split('=');
                if (p.Length == 2 && p[0].Trim().Length > 0) _pouch.MagazineOverrides[p[0].Trim()] = p[1].Trim();
            }
        }

        /// <summary>
        /// LionLoader.Init has to run before sections are created. Button delegates read
        /// _mapName.Value when clicked, not when built, so Next/Prev changes reach the Load button.
        /// The skill button steps (v + 1) % 4, so Nightmare wraps to Easy. The counts in the final
        /// log match the buttons added here.
        /// </summary>
        private void BuildWristMenu()
        {
            LionLoader.Init("QLH3VR");
            LionSection levels = LionLoader.CreateSection("QUAKE Levels");
            _loadButton = new LionButton("Load " + _mapName.Value, delegate { LoadMap(_mapName.Value); });
            levels.Buttons.Add(_loadButton);
            levels.Buttons.Add(new LionButton("Next map", delegate { SelectMap(1); }));
            levels.Buttons.Add(new LionButton("Prev map", delegate { SelectMap(-1); }));
            levels.Buttons.Add(new LionButton("Back to start", delegate { TeleportToStart(); }));
            levels.Buttons.Add(new LionButton("New game", delegate { NewGame(); }));
            levels.Buttons.Add(new LionButton("Unload level", delegate { Unload(); }));
            LionSection options = LionLoader.CreateSection("QUAKE Options");
            _gameButton = new LionButton(GameLabel(), delegate { CycleMod(); });
            options.Buttons.Add(_gameButton);
            _skillButton = new LionButton(SkillLabel(), delegate { _skill.Value = (_skill.Value + 1) % 4; _skillButton.Text = SkillLabel(); });
            options.Buttons.Add(_skillButton);
            _scaleButton = new LionButton(ScaleLabel(), delegate { CycleScale(); });
            options.Buttons.Add(_scaleButton);
            _lightButton = new LionButton(LightLabel(), delegate { CycleLight(); });
            options.Buttons.Add(_lightButton);
            _musicButton = new LionButton(MusicLabel(), delegate { _musicOn.Value = !_musicOn.Value; _music.Enabled = _musicOn.Value; _musicButton.Text = MusicLabel(); });
            options.Buttons.Add(_musicButton);
            _randomButton = new LionButton(RandomLabel(), delegate { CycleRandom(); });
            options.Buttons.Add(_randomButton);
            _posedButton = new LionButton(PosedLabel(), delegate { TogglePosed(); });
            options.Buttons.Add(_posedButton);
            _tnhButton = new LionButton(TnhLabel(), delegate { CycleTnhCharacter(); });
            options.Buttons.Add(_tnhButton);
            Logger.LogInfo("LionLoader tablet: added sections QUAKE Levels (6 buttons) and QUAKE Options (8 buttons).");
        }

        private string PosedLabel()
        {
            return "Posed guns only: " + (_posedOnly.Value ? "ON" : "OFF");
        }

        /// <summary>
        /// Applies at once through ApplyPosedOnly, unlike the TNH class, which waits for the next
        /// map load.
        /// </summary>
        private void TogglePosed()
        {
            _posedOnly.Value = !_posedOnly.Value;
            _posedButton.Text = PosedLabel();
            ApplyPosedOnly();
            Logger.LogInfo("Posed weapons only: " + (_posedOnly.Value ? "on" : "off") + " (guns spawned from now on).");
        }

        /// <summary>
        /// When posed-only is on, pose files are re-read first. The catalog is reset when the flag
        /// flipped or when Refresh reports a pose version different from the one last applied.
        /// </summary>
        private void ApplyPosedOnly()
        {
            if (_posedOnly.Value) PoseKitPoses.Refresh(Logger);
            if (_appliedPosed != _posedOnly.Value || (_posedOnly.Value && _appliedPoseVersion != PoseKitPoses.Version))
            {
                _appliedPosed = _posedOnly.Value;
                _appliedPoseVersion = PoseKitPoses.Version;
                _catalog.PosedOnly = _posedOnly.Value;
                _catalog.Reset();
            }
        }

        private string RandomLabel()
        {
            return "Random guns " + _randomWeapons.Value;
        }

        /// <summary>
        /// Steps through the first three RandomWeapons values by integer, wrapping with % 3. Only
        /// the pouch's mode changes; the catalog isn't reset.
        /// </summary>
        private void CycleRandom()
        {
            _randomWeapons.Value = (RandomWeapons)(((int)_randomWeapons.Value + 1) % 3);
            _pouch.RandomMode = _randomWeapons.Value;
            _randomButton.Text = RandomLabel();
            Logger.LogInfo("Random weapons: " + _randomWeapons.Value + " (guns spawned from now on; New game re-rolls PerGame picks).");
        }

        /// <summary>
        /// Polled every frame: the load hotkey, colour-grading suppression (on only while a level
        /// exists and the option is set), death handling, then the fall-out check.
        /// </summary>
        private void Update()
        {
            if (_loadKey.Value.IsDown())
                LoadMap(_mapName.Value);
            _postFx.Tick(_level != null && _noPostFx.Value);
            CheckDeath();
            // safety net if the player slipped through a gap
            if (_level != null && _geo != null && GM.CurrentPlayerBody != null
                && GM.CurrentPlayerBody.Head.position.y - _level.transform.position.y < _geo.MinY - 20f)
            {
                Logger.LogInfo("Player fell out of the map; returning to start.");
                TeleportToStart();
            }
        }

        // --- setup ---------------------------------------------------------

        public static string DataFolder { get { return Path.Combine(Paths.ConfigPath, "QLH3VR"); } }

        /// <summary>
        /// Creates the data folder and writes the readme only if it isn't there yet. A failure is
        /// only warned about, because Quake data can still come from QuakeDir or Steam.
        /// </summary>
        private void EnsureDataFolder()
        {
            try
            {
                Directory.CreateDirectory(DataFolder);
                string readme = Path.Combine(DataFolder, "PUT YOUR PAKS HERE.txt");
                if (!File.Exists(readme))
                    File.WriteAllText(readme,
                        "QLH3VR looks in this folder for Quake's data (not included with the mod):\r\n\r\n"
                        + "  * An id1 folder with pak0.pak and pak1.pak from your copy of Quake\r\n"
                        + "    (QLH3VR\\id1\\pak0.pak, QLH3VR\\id1\\pak1.pak), or those PAKs dropped straight in here.\r\n"
                        + "    The shareware pak0.pak alone gives episode 1.\r\n"
                        + "  * Or LibreQuake's free PAKs (https://github.com/lavenderdotpet/LibreQuake), the same way.\r\n"
                        + "  * Custom maps: a maps folder in here (QLH3VR\\maps\\mymap.bsp) or inside id1.\r\n\r\n"
                        + "Or point QuakeDir in BepInEx/config/local.quakeloader.cfg at your Quake install (the folder holding id1).\r\n"
                        + "If you own Quake on Steam and nothing is set here, its install is found by itself.\r\n");
            }
            catch (Exception e) { Logger.LogWarning("Couldn't create " + DataFolder + ": " + e.Message); }
        }

        // Where the game folder is: QuakeDir, then this mod's own folder, then Quake's Steam install.
        private void ResolveGameDir(out string dir, out string game)
        {
            // The game folder is always id1; mods are mounted on top of it later in EnsureFs.
            // Quotes around a pasted QuakeDir are trimmed.
            game = "id1";
            string configured = _quakeDir.Value.Trim().Trim('"');
            if (configured.Length > 0 && HasPaks(configured, game)) { dir = configured; return; }
            // The mod's own data folder is only tried when QuakeDir is empty; a set QuakeDir
            // without PAKs goes on to Steam instead.
            if (configured.Length == 0 && HasPaks(DataFolder, game)) { dir = DataFolder; return; }
            string steam = SteamQuake();
            if (steam != null)
            {
                // Warned once per session, since ResolveGameDir runs on every EnsureFs, CycleMod
                // and MusicFolders call.
                if (configured.Length > 0 && !_steamFallbackWarned)
                {
                    _steamFallbackWarned = true;
                    Logger.LogWarning("QuakeDir '" + configured + "' has no Quake PAKs; using the Steam install at " + steam + " instead.");
                }
                dir = steam;
                return;
            }
            // With no PAKs anywhere, the configured or default folder is still returned, so error
            // messages name the place that was searched.
            dir = configured.Length > 0 ? configured : DataFolder;
        }

        /// <summary>
        /// A folder counts only if FindGameDir locates the game folder in it and that folder holds
        /// at least one PAK.
        /// </summary>
        private static bool HasPaks(string dir, string game)
        {
            string gameDir = QuakeFs.FindGameDir(dir, game);
            return gameDir != null && QuakeFs.PakFiles(gameDir).Count > 0;
        }

        /// <summary>
        /// The Steam lookup result is cached for the session; a failed or throwing lookup is cached
        /// as null and not retried.
        /// </summary>
        private bool _steamChecked;
        private bool _steamFallbackWarned;
        private string _steamQuake;

        private string SteamQuake()
        {
            if (_steamChecked) return _steamQuake;
            _steamChecked = true;
            try
            {
                string why;
                _steamQuake = SteamLocator.FindQuake(out why);
                Logger.LogInfo(_steamQuake != null
                    ? "Found Quake's Steam install: " + _steamQuake + " (" + why + ")."
                    : "Steam check: " + why + ".");
            }
            catch (Exception e) { Logger.LogWarning("Steam check failed: " + e.Message); }
            return _steamQuake;
        }

        /// <summary>
        /// Text for the startup log: the game folder and its PAK file names, or why none were
        /// found.
        /// </summary>
        private string GameFolderDescription()
        {
            string dir, game;
            ResolveGameDir(out dir, out game);
            string gameDir = QuakeFs.FindGameDir(dir, game);
            if (gameDir == null) return dir + " (not found)";
            List<string> paks = QuakeFs.PakFiles(gameDir);
            return gameDir + (paks.Count > 0
                ? " (" + string.Join(", ", paks.ConvertAll(p => Path.GetFileName(p)).ToArray()) + ")"
                : " (no PAKs)");
        }

        /// <summary>
        /// Returns true at once when the cached filesystem matches the current folder and mod. A
        /// failed open keeps the previous _fs but not a matching key, so the next call tries again.
        /// </summary>
        private bool EnsureFs()
        {
            string dir, game;
            ResolveGameDir(out dir, out game);
            string mod = _mod.Value.Trim();
            string key = dir + "|" + mod;
            if (_fs != null && _fsKey == key) return true;
            try
            {
                QuakeFs fs = QuakeFs.OpenGameDir(dir, game);
                if (mod.Length > 0)
                {
                    // The mod is looked up next to the found game folder (dir may hold it, or be it).
                    // A root dir with no parent falls back to dir itself.
                    string parent = Path.GetDirectoryName(QuakeFs.FindGameDir(dir, game) ?? dir);
                    if (parent == null) parent = dir;
                    string modDir = Path.Combine(parent, mod);
                    if (Directory.Exists(modDir)) fs.MountGame(modDir);
                    else Logger.LogWarning("Mod folder not found: " + modDir);
                }
                byte[] pal = fs.Read("gfx/palette.lmp");
                // The data is accepted only with a palette and at least one map. Callers such as
                // SelectMap and CycleMod rely on MapNames() being non-empty after a true result.
                if (pal == null || fs.MapNames().Count == 0)
                {
                    Logger.LogError("No Quake data found. Put id1\\pak0.pak and pak1.pak (from your Quake, or LibreQuake's) in "
                        + DataFolder + ", or set QuakeDir in local.quakeloader.cfg. Looked in: " + dir);
                    return false;
                }
                _fs = fs;
                _fsKey = key;
                // Built from the loaded palette and passed to the geometry builder, runner and
                // intermission.
                _palette = new QuakePalette(pal);
                Logger.LogInfo("Mounted " + string.Join(" + ", fs.Mounted.ToArray()) + ": " + fs.Count + " files, maps: "
                    + string.Join(" ", fs.MapNames().ToArray()));
                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("Couldn't read the Quake data in " + dir + ": " + e.Message);
                return false;
            }
        }

        // Folders searched for trackNN.ogg / .wav: MusicDir first, then the music folders of the mod and of id1
        // (also the rerelease's), then the game folder's and this mod's own.
        private List<string> MusicFolders()
        {
            // parent is the folder that holds id1 when the game folder is named id1, else the game
            // folder itself (loose PAKs). For Q\id1 with mod hipnotic it adds Q\hipnotic\music,
            // Q\rerelease\hipnotic\music and rerelease\hipnotic\music beside Q, then the same for
            // id1.
            List<string> folders = new List<string>();
            string configured = _musicDir.Value.Trim().Trim('"');
            if (configured.Length > 0) folders.Add(configured);
            string dir, game;
            ResolveGameDir(out dir, out game);
            string gameDir = QuakeFs.FindGameDir(dir, game) ?? dir;
            string parent = Path.GetFileName(gameDir).Equals(game, StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(gameDir) : gameDir;
            List<string> games = new List<string>();
            if (_mod.Value.Trim().Length > 0) games.Add(_mod.Value.Trim());
            games.Add(game);
            foreach (string g in games)
            {
                folders.Add(Path.Combine(Path.Combine(parent, g), "music"));
                folders.Add(Path.Combine(Path.Combine(Path.Combine(parent, "rerelease"), g), "music"));
                folders.Add(Path.Combine(Path.Combine(Path.Combine(Path.GetDirectoryName(parent) ?? parent, "rerelease"), g), "music"));
            }
            folders.Add(Path.Combine(gameDir, "music"));
            folders.Add(Path.Combine(parent, "music"));
            folders.Add(Path.Combine(DataFolder, "music"));
            // Removes duplicates by full path ignoring case, keeping the first occurrence, so the
            // search order above is preserved.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return folders.FindAll(p => seen.Add(Path.GetFullPath(p)));
        }

        /// <summary>
        /// A map name not in the list selects the first map, whatever the step. Otherwise it wraps
        /// both ways: with 3 maps at index 0, a step of -1 gives -1 % 3 = -1, then +3 = 2, the last
        /// map.
        /// </summary>
        private void SelectMap(int dir)
        {
            if (!EnsureFs()) return;
            List<string> maps = _fs.MapNames();
            int i = maps.IndexOf(_mapName.Value.ToLowerInvariant());
            i = (i < 0 ? 0 : i + dir) % maps.Count;
            if (i < 0) i += maps.Count;
            _mapName.Value = maps[i];
            _loadButton.Text = "Load " + maps[i];
        }

        private string GameLabel() { return "Game: " + (_mod.Value.Trim().Length > 0 ? _mod.Value.Trim() : "id1"); }

        // Cycles Game between id1 and the mod folders found next to it (those with PAKs or a maps folder).
        // If the selected map isn't in the new game, its first map is selected.
        private void CycleMod()
        {
            // Other mods are only listed when the found game folder is really named id1; its
            // sibling folders count if they hold PAKs or a maps folder. A current mod not in the
            // list gives index -1 and wraps to "" (id1).
            string dir, game;
            ResolveGameDir(out dir, out game);
            string gameDir = QuakeFs.FindGameDir(dir, game);
            List<string> mods = new List<string> { "" };
            if (gameDir != null && Path.GetFileName(gameDir).Equals(game, StringComparison.OrdinalIgnoreCase))
            {
                foreach (string d in Directory.GetDirectories(Path.GetDirectoryName(gameDir)))
                {
                    string name = Path.GetFileName(d);
                    if (name.Equals(game, StringComparison.OrdinalIgnoreCase)) continue;
                    if (QuakeFs.PakFiles(d).Count > 0 || Directory.Exists(Path.Combine(d, "maps"))) mods.Add(name);
                }
            }
            int i = mods.FindIndex(m => m.Equals(_mod.Value.Trim(), StringComparison.OrdinalIgnoreCase));
            _mod.Value = mods[(i + 1) % mods.Count];
            _gameButton.Text = GameLabel();
            // Remounts right away so the map list fits the new game. If that fails, the mod
            // setting still stays changed.
            if (EnsureFs())
            {
                List<string> maps = _fs.MapNames();
                if (!maps.Contains(_mapName.Value.ToLowerInvariant()))
                {
                    _mapName.Value = maps[0];
                    _loadButton.Text = "Load " + maps[0];
                }
            }
            Logger.LogInfo("Game: " + GameLabel() + ". Press Load to play.");
        }

        // keepPosition: rebuild the current level and put the player back at the same spot in it,
        // e.g. after changing the scale option.
        private void LoadMap(string mapName)
        {
            // A normal load: the player is put at the map's start.
            LoadMap(mapName, false);
        }

        private void LoadMap(string mapName, bool keepPosition)
        {
            // Waits while a scene switch or earlier pending load is in progress.
            // LoadWhenPlayerReady clears _pendingMap before calling back, so its call isn't queued
            // again.
            if (_pendingMap != null || SteamVR_LoadLevel.loading)
            {
                _pendingMap = mapName;
                Logger.LogInfo("Scene still loading; " + mapName + " will be built when it's ready.");
                return;
            }
            // The posed-only and TNH class settings take effect here, before any gun is spawned
            // for the new level.
            ApplyPosedOnly();
            ApplyTnhCharacter();
            // On the first real load it switches to FirstLoadScene if the player isn't already
            // there. The build then continues from OnSceneLoaded through _pendingMap.
            if (!_firstLoadHandled && !keepPosition)
            {
                _firstLoadHandled = true;
                string first = _firstScene.Value.Trim();
                if (first.Length > 0 && SceneManager.GetActiveScene().name != first)
                {
                    _pendingMap = mapName;
                    Logger.LogInfo("First load: switching to scene " + first + ", then building " + mapName + ".");
                    SteamVR_LoadLevel.Begin(first);
                    return;
                }
            }
            try
            {
                if (!EnsureFs()) return;
                mapName = mapName.ToLowerInvariant();
                byte[] bspData = _fs.Read("maps/" + mapName + ".bsp");
                if (bspData == null) { Logger.LogError("Map not found: maps/" + mapName + ".bsp"); return; }
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                bool replace = false;
                Vector3 spot = Vector3.zero; Vector3 spotFwd = Vector3.forward;
                // Captures the player's spot in Quake units (head x/z, body y for the feet) so a
                // rebuild at a new scale lands them at the same place. At 1/39.37, 1 m is 39.37
                // units; rebuilt at 1/32 that becomes 1.23 m.
                if (keepPosition && _level != null && _geo != null && GM.CurrentPlayerBody != null)
                {
                    Transform cam = GM.CurrentPlayerBody.Head;
                    Vector3 s = _level.transform.InverseTransformPoint(new Vector3(cam.position.x, GM.CurrentPlayerBody.transform.position.y, cam.position.z));
                    spot = s / _geo.MetersPerUnit;
                    spotFwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
                    replace = true;
                }
                // The old level is torn down before the new one is built; if the build then
                // throws, no level is left loaded.
                Unload();
                BspFile bsp = BspFile.Load(bspData);
                bool lit = bsp.AttachLit(_fs.Read("maps/" + mapName + ".lit"));
                // Entities not meant for the current skill are dropped before both the geometry
                // and the world see them.
                List<Entity> entities = QuakeWorld.FilterSkill(EntityParser.Parse(bsp.EntityText), _skill.Value);
                BuildOptions opts = new BuildOptions
                {
                    MetersPerUnit = _scale.Value, SurfaceDetail = _surfaceDetail.Value,
                    LightBoost = _lightBoost.Value, MinLight = _minLight.Value
                };
                LevelGeometryBuilder geoBuilder = new LevelGeometryBuilder(bsp, _palette, opts);
                LevelGeometry geo = geoBuilder.Build(mapName, entities);
                long geoMs = sw.ElapsedMilliseconds;
                _runner.Fs = _fs;
                _runner.Palette = _palette;
                _runner.BoxOptions = opts;
                _unity = new LevelBuilder(Logger);
                // Built at (OriginOffset, OriginHeight, OriginOffset) so it is clear of the host
                // scene and its NavMesh.
                _level = _unity.Build(geo, geoBuilder, new Vector3(_originSide.Value, _originHeight.Value, _originSide.Value));
                _geo = geo;
                // Stores the lower-cased name, so the config and the Load button always show the
                // map actually built.
                _mapName.Value = mapName;
                QuakeWorld world = QuakeWorld.Create(bsp, entities);
                // Quake's own check for registered data is whether gfx/pop.lmp exists.
                world.Registered = _fs.Exists("gfx/pop.lmp");
                world.MonsterTargetsOnApproach = _monsterTargets.Value;
                world.Inv = _inv;
                _pouch.OnLevelLoaded(_level.transform, world, !keepPosition);
                // The inventory snapshot that death restores is taken only on entering a level;
                // rebuilds for scale or light keep the one from level entry.
                if (!keepPosition) _inv.SaveParms();
                QuakeSfx.Load(_fs);
                QuakeSfx.MetersPerUnit = geo.MetersPerUnit;
                _runner.Init(world, _level.transform, _unity.Models, geo.MetersPerUnit, _unity.Layer);
                _loadButton.Text = "Load " + mapName;
                string msg = ""; int soundTrack = 0;
                // Reads the level title and CD track from worldspawn; if several are present, the
                // last one wins.
                foreach (Entity e in entities) if (e.ClassName == "worldspawn") { msg = e.Get("message").Replace("\n", " "); soundTrack = e.Int("sounds", 0); }
                _interSpots.Clear();
                foreach (Entity e in entities) if (e.ClassName == "info_intermission")
                    _interSpots.Add(new KeyValuePair<Vec3, float>(e.Vector("origin", new Vec3(0, 0, 0)), e.Vector("mangle", new Vec3(0, 0, 0)).Y));
                // Recomputed each load because the mod or music folder may have changed since the
                // last one.
                _music.Folders = MusicFolders();
                _music.Play(soundTrack);
                // The brush model count leaves out model 0, the world itself.
                Logger.LogInfo(string.Format("Built {0}{1} in {2} ms (geometry {3} ms): {4} faces ({5} lit, {6} sky, {7} liquid, " + geo.AnimatedFaces + " animated), {8} textures, {9} entities, {10} brush models, atlas {11} pages / {12:0.0} M texels{13}",
                    mapName, msg.Length > 0 ? " \"" + msg + "\"" : "", sw.ElapsedMilliseconds, geoMs, bsp.Faces.Length, geo.LitFaces, geo.SkyFaces, geo.LiquidFaces,
                    bsp.Textures.Length, entities.Count, geo.Models.Count - 1, geo.AtlasPages.Count, geo.AtlasTexels / 1e6,
                    lit ? ", colored light (.lit)" : ""));
                if (replace)
                {
                    // Puts the player back at the captured spot, 0.05 up. If they were looking
                    // straight up or down, the flattened view is near zero and forward is used
                    // instead.
                    Vector3 targetPos = _level.transform.TransformPoint(spot * geo.MetersPerUnit + Vector3.up * 0.05f);
                    GM.CurrentMovementManager.TeleportToPoint(targetPos, true, spotFwd.sqrMagnitude > 0.0001f ? spotFwd.normalized : Vector3.forward);
                }
                else
                    TeleportToStart();
            }
            catch (Exception e) { Logger.LogError("Failed to load " + mapName + ": " + e); }
        }

        // Leaving a level: the intermission screen (if on and the map allows one) at a random intermission spot,
        // then the next map, unless the level was replaced meanwhile.
        private IEnumerator ChangeLevel(string map)
        {
            // Keeps a reference to the current level so a level replaced or unloaded during the
            // intermission isn't followed by the old map change.
            if (_leaving) yield break;
            _leaving = true;
            GameObject level = _level;
            QuakeWorld wrold = _runner.World;
            if (_intermissionOn.Value && wrold != null && !wrold.NoIntermission && _geo != null)
            {
                _music.Play(3);
                Vector3? spot = null;
                float ang = 0;
                if (_interSpots.Count > 0)
                {
                    KeyValuePair<Vec3, float> s = _interSpots[UnityEngine.Random.Range(0, _interSpots.Count)];
                    float m = _geo.MetersPerUnit;
                    // Quake is Z-up, so (x, y, z) maps to Unity (x, z, y) scaled. Origin (100,
                    // 200, 50) at 1/32 m gives (3.125, 1.5625, 6.25) in the level's space.
                    spot = _level.transform.TransformPoint(new Vector3(s.Key.X * m, s.Key.Z * m, s.Key.Y * m));
                    ang = s.Value;
                }
                // The intermission needs the runner's current world and a built level; without
                // them there is only a 0.3 s pause.
                yield return StartCoroutine(_inter.Run(wrold, _fs, _palette, spot, ang, _level.transform));
            }
            else yield return new WaitForSeconds(0.3f);
            _leaving = false;
            // Loads only if the same level is still there and the exit named a map; otherwise the
            // exit is simply dropped.
            if (_level != null && _level == level && !string.IsNullOrEmpty(map)) LoadMap(map);
        }

        /// <summary>
        /// Safe to call with nothing loaded, since every part is null-checked. The runner is
        /// cleared before the level object is destroyed, and colour grading comes back last.
        /// </summary>
        private void Unload()
        {
            if (_runner != null) _runner.Clear();
            if (_music != null) _music.Stop();
            if (_inter != null) _inter.Stop();
            if (_pouch != null) _pouch.OnLevelUnloaded();
            if (_level != null) Destroy(_level);
            if (_unity != null) _unity.Dispose();
            _level = null;
            _geo = null;
            _unity = null;
            _postFx.Restore();
        }

        /// <summary>
        /// Lets the pouch reset for a new game, then does a fresh load, which also takes a new
        /// SaveParms snapshot.
        /// </summary>
        private void NewGame()
        {
            _pouch.NewGame();
            Logger.LogInfo("New game.");
            LoadMap(_mapName.Value);
        }

        // --- death / respawn -----------------------------------------------

        private void CheckDeath()
        {
            // A restart is armed only when death begins, with a level loaded, the option on and no
            // restart already pending.
            bool dead = GM.IsDead();
            if (dead && !_wasDead && _level != null && _deathRestart.Value && _deathMap == null)
            {
                _deathMap = _mapName.Value;
                _deadSince = Time.time;
                _broughtBack = false;
                Logger.LogInfo("You died on " + _deathMap + ". The level restarts when you respawn.");
            }
            // Updated before the early returns so the next frame still sees the transition
            // correctly.
            _wasDead = dead;
            if (_deathMap == null) return;
            if (dead)
            {
                FVRSceneSettings ss = GM.CurrentSceneSettings;
                // Allows H3VR's own respawn time plus 4 s, then 6 s more before forcing the
                // respawn once. With a 1 s fade and 2 s delay, wait is 7 and the forced respawn
                // comes after 13 s.
                float wait = 4f + (ss != null ? ss.PlayerDeathFade + ss.PlayerRespawnLoadDelay : 0f);
                if (!_broughtBack && Time.time - _deadSince > wait + 6f)
                {
                    _broughtBack = true;
                    Logger.LogInfo("Still dead; bringing the player back.");
                    try { GM.Instance.BringBackPlayer(); }
                    catch (Exception e) { Logger.LogWarning("BringBackPlayer failed: " + e.Message); }
                }
                return;
            }
            // After respawning, it waits out any scene load before restarting the level.
            if (SteamVR_LoadLevel.loading) return;
            string restart = _deathMap;
            _deathMap = null;
            Logger.LogInfo("Respawned: restarting " + restart + ".");
            // Guns picked up on this level are lost and the inventory from level entry is restored
            // before the rebuild.
            _pouch.LoseLevelGuns();
            _inv.RestoreParms();
            if (GM.CurrentPlayerBody != null) GM.CurrentPlayerBody.ResetHealth();
            if (_level != null)
                LoadMap(restart);
            else
            {
                // the level is gone; build the map again once the player is ready
                _pendingMap = restart;
                // If the level was already unloaded (for example by a scene change), the map is
                // built again once the player object is ready.
                StartCoroutine(LoadWhenPlayerReady());
            }
        }

        /// <summary>
        /// 0.0254 m per unit shows as "Scale 1/39.37".
        /// </summary>
        private string ScaleLabel()
        {
            return "Scale 1/" + (1f / _scale.Value).ToString("0.##");
        }

        /// <summary>
        /// Steps to the preset after the one matching the current scale within 0.05; no match
        /// starts at 32. The default 39.37 moves to 44, and 48 wraps to 32. A loaded level is
        /// rebuilt with the player kept in place.
        /// </summary>
        private void CycleScale()
        {
            float current = 1f / _scale.Value;
            int next = 0;
            for (int i = 0; i < ScalePresets.Length; i++)
                if (Mathf.Abs(ScalePresets[i] - current) < 0.05f) next = i + 1;
            float preset = ScalePresets[next % ScalePresets.Length];
            _scale.Value = 1f / preset;
            _scaleButton.Text = ScaleLabel();
            Logger.LogInfo("Scale set to 1/" + preset + " m per Quake unit (Quake player = " + (56f / preset).ToString("0.00") + " m tall).");
            if (_level != null) LoadMap(_mapName.Value, true);
        }

        private string LightLabel()
        {
            return "Light x" + _lightBoost.Value.ToString("0.##");
        }

        /// <summary>
        /// Same stepping with a 0.01 tolerance: 1.25 moves to 1.5, and a custom value such as 3
        /// goes back to 1.
        /// </summary>
        private void CycleLight()
        {
            int next = 0;
            for (int i = 0; i < LightPresets.Length; i++)
                if (Mathf.Abs(LightPresets[i] - _lightBoost.Value) < 0.01f) next = i + 1;
            _lightBoost.Value = LightPresets[next % LightPresets.Length];
            _lightButton.Text = LightLabel();
            if (_level != null) LoadMap(_mapName.Value, true);
        }

        private string MusicLabel() { return "Music: " + (_musicOn.Value ? "On" : "Off"); }

        /// <summary>
        /// The clamp keeps an out-of-range stored skill from indexing past the names.
        /// </summary>
        private string SkillLabel()
        {
            string[] names = { "Easy", "Normal", "Hard", "Nightmare" };
            return "Skill: " + names[Mathf.Clamp(_skill.Value, 0, 3)];
        }

        // --- load sequencing -----------------------------------------------

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Acts only when a map is waiting. It builds in whatever scene loaded, just warning if
            // that isn't FirstLoadScene.
            if (_pendingMap == null) return;
            string expected = _firstScene.Value.Trim();
            if (scene.name != expected)
                Logger.LogWarning("Expected scene " + _firstScene.Value + " but " + scene.name + " loaded; building " + _pendingMap + " here.");
            StartCoroutine(LoadWhenPlayerReady());
        }

        private IEnumerator LoadWhenPlayerReady()
        {
            // Waits up to 20 s (real time) for the player body, movement manager and scene load,
            // then 1 s more. After that it waits up to 40 s from the start for loading to finish,
            // then tries anyway.
            float giveUp = Time.realtimeSinceStartup + 20f;
            while ((GM.CurrentPlayerBody == null || GM.CurrentMovementManager == null || SteamVR_LoadLevel.loading) && Time.realtimeSinceStartup < giveUp)
                yield return null;
            yield return new WaitForSeconds(1f);
            while (SteamVR_LoadLevel.loading && Time.realtimeSinceStartup < giveUp + 20f)
                yield return null;
            // Clearing _pendingMap first lets LoadMap build instead of queueing. A second
            // coroutine started for the same load finds null and does nothing.
            string map = _pendingMap;
            _pendingMap = null;
            if (map != null) LoadMap(map);
        }

        /// <summary>
        /// Does nothing without a level or movement manager. PlayerStart is used as a level-local
        /// point as is, unlike intermission spots, which are converted from Quake units. A start
        /// angle of 90 degrees gives forward (0, 0, 1).
        /// </summary>
        private void TeleportToStart()
        {
            if (_level == null || _geo == null || GM.CurrentMovementManager == null) return;
            Vec3 s = _geo.PlayerStart;
            Vector3 local = new Vector3(s.X, s.Y + 0.05f, s.Z);
            Vector3 pos = _level.transform.TransformPoint(local);
            float a = _geo.PlayerStartAngleDeg * Mathf.Deg2Rad;
            Vector3 fwd = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            GM.CurrentMovementManager.TeleportToPoint(pos, true, fwd);
        }
    }
}
