/*
 * Bridges a running Quake level with the player's real H3VR guns. Quake ammo counts live on a
 * QuakePlayer and are turned into physical magazines, speedloaders, clips or loose cartridges on
 * demand. Each frame, Update places a floating pouch below the head, polls both hands to bank
 * released ammo items or hand out fresh ones, animates unclaimed weapon pickups, and redraws the
 * counter and status bar when something changed. Weapons come from a per-slot WeaponDef resolved
 * against the item database or a WeaponCatalog. The SpawnGun coroutine spawns them with their
 * fitted ammo removed and records their caliber and slot in static tables that AmmoFor and the
 * status bar read later. Player must be set, which Bind does, before OnLevelLoaded runs, and
 * Update does nothing until a level is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using FistVR;
using Sodalite.Api;
using QuakeLoader.Quake;
using QuakeLoader.Unity;

namespace QuakeLoader.Unity
{
    /// <summary>
    /// Owns the Quake player, the pickups, the on-body ammo pouch and the
    /// weapon-giving logic.
    /// </summary>
    public sealed class AmmoPouch : MonoBehaviour
    {
        // -------------------------------------------------------------------
        // Weapon-to-gun mapping. Each slot lists fixed item ids to try in
        // order; if none of them is installed, an installed item of the
        // matching category whose id or display name contains SearchName
        // is used instead, preferring PreferAction and stock content.
        // Failing that, the catalog's default for the slot is used.
        // -------------------------------------------------------------------
        public sealed class WeaponDef
        {
            public QuakeSlot Slot;
            public string Name;
            /// <summary>
            /// Tried in order by ResolveFixed; the first id that is non-blank after trimming and
            /// resolves in IM.OD wins.
            /// </summary>
            public string[] Ids = new string[0];
            /// <summary>
            /// An empty SearchName skips the name search, so a slot such as SuperShotgun goes
            /// straight from its fixed ids to Catalog.Default.
            /// </summary>
            public string SearchName = "";
            public string[] MagazineIds = new string[0];       // weapon-specific picks, in order
            public FVRObject.OTagFirearmAction PreferAction;   // breech type scored first (None = any)
            /// <summary>
            /// SpawnGun writes this into SlotAmmo under the spawned gun's round type, so AmmoFor
            /// maps that caliber to this pool from then on; UpdateBar also uses it to pick the ammo
            /// icon.
            /// </summary>
            public QAmmo Ammo;
            /// <summary>
            /// Only consulted for fixed, non-random weapons, in step 3 of MagazineFor; zero leaves
            /// the step out.
            /// </summary>
            public int PreferredCapacity;                       // prefer the closest match
        }

        public ManualLogSource Log;
        public QuakePlayer Player;
        public QuakeWorld World;
        public WeaponCatalog Catalog;
        /// <summary>
        /// Passed to Catalog.Pick when Resolve asks the catalog for a random gun.
        /// </summary>
        public RandomWeapons RandomMode;
        /// <summary>
        /// One entry per slot. SpawnGun and SpawnWeapon read it with the indexer, so every slot
        /// that SlotOf can return needs an entry here. The Axe entry sets no Ammo; UpdateBar never
        /// reads ammo for the Axe slot.
        /// </summary>
        public readonly Dictionary<QuakeSlot, WeaponDef> Defs = new Dictionary<QuakeSlot, WeaponDef>
        {
            { QuakeSlot.Axe, new WeaponDef { Slot = QuakeSlot.Axe,
                Name = "Axe", SearchName = "axe" } },
            { QuakeSlot.Shotgun, new WeaponDef {
                Slot = QuakeSlot.Shotgun, Name = "Shotgun",
                Ids = new[] { "I37Shorty" }, SearchName = "I37",
                PreferAction = FVRObject.OTagFirearmAction.PumpAction, Ammo = QAmmo.Shells } },
            { QuakeSlot.SuperShotgun, new WeaponDef {
                Slot = QuakeSlot.SuperShotgun, Name = "Double-barrelled Shotgun",
                Ids = new[] { "BreakActionShorty" }, SearchName = "",
                PreferAction = FVRObject.OTagFirearmAction.BreakAction, Ammo = QAmmo.Shells } },
            { QuakeSlot.Nailgun, new WeaponDef {
                Slot = QuakeSlot.Nailgun, Name = "Nailgun",
                Ids = new[] { "SpectreM4" }, SearchName = "Spectre",
                PreferAction = FVRObject.OTagFirearmAction.Automatic,
                Ammo = QAmmo.Nails,
                MagazineIds = new[] { "MagazineSpectreM4", "MagSpectreM4", "Mag_SpectreM4", "SpectreM4_Magazine" },
                PreferredCapacity = 50 } },
            { QuakeSlot.SuperNailgun, new WeaponDef {
                Slot = QuakeSlot.SuperNailgun, Name = "Super Nailgun",
                Ids = new[] { "AKM" }, SearchName = "AKM",
                PreferAction = FVRObject.OTagFirearmAction.Automatic,
                Ammo = QAmmo.Nails,
                MagazineIds = new[] { "MagAKM" },
                PreferredCapacity = 30 } },        // a 30-round rifle mag, not the 40-round RPK one
            { QuakeSlot.GrenadeLauncher, new WeaponDef {
                Slot = QuakeSlot.GrenadeLauncher, Name = "Grenade Launcher",
                Ids = new[] { "M79" }, SearchName = "M79", Ammo = QAmmo.Rockets } },
            { QuakeSlot.RocketLauncher, new WeaponDef {
                Slot = QuakeSlot.RocketLauncher, Name = "Rocket Launcher",
                Ids = new[] { "RPG7" }, SearchName = "RPG7", Ammo = QAmmo.Rockets } },
            { QuakeSlot.Thunderbolt, new WeaponDef {
                Slot = QuakeSlot.Thunderbolt, Name = "Thunderbolt",
                SearchName = "minigun", PreferAction = FVRObject.OTagFirearmAction.Automatic,
                Ammo = QAmmo.Cells } },
        };
        /// <summary>
        /// Static, so it is shared by all instances and outlives level changes. AmmoFor checks it
        /// before any name rules. If two defs spawn guns of the same caliber, the later spawn's
        /// Ammo wins.
        /// </summary>
        public static readonly Dictionary<FireArmRoundType, QAmmo> SlotAmmo =
            new Dictionary<FireArmRoundType, QAmmo>();
        /// <summary>
        /// Keyed by Unity instance id. UpdateBar looks up the last-held firearm here to know which
        /// Quake weapon is active; firearms not spawned through SpawnGun are absent.
        /// </summary>
        public static readonly Dictionary<int, QuakeSlot> GunSlots =
            new Dictionary<int, QuakeSlot>();
        /// <summary>
        /// The starting shotgun. Once given, a Unity-null value here is what OnLevelLoaded reads as
        /// the player having died; Withdraw also falls back to it when no other gun is known.
        /// </summary>
        private FVRFireArm _shotgun;
        private bool _gameStarted;
        /// <summary>
        /// Set only after GiveStartingWeapons actually produced a shotgun, so a failed spawn is not
        /// mistaken for a death on the next level load.
        /// </summary>
        private bool _hadShotgun;
        /// <summary>
        /// Last firearm seen in either hand or taken from a pickup; Withdraw uses it when the other
        /// hand holds no gun, and UpdateBar derives the active weapon from it.
        /// </summary>
        private FVRFireArm _lastFirearm;
        /// <summary>
        /// What each of the two hands held on the previous Update, indexed like mm.Hands; a change
        /// from this is how HandleHand notices a release.
        /// </summary>
        private readonly FVRInteractiveObject[] _prevHeld = new FVRInteractiveObject[2];
        private bool _levelActive;
        private Transform _levelRoot;
        /// <summary>
        /// Time.time deadline for the white counter flash that marks a refused withdrawal.
        /// </summary>
        private float _flashUntil;
        /// <summary>
        /// Forces UpdateHudText on the next Update; set by level loads, Message and every
        /// Player.Changed event.
        /// </summary>
        private bool _dirty = true;

        /// <summary>
        /// Maps one weapon bit to its slot, case by case. Any value not listed falls to Shotgun,
        /// including 1 and combined bits: 16 gives GrenadeLauncher, 3 gives Shotgun.
        /// </summary>
        public static QuakeSlot SlotOf(int weaponBit)
        {
            switch (weaponBit)
            {
                case 2: return QuakeSlot.SuperShotgun;
                case 4: return QuakeSlot.Nailgun;
                case 8: return QuakeSlot.SuperNailgun;
                case 16: return QuakeSlot.GrenadeLauncher;
                case 32: return QuakeSlot.RocketLauncher;
                case 64: return QuakeSlot.Thunderbolt;
                case 4096: return QuakeSlot.Axe;
                default: return QuakeSlot.Shotgun;
            }
        }

        /// <summary>
        /// Called once the level geometry exists. It decides between a fresh game and a
        /// carried-over inventory, and marks the HUD for a redraw.
        /// </summary>
        public void OnLevelLoaded(Transform root, QuakeWorld world, bool newLevel)
        {
            _levelActive = true;
            _levelRoot = root;
            World = world;
            if (newLevel)
            {
                // On a new map, guns picked up on the previous one stop counting as level guns, so
                // a later LoseLevelGuns leaves them with the player.
                _levelGuns.Clear();
            }
            ArmorPatch.Active = true;

            // A destroyed Unity object compares equal to null, so a shotgun that was given and has
            // since been destroyed restarts the game. Reloading the same level with the shotgun
            // alive and newLevel false changes no player state.
            if (!_gameStarted || (_hadShotgun && _shotgun == null))
            {
                // first level, or the player died: fresh game, starting weapons
                _gameStarted = true;
                // Cleared here so the death test cannot fire again before GiveStartingWeapons sets
                // it, which happens a frame or more later.
                _hadShotgun = false;
                if (Catalog != null) Catalog.NewGame();
                Player.Reset();
                // A coroutine, because spawning waits a frame for the player and then for an
                // asynchronous prefab load.
                StartCoroutine(GiveStartingWeapons());
            }
            else if (newLevel)
            {
                // Level transition keeps your guns; your ammo is what you were carrying.
                Player.NewLevel();
            }
            _dirty = true;
        }

        /// <summary>
        /// Hides the pouch rather than destroying it; it is kept across scenes and reactivated by
        /// EnsurePouch. Floating pickups nobody took are destroyed, while weapons already picked up
        /// stay.
        /// </summary>
        public void OnLevelUnloaded()
        {
            _levelActive = false;
            ArmorPatch.Active = false;
            World = null;
            if (_pouch != null) _pouch.SetActive(false);
            DestroyUnclaimedWeapons();
        }

        /// <summary>Guns that came from the level itself are not yours to keep.</summary>
        public void LoseLevelGuns()
        {
            // Each gun is released from its hand and quickbelt slot through their own calls before
            // it is destroyed. Entries already destroyed are skipped.
            foreach (FVRPhysicalObject g in _levelGuns)
            {
                if (g == null) continue;
                if (g.IsHeld && g.m_hand != null) g.m_hand.EndInteractionIfHeld(g);
                if (g.QuickbeltSlot != null) g.SetQuickBeltSlot(null);
                FVRFireArm fa = g as FVRFireArm;
                // A detachable magazine is its own object and would be left behind, so it is
                // destroyed with the gun; an integrated one goes with the gun itself.
                if (fa != null && fa.Magazine != null && !fa.Magazine.IsIntegrated)
                    Destroy(fa.Magazine.gameObject);
                // Also dropped from _owned, so NewGame will not try to destroy it again.
                _owned.Remove(g);
                Destroy(g.gameObject);
            }
            _levelGuns.Clear();
        }

        /// <summary>A new game starts with a shotgun and nothing else.</summary>
        public void NewGame()
        {
            // Destroys every item the player owns, the starting shotgun and axe included. Ammo
            // counts and floating pickups are not touched here.
            foreach (FVRPhysicalObject g in _owned)
            {
                if (g == null) continue;
                if (g.IsHeld && g.m_hand != null) g.m_hand.EndInteractionIfHeld(g);
                if (g.QuickbeltSlot != null) g.SetQuickBeltSlot(null);
                Destroy(g.gameObject);
            }
            _owned.Clear();
            _levelGuns.Clear();
            _shotgun = null;
            _lastFirearm = null;
            // With _gameStarted false, the next OnLevelLoaded takes the fresh-game path:
            // Catalog.NewGame, Player.Reset and new starting weapons.
            _gameStarted = false;
            _hadShotgun = false;
        }

        private void Awake()
        {
            // ArmorPatch.Player is static, so it is cleared until Bind hands over this instance's
            // player.
            ArmorPatch.Player = null;
        }

        public void Bind(QuakePlayer p)
        {
            Player = p;
            ArmorPatch.Player = p;
            // Any change on the player only marks the HUD dirty; the redraw itself happens in the
            // next Update.
            p.Changed += () => _dirty = true;
        }

        // ------------------------------------------------------------------
        // Pouch follows the player's head (yaw only) and hovers below and
        // in front of it.
        // ------------------------------------------------------------------
        public Vector3 PouchOffset = new Vector3(0f, -0.40f, 0.18f);
        /// <summary>
        /// Radius of the sphere around the pouch centre used by InPouch. Hands get 0.02 m of slack
        /// and dropped items 0.06 m, so the defaults give 0.16 m and 0.20 m.
        /// </summary>
        public float PouchRadius = 0.14f;
        public bool PreferLoaders = true;   // on reload, prefer a speedloader/clip over loose rounds
        public bool GiveAxe = true;         // extra axe next to the start-of-game shotgun
        public float HoverHeight = 0.55f;    // pickups float this far above the floor
        public float SpinDegreesPerSecond = 100f;
        public float BobMeters = 0.04f;
        private readonly List<WeaponPickup> _weapons = new List<WeaponPickup>();
        private readonly List<FVRPhysicalObject> _levelGuns = new List<FVRPhysicalObject>(); // weapons found on this level
        private readonly List<FVRPhysicalObject> _owned = new List<FVRPhysicalObject>();     // guns the player actually has
        /// <summary>
        /// Width in metres of the status bar sprite. Its height is BarWidth * 48 / 320, 0.042 m at
        /// the default, and the box under it is BarWidth + 0.02 wide.
        /// </summary>
        public float BarWidth = 0.28f;
        private GameObject _bar;
        /// <summary>
        /// Time.time of the next allowed bar redraw; setting it to zero forces a redraw on the next
        /// UpdateBar.
        /// </summary>
        private float _barNext;
        private readonly StatusBarState _barState = new StatusBarState();
        /// <summary>
        /// Arrival time per weapon bit 0 to 6. Starting at -99 makes every age large, so nothing
        /// flashes at start.
        /// </summary>
        private readonly float[] _gotWeaponAt = new float[7] { -99f, -99f, -99f, -99f, -99f, -99f, -99f };
        /// <summary>
        /// -1 means not yet read, so the first reading records the current weapons without marking
        /// any of them as new.
        /// </summary>
        private int _knownWeapons = -1;
        /// <summary>
        /// Same role for health: the first reading never counts as damage.
        /// </summary>
        private float _lastHealth = -1f;
        private float _faceHurtUntil;
        /// <summary>
        /// Whole second of World.Time last drawn, so countdowns on the counter refresh once per
        /// second.
        /// </summary>
        private int _shownSecond = -1;
        private bool _shownFlash;
        /// <summary>
        /// QuakeGfx.Version the pouch was built against; a different value makes Update rebuild the
        /// pouch.
        /// </summary>
        private int _gfxVersion = -1;
        /// <summary>
        /// Exactly one of _quakeText and _pouchText is created by EnsurePouch, depending on whether
        /// the Quake font material exists.
        /// </summary>
        private QuakeText _quakeText;
        private GameObject _pouch;
        private Material _boxMat;
        private TextMesh _pouchText;
        private static readonly Color TextColor = new Color(0.95f, 0.75f, 0.35f);
        private string _message;
        private float _messageUntil;

        private void Update()
        {
            // Nothing runs between OnLevelUnloaded and the next OnLevelLoaded.
            if (!_levelActive) return;
            // Unity null means the root object was destroyed without an unload call.
            if (_levelRoot == null)
            {
                // The level root is gone: treat the level as unloaded
                // until OnLevelLoaded runs again.
                OnLevelUnloaded();
                return;
            }
            FVRPlayerBody body = GM.CurrentPlayerBody;
            FVRMovementManager mm = GM.CurrentMovementManager;
            // Waits until the player rig and its hands exist; every step below needs them.
            if (body == null || body.Head == null || mm == null || mm.Hands == null) return;

            // Powerup timers run on Quake world time, not Unity time; without a world everything
            // reads as time zero.
            float now = World != null ? World.Time : 0f;
            // The patches read these static values, so they are refreshed before anything else
            // this frame.
            ArmorPatch.Now = now;
            QuadPatch.Quad = Player.Has(QPowerup.Quad, now);
            InvisibilityPatch.Invisible = Player.Has(QPowerup.Ring, now);

            // EnsurePouch runs first because PlacePouch dereferences _pouch without checking it.
            EnsurePouch();
            PlacePouch(body.Head);

            // At most two hands, matching the two entries of _prevHeld.
            for (int i = 0; i < mm.Hands.Length && i < 2; i++)
            {
                HandleHand(i, mm.Hands[i]);
            }

            UpdateWeapons();

            // The counter is rebuilt when marked dirty, when the world second changes, when a
            // message has expired, when the flash starts or ends, or when new sprites arrived. For
            // example, World.Time going from 12.9 to 13.0 changes sec and redraws the countdowns.
            int sec = Mathf.FloorToInt(now);
            bool flash = Time.time < _flashUntil;
            if (_dirty || sec != _shownSecond
                || (_message != null && Time.time >= _messageUntil)
                || flash != _shownFlash
                || _gfxVersion != QuakeGfx.Version)
            {
                _shownFlash = flash;
                // Destroying and rebuilding makes EnsurePouch pick up the new materials and
                // meshes; it also records the new version.
                if (_gfxVersion != QuakeGfx.Version)
                {
                    // Sprites arrived (or were rebuilt for a new palette): rebuild the pouch.
                    _gfxVersion = QuakeGfx.Version;
                    if (_pouch != null)
                    {
                        Destroy(_pouch);
                        _pouch = null;
                        EnsurePouch();
                    }
                }
                // The expired message is dropped before the text is built, so it disappears in
                // this same redraw.
                if (_message != null && Time.time >= _messageUntil) _message = null;
                _shownSecond = sec;
                _dirty = false;
                UpdateHudText();
            }
            // Only the TextMesh fallback is recoloured; Quake-font text keeps its own look.
            if (_pouchText != null)
                _pouchText.color = Time.time < _flashUntil ? Color.white : TextColor;
            // Runs every frame; UpdateBar throttles itself.
            UpdateBar(now);
        }

        // ------------------------------------------------------------------
        // Quake-style status bar on top of the pouch, redrawn at most ten
        // times a second.
        // ------------------------------------------------------------------
        private void UpdateBar(float now)
        {
            // Without the sprite bar, only the counter text is used.
            if (_bar == null || Player == null) return;
            // Flash the face while hurt.
            if (_lastHealth >= 0f && Player.Health < _lastHealth - 0.5f)
            {
                _faceHurtUntil = Time.time + 0.2f;
                _barNext = 0f;
            }
            _lastHealth = Player.Health;
            // Remember when each weapon arrived, for the flash on the bar.
            if (_knownWeapons >= 0 && Player.Weapons != _knownWeapons)
            {
                for (int b = 0; b < 7; b++)
                {
                    int bit = 1 << b;
                    if ((Player.Weapons & ~_knownWeapons & bit) != 0)
                    {
                        _gotWeaponAt[b] = Time.time;
                        _barNext = 0f;
                    }
                }
            }
            _knownWeapons = Player.Weapons;
            // At most one redraw per 0.1 s unless a hit or a new weapon reset _barNext.
            if (Time.time < _barNext) return;
            _barNext = Time.time + 0.1f;
            StatusBarState s = _barState;
            // Health is clamped at zero so a negative value never reaches the drawn numbers.
            s.Health = Mathf.Max(0, Mathf.RoundToInt(Player.Health));
            s.Armor = Mathf.RoundToInt(Player.ArmorValue);
            // Armor type is zeroed with no armor, so no colour is implied for an empty armor
            // count.
            s.ArmorType = Player.ArmorValue > 0f ? Player.ArmorType : 0f;
            s.Weapons = Player.Weapons;
            for (int i = 0; i < 4; i++) s.Ammo[i] = Player.Ammo[i];
            for (int b = 0; b < 7; b++) s.WeaponAge[b] = Time.time - _gotWeaponAt[b];
            // Shotgun is assumed whenever the last firearm is unknown or was not spawned through
            // SpawnGun.
            QuakeSlot active = QuakeSlot.Shotgun;
            QuakeSlot q;
            if (_lastFirearm != null && GunSlots.TryGetValue(_lastFirearm.GetInstanceID(), out q)) active = q;
            // The Axe has no highlight bit; any other slot with enum value k lights bit k - 1.
            s.ActiveWeapon = active == QuakeSlot.Axe ? 0 : (1 << ((int)active - 1));
            WeaponDef def;
            if (active != QuakeSlot.Axe && Defs.TryGetValue(active, out def))
            {
                s.AmmoIcon = (int)def.Ammo;
                s.CurrentAmmo = Player.Ammo[(int)def.Ammo];
            }
            else
            {
                // -1 means no ammo icon and a zero count, as for the axe.
                s.AmmoIcon = -1;
                s.CurrentAmmo = 0;
            }
            // Bit 1 of World.Keys is drawn as the silver key, bit 2 as the gold key.
            int keys = World != null ? World.Keys : 0;
            s.SilverKey = (keys & 1) != 0;
            s.GoldKey = (keys & 2) != 0;
            s.Quad = Player.Has(QPowerup.Quad, now);
            s.Pent = Player.Has(QPowerup.Pent, now);
            s.Ring = Player.Has(QPowerup.Ring, now);
            s.Suit = Player.Has(QPowerup.Suit, now);
            s.Runes = Player.Runes;
            s.Hurt = Time.time < _faceHurtUntil;
            QuakeGfx.DrawBar(s);
        }

        /// <summary>
        /// Reactivates an existing pouch hidden by OnLevelUnloaded; otherwise builds it from
        /// scratch with the graphics available right now.
        /// </summary>
        private void EnsurePouch()
        {
            if (_pouch != null)
            {
                if (!_pouch.activeSelf) _pouch.SetActive(true);
                return;
            }
            _pouch = new GameObject("QuakeAmmoPouch");
            // Kept across scene loads; OnLevelUnloaded hides it and Update rebuilds it only when
            // the graphics version changes.
            UnityEngine.Object.DontDestroyOnLoad(_pouch);
            _gfxVersion = QuakeGfx.Version;
            // Status bar sprite laid on top of the box.
            bool gfxBar = QuakeGfx.BarMat != null;
            // With the sprite bar the box is sized around it, 0.30 x 0.06 x 0.14 m at the default
            // width.
            Vector3 boxScale = gfxBar
                ? new Vector3(BarWidth + 0.02f, 0.06f, 0.14f)
                : new Vector3(0.25f, 0.06f, 0.12f);
            _bar = null;
            if (gfxBar)
            {
                float barHeight = BarWidth * 48f / 320f;
                GameObject barGo = new GameObject("StatusBar");
                barGo.transform.SetParent(_pouch.transform, false);
                // The bar lies just above the top face and is pushed to the box's -z edge. With
                // the defaults its centre sits at z = -0.07 + 0.006 + 0.021 = -0.043.
                barGo.transform.localPosition = new Vector3(0f, boxScale.y / 2f + 0.0006f,
                    -boxScale.z / 2f + 0.006f + barHeight / 2f);
                // A 90 degree turn about x lays the quad flat so it faces up.
                barGo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                barGo.AddComponent<MeshFilter>().sharedMesh = QuakeGfx.Quad(BarWidth, barHeight);
                MeshRenderer barRend = barGo.AddComponent<MeshRenderer>();
                barRend.sharedMaterial = QuakeGfx.BarMat;
                barRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                barRend.receiveShadows = false;
                _bar = barGo;
                // Forces the first draw of the new bar.
                _barNext = 0f;
            }
            // Backing box.
            GameObject box;
            // A textured box when the status bar material exists, else a plain cube.
            if (QuakeGfx.SbarMat != null)
            {
                box = new GameObject("Box");
                box.AddComponent<MeshFilter>().sharedMesh = QuakeGfx.SbarBox(boxScale, 0.084f);
                box.AddComponent<MeshRenderer>().sharedMaterial = QuakeGfx.SbarMat;
                box.transform.SetParent(_pouch.transform, false);
            }
            else
            {
                box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The primitive's collider is removed so the floating box takes no part in
                // physics.
                Destroy(box.GetComponent<Collider>());
                box.name = "Box";
                box.transform.SetParent(_pouch.transform, false);
                box.transform.localScale = boxScale;
                // Falls back to a lit shader when the unlit one is not found.
                Shader sh = Shader.Find("Unlit/Color") ?? Shader.Find("Legacy Shaders/Diffuse");
                _boxMat = new Material(sh) { color = new Color(0.16f, 0.12f, 0.08f) };
                box.GetComponent<Renderer>().sharedMaterial = _boxMat;
            }
            box.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            GameObject text = new GameObject("Counter");
            text.transform.SetParent(_pouch.transform, false);
            text.transform.localPosition = new Vector3(0f, 0.0315f, 0f);
            text.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            if (QuakeGfx.FontMat != null)
            {
                // Leaves room for the bar: 0.042 + 0.006 = 0.048 m at the default width, and the
                // text centre moves half of that, to z = +0.024, away from the bar.
                float barReserve = gfxBar ? BarWidth * 48f / 320f + 0.006f : 0f;
                // Text in Quake's own font, on top of the pouch beside the status bar.
                text.transform.localPosition = new Vector3(0f, boxScale.y / 2f + 0.0005f, barReserve / 2f);
                _quakeText = text.AddComponent<QuakeText>();
                _quakeText.CharSize = 0.0105f;
                // 0.29 m with the default bar, so lines stay inside the box top.
                _quakeText.MaxWidth = boxScale.x - 0.01f;
                UpdateHudText();
            }
            else
            {
                _quakeText = null;
                // Scales the 64-point TextMesh glyphs down to a few millimetres.
                text.transform.localScale = Vector3.one * 0.0012f;
                _pouchText = text.AddComponent<TextMesh>();
                _pouchText.anchor = TextAnchor.MiddleLeft;
                _pouchText.alignment = TextAlignment.Left;
                _pouchText.fontSize = 64;
                _pouchText.color = TextColor;
                Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (font != null)
                {
                    _pouchText.font = font;
                    text.GetComponent<MeshRenderer>().material = font.material;
                }
                UpdateHudText();
            }
        }

        /// <summary>
        /// Turn the pouch to face where the player is looking, so the counter is never
        /// edge-on. Yaw only: it turns about the head and stays level.
        /// </summary>
        private void PlacePouch(Transform head)
        {
            // Only the horizontal part of the gaze is kept. Looking straight up or down leaves
            // almost nothing, so head.up, flattened, stands in for it.
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.ProjectOnPlane(head.up, Vector3.up);
            fwd.Normalize();
            Quaternion target = Quaternion.LookRotation(fwd, Vector3.up);
            // Frame-rate independent smoothing. At 90 fps, deltaTime is about 0.0111 s and the
            // blend factor is 1 - exp(-0.0667), about 0.064 of the way to the target each frame.
            Quaternion rot = Quaternion.Slerp(_pouch.transform.rotation, target,
                1f - Mathf.Exp(-6f * Time.deltaTime));
            _pouch.transform.rotation = rot;
            // The offset turns with the smoothed yaw, so the pouch stays 0.40 m below and 0.18 m
            // in front of the head wherever the player faces.
            _pouch.transform.position = head.position + rot * PouchOffset;
        }

        private bool InPouch(Vector3 p, float slack)
        {
            if (_pouch == null) return false;
            // A plain distance test against the pouch centre; false while no pouch exists.
            return (p - _pouch.transform.position).magnitude < PouchRadius + slack;
        }

        private void Flash()
        {
            // A quarter second of white text marks a refused withdrawal.
            _flashUntil = Time.time + 0.25f;
        }

        /// <summary>Short status line shown on the counter, best effort.</summary>
        public void Message(string text, float seconds = 3f)
        {
            // One message at a time; a new call replaces the old text and restarts its timer.
            _message = text;
            _messageUntil = Time.time + seconds;
            _dirty = true;
        }

        /// <summary>
        /// With the Quake font, the text comes from QuakeHudText. Otherwise plain lines for
        /// messages, powerups and keys, health and armor, the four ammo counts and secrets are
        /// written into the TextMesh.
        /// </summary>
        private void UpdateHudText()
        {
            if ((_pouchText == null && _quakeText == null) || Player == null) return;
            if (_quakeText != null) { _quakeText.Set(QuakeHudText()); return; }
            float now = World != null ? World.Time : 0f;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (_message != null) sb.Append(Wrap(_message, 26)).Append('\n');
            string powers = "";
            // Remaining seconds round up, so 4.2 s left shows as 5 and the count reaches 0 only as
            // the powerup ends.
            if (Player.Has(QPowerup.Quad, now)) powers += "QUAD " + Mathf.CeilToInt(Player.QuadUntil - now) + "  ";
            if (Player.Has(QPowerup.Pent, now)) powers += "PENT " + Mathf.CeilToInt(Player.PentUntil - now) + "  ";
            if (Player.Has(QPowerup.Ring, now)) powers += "RING " + Mathf.CeilToInt(Player.RingUntil - now) + "  ";
            if (Player.Has(QPowerup.Suit, now)) powers += "SUIT " + Mathf.CeilToInt(Player.SuitUntil - now) + "  ";
            if (World != null && (World.Keys & 1) != 0) powers += "SILVER  ";
            if (World != null && (World.Keys & 2) != 0) powers += "GOLD  ";
            if (powers.Length > 0) sb.Append(powers.TrimEnd()).Append('\n');
            // Armor letter by type: 0.8 or more is R, 0.6 or more is Y, anything lower is G.
            string armor = Player.ArmorValue > 0
                ? Mathf.RoundToInt(Player.ArmorValue) + (Player.ArmorType >= 0.8f ? " R" : Player.ArmorType >= 0.6f ? " Y" : " G")
                : "0";
            sb.Append("HEALTH ").Append(Mathf.RoundToInt(Player.Health)).Append("   ARMOR ").Append(armor).Append('\n');
            // Counts are right-aligned in three columns, so 7 becomes "  7".
            sb.Append("SHELLS ").Append(Player.Ammo[0].ToString().PadLeft(3))
              .Append("   NAILS ").Append(Player.Ammo[1].ToString().PadLeft(3)).Append('\n');
            sb.Append("ROCKETS ").Append(Player.Ammo[2].ToString().PadLeft(3))
              .Append("  CELLS ").Append(Player.Ammo[3].ToString().PadLeft(3));
            if (World != null && World.SecretsTotal > 0)
                sb.Append('\n').Append("SECRETS ").Append(World.SecretsFound).Append('/').Append(World.SecretsTotal);
            _pouchText.text = sb.ToString();
        }

        private string QuakeHudText()
        {
            float now = World != null ? World.Time : 0f;
            // An identity mapping: every label passes through unchanged.
            Func<string, string> L = s => s;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Narrower wrap than the TextMesh version, 22 columns, for the Quake font.
            if (_message != null) sb.Append(Wrap(_message, 22)).Append('\n');
            string powers = "";
            if (Player.Has(QPowerup.Quad, now)) powers += L("QUAD ") + Mathf.CeilToInt(Player.QuadUntil - now) + " ";
            if (Player.Has(QPowerup.Pent, now)) powers += L("PENT ") + Mathf.CeilToInt(Player.PentUntil - now) + " ";
            if (Player.Has(QPowerup.Ring, now)) powers += L("RING ") + Mathf.CeilToInt(Player.RingUntil - now) + " ";
            if (Player.Has(QPowerup.Suit, now)) powers += L("SUIT ") + Mathf.CeilToInt(Player.SuitUntil - now) + " ";
            // The status bar sprite shows its own keys and stats; with it on
            // screen only the secrets counter is added here.
            if (_bar != null)
            {
                if (World != null && World.SecretsTotal > 0)
                    powers += "SECRETS " + World.SecretsFound + "/" + World.SecretsTotal;
                if (powers.Length > 0) sb.Append(powers.TrimEnd());
                return sb.ToString().TrimEnd('\n');
            }
            if (World != null && (World.Keys & 1) != 0) powers += L("SILVER ");
            if (World != null && (World.Keys & 2) != 0) powers += L("GOLD ");
            if (powers.Length > 0) sb.Append(powers.TrimEnd()).Append('\n');
            string armor = Player.ArmorValue > 0
                ? Mathf.RoundToInt(Player.ArmorValue) + (Player.ArmorType >= 0.8f ? "R" : Player.ArmorType >= 0.6f ? "Y" : "G")
                : "0";
            // PadRight(4) keeps the second label of each line in a fixed column, so health 100 and
            // health 5 align.
            sb.Append(L("HEALTH ")).Append(Mathf.RoundToInt(Player.Health).ToString().PadRight(4))
              .Append(L("ARMOR ")).Append(armor).Append('\n');
            sb.Append(L("SHELLS ")).Append(Player.Ammo[0].ToString().PadRight(4))
              .Append(L("NAILS ")).Append(Player.Ammo[1]).Append('\n');
            sb.Append(L("ROCKETS")).Append(' ').Append(Player.Ammo[2].ToString().PadRight(4))
              .Append(L("CELLS ")).Append(Player.Ammo[3]);
            if (World != null && World.SecretsTotal > 0)
                sb.Append('\n').Append(L("SECRETS ")).Append(World.SecretsFound).Append('/').Append(World.SecretsTotal);
            return sb.ToString();
        }

        /// <summary>Word-wraps one line, keeping words whole.</summary>
        private static string Wrap(string s, int width)
        {
            // Short text is returned as is. Otherwise words are added while line + 1 + word length
            // fits. For "PICKED UP THE ROCKET LAUNCHER" at width 22, "LAUNCHER" would reach 29, so
            // the result is "PICKED UP THE ROCKET" then "LAUNCHER". A word longer than the width
            // stays whole on its own line.
            if (s.Length <= width) return s;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int line = 0;
            foreach (string w in s.Split(' '))
            {
                if (line > 0 && line + 1 + w.Length > width) { sb.Append('\n'); line = 0; }
                else if (line > 0) { sb.Append(' '); line++; }
                sb.Append(w);
                line += w.Length;
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------
        // Hand handling: detect releasing things into the pouch and tapping
        // out fresh ammo. Both are found by polling.
        // ------------------------------------------------------------------
        private void HandleHand(int i, FVRViveHand hand)
        {
            // Runs once per hand per frame: it records the held firearm, banks anything just
            // released over the pouch, and serves a withdrawal on a fresh press with an empty
            // hand.
            if (hand == null) return;

            FVRInteractiveObject now = hand.CurrentInteractable;
            // The pose override, when present, is where the hand is drawn, so it is used for the
            // pouch test and spawn point.
            Vector3 pos = hand.PoseOverride != null ? hand.PoseOverride.position : hand.transform.position;

            // Any firearm held in either hand becomes the default target for later withdrawals.
            if (now is FVRFireArm) _lastFirearm = (FVRFireArm)now;

            FVRInteractiveObject prev = _prevHeld[i];
            // A release is an object held last frame that this hand no longer holds and nothing
            // else holds. An object passed straight to the other hand is not deposited.
            if (prev != null && prev != now && !prev.IsHeld)
            {
                // Released a mag / clip / speedloader / loose round while over the pouch.
                TryDeposit(prev as FVRPhysicalObject);
            }

            // GripDown and TriggerDown are press events, so holding the button does not repeat the
            // withdrawal every frame.
            if (now == null && (hand.Input.GripDown || hand.Input.TriggerDown) && InPouch(pos, 0.02f))
            {
                Withdraw(hand, pos);
            }

            // Read again rather than reusing now, so an object put into the hand by Withdraw
            // counts as already held next frame and is not deposited at once.
            _prevHeld[i] = hand.CurrentInteractable;
        }

        /// <summary>
        /// Banks an object released within 0.06 m of the pouch radius. Its rounds go to the Quake
        /// pool chosen by AmmoFor, and the object is destroyed. Items in a quickbelt slot are left
        /// alone.
        /// </summary>
        private void TryDeposit(FVRPhysicalObject obj)
        {
            if (obj == null || obj.QuickbeltSlot != null) return;
            if (!InPouch(obj.transform.position, 0.06f)) return;

            FVRFireArmMagazine mag = obj as FVRFireArmMagazine;
            if (mag != null)
            {
                if (mag.FireArm != null || mag.IsIntegrated) return; // still in a gun
                // Every round still in the magazine is banked, partly spent or not.
                Player.Add(AmmoFor(mag.RoundType), mag.m_numRounds);
                Destroy(mag.gameObject);
                return;
            }

            Speedloader sl = obj as Speedloader;
            if (sl != null && sl.Chambers != null)
            {
                // Only loaded chambers count, and the whole loader is credited to the first loaded
                // chamber's caliber. An empty speedloader is destroyed without adding ammo.
                int n = 0;
                FireArmRoundType type = default(FireArmRoundType);
                bool got = false;
                foreach (SpeedloaderChamber ch in sl.Chambers)
                {
                    if (ch == null || !ch.IsLoaded) continue;
                    n++;
                    if (!got) { type = ch.Type; got = true; }
                }
                if (got) Player.Add(AmmoFor(type), n);
                Destroy(sl.gameObject);
                return;
            }

            FVRFireArmClip clip = obj as FVRFireArmClip;
            if (clip != null)
            {
                // A clip still seated in a gun is left where it is.
                if (clip.FireArm != null) return;
                Player.Add(AmmoFor(clip.RoundType), clip.m_numRounds);
                Destroy(clip.gameObject);
                return;
            }

            FVRFireArmRound round = obj as FVRFireArmRound;
            // Spent cases are not banked and stay where they fell.
            if (round != null && !round.IsSpent)
            {
                // A round object can carry stacked proxy rounds; each one counts, so a stack of
                // five adds five.
                int n = 1 + (round.ProxyRounds != null ? round.ProxyRounds.Count : 0);
                Player.Add(AmmoFor(round.RoundType), n);
                Destroy(round.gameObject);
            }
        }

        /// <summary>
        /// Chooses what to hand out in this order: an open underbarrel launcher in the other hand,
        /// a gun in the other hand, the last firearm held, then the starting shotgun. Magazine-fed
        /// guns get a magazine filled from the pool, and the rest get a loader or a single round.
        /// </summary>
        private void Withdraw(FVRViveHand hand, Vector3 pos)
        {
            // A gun carrying an underbarrel launcher: take that instead of the gun.
            AttachableFirearm under = UnderbarrelFor(hand.OtherHand);
            if (under != null)
            {
                WithdrawLooseRound(hand, pos, under.RoundType, "underbarrel " + under.name);
                return;
            }

            FVRFireArm gun = HeldFirearm(hand.OtherHand) ?? _lastFirearm ?? _shotgun;
            if (gun == null) { Flash(); return; }

            QAmmo type = AmmoFor(gun.RoundType);
            bool loose = UsesLooseRounds(gun);

            FVRObject magObj = loose ? null : MagazineFor(gun);
            if (magObj != null)
            {
                // A full magazine if stock allows, else what is left. A 30-round magazine with 12
                // in stock gets 12, and a magazine that reports no capacity is treated as 15.
                int cap = Mathf.Min(magObj.MagazineCapacity > 0 ? magObj.MagazineCapacity : 15, Player.Ammo[(int)type]);
                if (cap <= 0) { Flash(); return; }
                // Taken before spawning and returned below if the spawn fails, so counts never go
                // negative.
                Player.Take(type, cap);

                FVRFireArmMagazine mag = SpawnMagazine(magObj, cap, pos, hand.transform.rotation, type);
                if (mag == null) { Player.Add(type, cap); Flash(); return; }

                // Placed straight into the pressing hand.
                hand.RetrieveObject(mag); // straight into the hand, like pulling one from a vest
                return;
            }

            // Loose-round gun (revolver, shotgun, lever rifle...).
            if (PreferLoaders && WithdrawLoader(hand, pos, gun)) return;
            WithdrawLooseRound(hand, pos, gun.RoundType, gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : gun.name);
        }

        // ------------------------------------------------------------------
        // Speedloaders and clips. Found once per gun: a speedloader from the
        // gun's compatible list, failing that a clip that fits it.
        // ------------------------------------------------------------------
        private readonly Dictionary<string, FVRObject> _loaderByGun = new Dictionary<string, FVRObject>();

        /// <summary>
        /// Optional magazine choices, keyed by gun item id ("I37Shorty",
        /// "SpectreM4" ...) with a magazine item id as the value ("MagazineSpectreM4").
        /// Empty by default.
        /// </summary>
        public readonly Dictionary<string, string> MagazineOverrides =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Looks up the loader once per gun item id, or per caliber when the gun has no wrapper. A
        /// null result is cached too, so a gun with no loader keeps getting loose rounds without
        /// searching again.
        /// </summary>
        private FVRObject LoaderFor(FVRFireArm gun)
        {
            FVRObject gunObj = gun.ObjectWrapper;
            string key = gunObj != null ? gunObj.ItemID : "type:" + gun.RoundType.ToString();
            FVRObject cached;
            if (_loaderByGun.TryGetValue(key, out cached)) return cached;

            FVRObject found = null;
            if (gunObj != null)
            {
                found = BestLoader(gunObj.CompatibleSpeedLoaders, gun, false);
                // Clips are only considered when the gun uses clips or names a clip type other
                // than "None".
                if (found == null && (gun.UsesClips || gun.ClipType.ToString() != "None"))
                    found = BestLoader(gunObj.CompatibleClips, gun, true);
            }
            _loaderByGun[key] = found;
            Log.LogInfo("Loader for " + key + ": " + (found != null ? found.ItemID : "none, loose rounds"));
            return found;
        }

        /// <summary>
        /// Two passes: the first accepts only the gun's exact round type, the second any entry that
        /// passed the clip-type check. Within a pass, stock content replaces mod content, and
        /// between equals the larger capacity wins. A stock 6-round and a stock 8-round loader give
        /// the 8.
        /// </summary>
        private static FVRObject BestLoader(List<FVRObject> list, FVRFireArm gun, bool clip)
        {
            if (list == null) return null;
            // Exact round type first, then anything that fits: stock content beats
            // mod content, and among equals the bigger capacity wins.
            for (int pass = 0; pass < 2; pass++)
            {
                FVRObject best = null;
                foreach (FVRObject m in list)
                {
                    if (m == null) continue;
                    if (clip && m.ClipType != gun.ClipType) continue;
                    if (pass == 0 && m.RoundType != gun.RoundType) continue;
                    if (best == null) { best = m; continue; }
                    if (best.IsModContent && !m.IsModContent) { best = m; continue; }
                    if (best.IsModContent == m.IsModContent && m.MagazineCapacity > best.MagazineCapacity) best = m;
                }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>
        /// Returns true whenever the press has been handled, including the flash for an empty pool.
        /// Returns false to let Withdraw fall back to single rounds.
        /// </summary>
        private bool WithdrawLoader(FVRViveHand hand, Vector3 pos, FVRFireArm gun)
        {
            FVRObject loader = LoaderFor(gun);
            if (loader == null) return false;

            GameObject prefab = loader.GetGameObject();
            if (prefab == null) return false;

            QAmmo type = AmmoFor(gun.RoundType);
            if (Player.Ammo[(int)type] <= 0) { Flash(); return true; }

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, hand.transform.rotation);
            FireArmRoundClass rc = RoundClass(gun.RoundType);
            FVRPhysicalObject loaded = null;
            int n = 0;

            Speedloader sl = go.GetComponent<Speedloader>();
            FVRFireArmClip clip = go.GetComponent<FVRFireArmClip>();
            if (sl != null && sl.Chambers != null && sl.Chambers.Count > 0)
            {
                // Emptied first so only pouch ammo ends up inside.
                foreach (SpeedloaderChamber ch in sl.Chambers)
                    if (ch != null && ch.IsLoaded) ch.Unload();  // some loaders spawn pre-loaded
                // Loads up to the chamber count or the stock, whichever is smaller; six chambers
                // with four rounds in stock loads four.
                int cap = Math.Min(sl.Chambers.Count, Player.Ammo[(int)type]);
                for (int c = 0; c < sl.Chambers.Count && n < cap; c++)
                {
                    if (sl.Chambers[c] == null) continue;
                    sl.Chambers[c].Load(rc, false);
                    n++;
                }
                loaded = sl;
            }
            else if (clip != null)
            {
                // A clip that reports no capacity is filled with up to 5 rounds.
                int cap = Math.Min(clip.m_capacity > 0 ? clip.m_capacity : 5, Player.Ammo[(int)type]);
                clip.ReloadClipWithTypeUpToAmount(rc, cap);
                // The clip's own count is charged, not the requested amount, so a clip that took
                // fewer rounds costs only those.
                n = clip.m_numRounds;
                loaded = clip;
            }

            // A loader that could not be filled is destroyed and its cache entry set to null under
            // the same key LoaderFor uses, so later withdrawals for this gun go straight to loose
            // rounds.
            if (loaded == null || n <= 0)
            {
                Destroy(go);
                _loaderByGun[gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : "type:" + gun.RoundType.ToString()] = null;
                return false;
            }

            // The pool is charged only after the loader is known to hold n rounds.
            Player.Take(type, n);
            hand.RetrieveObject(loaded);
            return true;
        }

        /// <summary>Nothing magazine fed or loader-able: hand over loose rounds.</summary>
        private readonly HashSet<string> _logged = new HashSet<string>();
        /// <summary>
        /// Hands out one cartridge per press. A caliber with no spawnable prefab is logged once,
        /// through _logged, and then only flashes.
        /// </summary>
        private void WithdrawLooseRound(FVRViveHand hand, Vector3 pos, FireArmRoundType roundType, string what)
        {
            QAmmo type = AmmoFor(roundType);
            if (Player.Ammo[(int)type] <= 0) { Flash(); return; }

            FVRObject roundObj = RoundPrefab(roundType);
            GameObject prefab = roundObj != null ? roundObj.GetGameObject() : null;
            if (prefab == null)
            {
                if (_logged.Add("round:" + roundType.ToString()))
                    Log.LogWarning("No spawnable cartridge for " + roundType + " (" + what + ").");
                Flash();
                return;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, hand.transform.rotation);
            FVRPhysicalObject obj = go.GetComponent<FVRPhysicalObject>();
            if (obj == null) { Destroy(go); Flash(); return; }

            Player.Take(type, 1);
            hand.RetrieveObject(obj);
        }

        /// <summary>
        /// The class of round to load for each caliber. For rocket-type calibers the
        /// classes listed in <c>SRoundDisplayDataDic</c> are probed and an exploding one
        /// is preferred; smoke, flash and EMP rounds rank lowest.
        /// </summary>
        private static readonly Dictionary<FireArmRoundType, FireArmRoundClass> _classFor =
            new Dictionary<FireArmRoundType, FireArmRoundClass>();

        /// <summary>Probe round prefabs and submunitions for an Explosion component.
        /// Result is cached per round type, so it only happens once per type.</summary>
        private FireArmRoundClass RoundClass(FireArmRoundType t)
        {
            FireArmRoundClass cached;
            if (_classFor.TryGetValue(t, out cached)) return cached;
            FireArmRoundClass best = AM.GetDefaultRoundClass(t);

            if (AmmoFor(t) == QAmmo.Rockets)
            {
                FVRFireArmRoundDisplayData dd;
                List<string> probed = new List<string>();
                bool found = false;
                if (AM.SRoundDisplayDataDic != null && AM.SRoundDisplayDataDic.TryGetValue(t, out dd) && dd != null && dd.Classes != null)
                {
                    // Rank by what the class says it is and take the best.
                    int bestRank = -1;
                    foreach (FVRFireArmRoundDisplayData.DisplayDataClass dc in dd.Classes)
                    {
                        if (dc == null || dc.ObjectID == null) continue;
                        float blast = BlastOf(dc.ObjectID);
                        string n = dc.Class.ToString();
                        probed.Add(n + (blast > 0f ? " (blast)" : ""));
                        if (blast <= 0f) continue;
                        int rank = n.IndexOf("HighExplosive", StringComparison.OrdinalIgnoreCase) >= 0 || n.EndsWith("HE") || n.Contains("_HE") ? 3
                                 : n.IndexOf("Frag", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 1;
                        if (n.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("EMP", StringComparison.OrdinalIgnoreCase) >= 0) rank = 0;
                        if (rank > bestRank) { bestRank = rank; best = dc.Class; found = true; }
                    }
                }
                Log.LogInfo(t + ": " + (found ? "explosive rounds " + best : "no exploding round found, using " + best) + " (" + string.Join(", ", probed.ToArray()) + ")");
                // Only logs the chosen round's projectiles and submunitions; nothing here changes
                // the choice, and a failure is logged and ignored.
                try
                {
                    FVRObject o = AM.GetRoundSelfPrefab(t, best);
                    GameObject go = o != null ? o.GetGameObject() : null;
                    FVRFireArmRound rnd = go != null ? go.GetComponent<FVRFireArmRound>() : null;
                    if (rnd == null)
                    {
                        Log.LogInfo("  " + best + ": no round prefab");
                    }
                    else
                    {
                        foreach (GameObject proj in new[] { rnd.BallisticProjectilePrefab, rnd.ProjectilePrefab })
                        {
                            if (proj == null) continue;
                            Log.LogInfo("  " + best + " projectile " + proj.name + ": " + Components(proj));
                            BallisticProjectile bp = proj.GetComponent<BallisticProjectile>();
                            if (bp != null && bp.Submunitions != null)
                                foreach (BallisticProjectile.Submunition s in bp.Submunitions)
                                    if (s != null && s.Prefabs != null)
                                        foreach (GameObject g in s.Prefabs)
                                            if (g != null) Log.LogInfo("    submunition " + s.Type + " " + g.name + ": " + Components(g));
                        }
                    }
                }
                catch (Exception ex) { Log.LogInfo("  " + best + ": " + ex.Message); }
            }

            // Stored for both rocket and non-rocket calibers, so each caliber is probed at most
            // once.
            _classFor[t] = best;
            return best;
        }

        /// <summary>Size of the largest blast found on a round prefab or its children.</summary>
        private static float BlastOf(FVRObject roundObj)
        {
            try
            {
                GameObject prefab = roundObj.GetGameObject();
                FVRFireArmRound rnd = prefab != null ? prefab.GetComponent<FVRFireArmRound>() : null;
                if (rnd == null) return 0f;
                float best = 0f;
                foreach (GameObject proj in new[] { rnd.BallisticProjectilePrefab, rnd.ProjectilePrefab })
                {
                    if (proj == null) continue;
                    best = Mathf.Max(best, BlastIn(proj));
                    BallisticProjectile bp = proj.GetComponent<BallisticProjectile>();
                    if (bp != null && bp.Submunitions != null)
                        foreach (BallisticProjectile.Submunition s in bp.Submunitions)
                            if (s != null && s.Prefabs != null)
                                foreach (GameObject g in s.Prefabs)
                                    if (g != null) best = Mathf.Max(best, BlastIn(g));
                }
                return best;
            }
            catch (Exception) { return 0f; }
        }

        /// <summary>Component types present in a prefab, for diagnosing probe failures.</summary>
        private static string Components(GameObject g)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            List<string> seen = new List<string>();
            foreach (Component c in g.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform || c is Renderer || c is MeshFilter) continue;
                string n = c.GetType().Name;
                if (seen.Contains(n)) continue;
                seen.Add(n);
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(n);
            }
            return sb.ToString();
        }

        /// <summary>Blast size of the explosion component(s) on a prefab, 0 if it has none.</summary>
        private static float BlastIn(GameObject g)
        {
            float best = 0f;
            foreach (Explosion e in g.GetComponentsInChildren<Explosion>(true))
                if (ExplosionPatch.IsBlast(e))
                    best = Mathf.Max(best, Mathf.Max(e.PointsDamageMax, e.ExplosionRadius));
            foreach (GrenadeExplosion e in g.GetComponentsInChildren<GrenadeExplosion>(true))
                if (ExplosionPatch.IsBlast(e))
                    best = Mathf.Max(best, Mathf.Max(e.MaxDam, e.ExplosionRadius));
            return best;
        }

        /// <summary>
        /// Tries the chosen class, then the default class, then the first listed class with a
        /// prefab id. Lookup exceptions are swallowed so the next fallback runs.
        /// </summary>
        private FVRObject RoundPrefab(FireArmRoundType t)
        {
            FVRObject o = null;
            try { o = AM.GetRoundSelfPrefab(t, RoundClass(t)); } catch (Exception) { }
            if (o != null) return o;

            try { o = AM.GetRoundSelfPrefab(t, AM.GetDefaultRoundClass(t)); } catch (Exception) { }
            if (o != null) return o;

            // Last resort: any cartridge of this caliber the game can spawn.
            FVRFireArmRoundDisplayData dd;
            if (AM.SRoundDisplayDataDic != null && AM.SRoundDisplayDataDic.TryGetValue(t, out dd) && dd != null && dd.Classes != null)
            {
                foreach (FVRFireArmRoundDisplayData.DisplayDataClass dc in dd.Classes)
                    if (dc != null && dc.ObjectID != null) return dc.ObjectID;
            }
            return null;
        }

        /// <summary>The underbarrel launcher in the other hand, if it carries one.</summary>
        private static AttachableFirearm UnderbarrelFor(FVRViveHand other)
        {
            if (other == null) return null;
            FVRInteractiveObject h = other.CurrentInteractable;

            // Held attachment interface.
            AttachableFirearmInterface iface = h as AttachableFirearmInterface;
            if (iface != null && iface.FA != null) return iface.FA;

            FVRFireArm gun = h as FVRFireArm;
            if (gun == null) return null;
            foreach (AttachableFirearm af in gun.GetComponentsInChildren<AttachableFirearm>())
            {
                AttachableBreakActions ba = af as AttachableBreakActions;
                if (ba != null && ba.Chamber != null && !ba.Chamber.IsFull &&
                    Traverse.Create(ba).Field("m_isBreachOpen").GetValue<bool>())
                    return af;
            }
            return null;
        }

        /// <summary>
        /// Spawns the magazine, empties it, and refills it with the pouch's preferred round class
        /// up to rounds. Whatever did not fit goes back to the pool: asking for 30 when the
        /// magazine holds 20 returns 10.
        /// </summary>
        private FVRFireArmMagazine SpawnMagazine(FVRObject magObj, int rounds, Vector3 pos, Quaternion rot, QAmmo type)
        {
            GameObject prefab = magObj.GetGameObject();
            if (prefab == null) return null;

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            FVRFireArmMagazine mag = go.GetComponent<FVRFireArmMagazine>();
            if (mag == null) { Destroy(go); return null; }

            while (mag.m_numRounds > 0) mag.RemoveRound();              // mags do spawn loaded
            mag.ReloadMagWithTypeUpToAmount(RoundClass(mag.RoundType), rounds);
            int got = rounds - mag.m_numRounds;
            if (got > 0) Player.Add(type, got);                         // ammo we could not fit back
            return mag;
        }

        private static bool UsesLooseRounds(FVRFireArm gun)
        {
            // An integrated magazine is filled round by round like a tube, so the gun counts as
            // loose-round fed, as does a magazine type named "mNone" or "None".
            if (gun.Magazine != null && gun.Magazine.IsIntegrated) return true;
            string mt = gun.MagazineType.ToString();
            return mt == "mNone" || mt == "None";
        }

        private static FVRFireArm HeldFirearm(FVRViveHand h)
        {
            if (h == null) return null;
            return h.CurrentInteractable as FVRFireArm;
        }

        /// <summary>
        /// Magazine the pouch should hand out for a gun: the weapon's own pick first,
        /// then anything else that fits, preferring H3VR proper and mid-size
        /// magazines over whatever a mod happens to list first.
        /// </summary>
        private readonly Dictionary<string, FVRObject> _magByGun = new Dictionary<string, FVRObject>();
        private readonly Dictionary<string, string[]> _preferredMags = new Dictionary<string, string[]>();
        private readonly Dictionary<string, int> _preferredCap = new Dictionary<string, int>();
        /// <summary>
        /// Resolves a magazine once per gun item id, or per magazine type when there is no wrapper,
        /// and caches the answer, null included. Steps run in order: config override, the weapon's
        /// own picks, closest to a preferred capacity, the item spawner's pairing, then the best
        /// Score on the compatibility list. Each step after the first must match the gun's
        /// MagazineType.
        /// </summary>
        private FVRObject MagazineFor(FVRFireArm gun)
        {
            string key = gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : "type:" + gun.MagazineType.ToString();
            FVRObject cached;
            if (_magByGun.TryGetValue(key, out cached)) return cached;

            FVRObject chosen = null;
            FVRObject mag;
            string how = null;

            // 1. Explicit override wins, if the ID resolves.
            string overrideId;
            // The override is used without checking its magazine type.
            if (MagazineOverrides.TryGetValue(key, out overrideId) && IM.OD.TryGetValue(overrideId, out mag) && mag != null)
            { chosen = mag; how = "config override"; }

            // 2. The weapon's own pick.
            string[] picks;
            if (chosen == null && _preferredMags.TryGetValue(key, out picks))
            {
                foreach (string id in picks)
                    if (IM.OD.TryGetValue(id.Trim(), out mag) && mag != null && mag.MagazineType == gun.MagazineType)
                    { chosen = mag; how = "weapon default"; break; }
            }

            // 3. For fixed weapons, the magazine closest to the original capacity.
            int want;
            // Example: wanting 30 among 20, 30 and 40 round magazines picks 30. Between a mod 30
            // and a stock 30, the stock one wins; otherwise the first one found keeps its place.
            if (chosen == null && _preferredCap.TryGetValue(key, out want))
            {
                // Search the gun's own list and every magazine of its type.
                List<FVRObject> pool = new List<FVRObject>();
                if (gun.ObjectWrapper != null && gun.ObjectWrapper.CompatibleMagazines != null)
                    pool.AddRange(gun.ObjectWrapper.CompatibleMagazines);
                List<FVRObject> any;
                if (IM.CompatMags != null && IM.CompatMags.TryGetValue(gun.MagazineType, out any) && any != null)
                    pool.AddRange(any);
                foreach (FVRObject m in pool)
                {
                    if (m == null || m.MagazineType != gun.MagazineType || m.MagazineCapacity <= 0) continue;
                    if (chosen == null) { chosen = m; continue; }
                    int d = Math.Abs(m.MagazineCapacity - want), dm = Math.Abs(chosen.MagazineCapacity - want);
                    if (d < dm || (d == dm && chosen.IsModContent && !m.IsModContent)) chosen = m;
                }
                if (chosen != null) how = "closest to " + want + " rounds";
            }

            // 4. The item spawner's own pairing.
            if (chosen == null && gun.ObjectWrapper != null)
            {
                ItemSpawnerID spawnerID = IM.GetSpawnerID(gun.ObjectWrapper.ItemID);
                if (spawnerID != null)
                {
                    List<FVRObject> pool = new List<FVRObject>();
                    if (spawnerID.Secondaries != null)
                        foreach (ItemSpawnerID sid in spawnerID.Secondaries)
                            if (sid != null && sid.MainObject != null) pool.Add(sid.MainObject);
                    if (spawnerID.Secondaries_ByStringID != null)
                        foreach (string s in spawnerID.Secondaries_ByStringID)
                            if (s != null && IM.OD.TryGetValue(s, out mag) && mag != null) pool.Add(mag);
                    // The first entry that fits and reports a capacity wins; later ones are
                    // ignored.
                    foreach (FVRObject m in pool)
                        if (chosen == null && m.MagazineType == gun.MagazineType && m.MagazineCapacity > 0)
                        { chosen = m; how = "item spawner pairing"; }
                }
            }

            // 5. The object's own compatibility list.
            if (chosen == null)
            {
                List<FVRObject> compat = null;
                // The gun's own list is used when it has entries; otherwise the global list for
                // its magazine type.
                if (gun.ObjectWrapper != null && gun.ObjectWrapper.CompatibleMagazines != null && gun.ObjectWrapper.CompatibleMagazines.Count > 0)
                    compat = gun.ObjectWrapper.CompatibleMagazines;
                else
                {
                    List<FVRObject> any;
                    if (IM.CompatMags != null && IM.CompatMags.TryGetValue(gun.MagazineType, out any)) compat = any;
                }
                if (compat != null)
                    foreach (FVRObject m in compat)
                        if (m != null && m.MagazineType == gun.MagazineType)
                            if (chosen == null || Score(m) > Score(chosen)) chosen = m;
                if (chosen != null) how = "compatibility list";
            }

            _magByGun[key] = chosen;
            Log.LogInfo("Magazine for " + key + " (" + gun.MagazineType + "): " + (chosen != null ? chosen.ItemID + " (" + chosen.MagazineCapacity + " rds) via " + how : "none"));
            return chosen;
        }

        /// <summary>
        /// Stock content adds 1000. Capacities from 10 to 30 add 500 minus 10 per round away from
        /// 20, others add 100 minus capacity. A stock 20 scores 1500, a stock 30 1400, a stock 40
        /// 1060 and a mod 30 400.
        /// </summary>
        private static int Score(FVRObject m)
        {
            int s = 0;
            if (!m.IsModContent) s += 1000;                          // stock H3VR first
            if (m.MagazineCapacity >= 10 && m.MagazineCapacity <= 30) // a full size mag
                s += 500 - 10 * Mathf.Abs(m.MagazineCapacity - 20);
            else s += 100 - m.MagazineCapacity;                       // else the smaller one
            return s;
        }

        public static QAmmo AmmoFor(FireArmRoundType t)
        {
            QAmmo q;
            // A recorded caliber from SlotAmmo wins. Otherwise the lower-cased caliber name is
            // matched: shotgun gauges give Shells, launcher and explosive words give Rockets,
            // energy and flame words give Cells, and everything else gives Nails.
            if (SlotAmmo.TryGetValue(t, out q)) return q;

            string name = t.ToString().ToLowerInvariant();
            if (name.Contains("gauge") || name.Contains("12g") || name.Contains("20g")
                || name.Contains("8g_") || name == "a410")
                return QAmmo.Shells;
            if (name.Contains("rocket") || name.Contains("grenade") || name.Contains("missile")
                || name.Contains("mortar") || name.Contains("panzer") || name.Contains("40mm")
                || name.Contains("cannon") || name.Contains("nade"))
                return QAmmo.Rockets;
            if (name.Contains("flame") || name.Contains("rail") || name.Contains("pulsed")
                || name.Contains("darkmatter") || name.Contains("cyber"))
                return QAmmo.Cells;
            return QAmmo.Nails;
        }

        // ===================================================================
        // Random mode: resolve a gun from the installed catalog instead of
        // from the fixed id list.
        // ===================================================================

        /// <summary>Catalog pick first; failing that, the fixed weapon or what the catalog swaps in for it.</summary>
        private FVRObject Resolve(WeaponDef wd, out bool random)
        {
            // random reports whether the result is not the slot's fixed weapon; SpawnGun then
            // skips the magazine preferences.
            random = false;
            FVRObject p = Catalog != null ? Catalog.Pick(wd.Slot, RandomMode) : null;
            if (p != null) { random = true; return p; }

            p = ResolveFixed(wd);
            // The catalog may replace the fixed weapon with a substitute for the slot.
            if (Catalog != null)
            {
                FVRObject s = Catalog.PosedOrSubstitute(p, wd.Slot);
                // A substitute from the catalog counts as random even though the fixed weapon was
                // resolved first.
                if (s != p) { random = true; return s; }
            }
            return p;
        }

        /// <summary>
        /// Fixed ids first, then a search of the whole item database, then the catalog default,
        /// which is null without a catalog.
        /// </summary>
        private FVRObject ResolveFixed(WeaponDef wd)
        {
            foreach (string id in wd.Ids)
            {
                FVRObject o;
                if (id.Trim().Length > 0 && IM.OD.TryGetValue(id.Trim(), out o) && o != null) return o;
            }
            if (wd.SearchName.Length > 0)
            {
                // This install's stand-in for the weapon: an item in the right category
                // whose id or name contains the search text. Prefer the wanted action,
                // stock content, and names without "short".
                bool axe = wd.Slot == QuakeSlot.Axe;
                FVRObject best = null;
                int bestScore = -1;
                foreach (KeyValuePair<string, FVRObject> kv in IM.OD)
                {
                    FVRObject o = kv.Value;
                    if (o == null || o.Category != (axe ? FVRObject.ObjectCategory.MeleeWeapon
                                                       : FVRObject.ObjectCategory.Firearm)) continue;
                    string nm = (o.ItemID + " " + o.DisplayName).ToLowerInvariant();
                    if (!nm.Contains(wd.SearchName.ToLowerInvariant())) continue;
                    // Score: 8 for the wanted firing action, 4 for stock content, 1 for a name
                    // without "short", 13 at most. Only a strictly higher score replaces the best,
                    // so ties keep whichever came first in IM.OD.
                    int s = (o.TagFirearmAction == wd.PreferAction ? 8 : 0)
                          + (o.IsModContent ? 0 : 4)
                          + (nm.Contains("short") ? 0 : 1);
                    if (s > bestScore) { best = o; bestScore = s; }
                }
                if (best != null) return best;
            }
            return Catalog != null ? Catalog.Default(wd.Slot) : null;
        }

        // ------------------------------------------------------------------
        // Starting weapons: the shotgun, put into a free right hand, and
        // optionally an axe beside the player.
        // ------------------------------------------------------------------
        private IEnumerator GiveStartingWeapons()
        {
            // One frame for the player to finish spawning.
            yield return null; // let the player finish spawning

            Transform head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            if (head == null) yield break;

            // Flattened so the weapons spawn level with the floor whatever the head's pitch.
            Vector3 fwd = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;

            FVRPhysicalObject gun = null;
            // 0.4 m ahead of and 0.3 m below the head; the callback hands the spawned item back to
            // this coroutine.
            yield return StartCoroutine(SpawnGun(Defs[QuakeSlot.Shotgun],
                head.position + fwd * 0.4f - Vector3.up * 0.30f,
                Quaternion.LookRotation(fwd),
                g => gun = g));

            // A shotgun that failed to spawn leaves _hadShotgun false, so the next level load will
            // not treat it as a death.
            _shotgun = gun as FVRFireArm;
            if (_shotgun != null)
            {
                _hadShotgun = true;
                _lastFirearm = _shotgun;
                _owned.Add(_shotgun);

                // Put it straight into the right hand if that hand is free.
                foreach (FVRViveHand h in GM.CurrentMovementManager.Hands)
                {
                    // Only a free right hand receives the shotgun; otherwise it stays where it
                    // spawned.
                    if (h == null || !h.IsThisTheRightHand) continue;
                    if (h.CurrentInteractable != null) continue;
                    h.RetrieveObject(_shotgun);
                    break;
                }
            }

            if (GiveAxe)
            {
                FVRPhysicalObject axe = null;
                // Cross(up, fwd) points to the player's right, so -0.30 puts the axe 0.3 m to the
                // left, 0.4 m ahead and 0.4 m below the head.
                yield return StartCoroutine(SpawnGun(Defs[QuakeSlot.Axe],
                    head.position + fwd * 0.40f + Vector3.Cross(Vector3.up, fwd) * -0.30f - Vector3.up * 0.40f,
                    Quaternion.LookRotation(fwd),
                    g => axe = g));
                if (axe != null) _owned.Add(axe);
            }

            Log.LogInfo("Quake start: " + (_shotgun != null ? _shotgun.ObjectWrapper.ItemID : "no shotgun")
                + ", " + Player.Ammo[(int)QAmmo.Shells].ToString() + " shells.");
        }

        /// <summary>
        /// Resolves, loads and instantiates the item for a slot, then empties its ammo. done
        /// receives the item, or null on any failure, so callers always get an answer.
        /// </summary>
        private IEnumerator SpawnGun(WeaponDef wd, Vector3 pos, Quaternion rot, Action<FVRPhysicalObject> done)
        {
            bool random;
            FVRObject obj = Resolve(wd, out random);
            if (obj == null)
            {
                Log.LogError(wd.Name + ": no H3VR item found (tried " + string.Join(", ", wd.Ids)
                    + (wd.SearchName.Length > 0 ? ", names containing '" + wd.SearchName + "'" : "")
                    + ", and the " + wd.Slot + " pool).");
                done(null);
                yield break;
            }
            // Fixed weapons prefer the magazines this game ships; random ones take whatever comes.
            if (!random && wd.MagazineIds.Length > 0) { _preferredMags[obj.ItemID] = wd.MagazineIds; _magByGun.Remove(obj.ItemID); }
            if (!random && wd.PreferredCapacity > 0) { _preferredCap[obj.ItemID] = wd.PreferredCapacity; _magByGun.Remove(obj.ItemID); }

            // The asynchronous load is waited for; if it yields nothing, a synchronous lookup is
            // tried.
            AnvilCallback<GameObject> load = obj.GetGameObjectAsync();
            yield return load;

            GameObject prefab = load.Result != null ? load.Result : obj.GetGameObject();
            if (prefab == null)
            {
                Log.LogError(obj.ItemID + " has no prefab.");
                done(null);
                yield break;
            }

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            FVRPhysicalObject item = go.GetComponent<FVRPhysicalObject>();
            if (item == null)
            {
                Log.LogError(obj.ItemID + " is not a holdable item.");
                Destroy(go);
                done(null);
                yield break;
            }

            // Let Awake()/Start() finish before rewiring ammo.
            yield return null;

            FVRFireArm gun = item as FVRFireArm;
            if (gun != null)
            {
                // Records which Quake pool this caliber draws from and which slot this gun
                // instance fills.
                SlotAmmo[gun.RoundType] = wd.Ammo;
                GunSlots[gun.GetInstanceID()] = wd.Slot;

                // Guns spawn with a fitted magazine (some loaded), which would give
                // ammo that is not in your pouch. Start them empty instead.
                if (gun.Magazine != null)
                {
                    if (gun.Magazine.IsIntegrated)
                    {
                        while (gun.Magazine.m_numRounds > 0) gun.Magazine.RemoveRound();
                    }
                    else
                    {
                        FVRFireArmMagazine spare = gun.Magazine;
                        // Ejected before being destroyed so the gun is no longer linked to it.
                        gun.EjectMag(false);
                        Destroy(spare.gameObject);
                    }
                }
                // Chambered rounds are removed as well, so the gun holds nothing the pouch did not
                // supply.
                List<FVRFireArmChamber> ch = gun.GetChambers();
                if (ch != null) foreach (FVRFireArmChamber c in ch)
                    if (c != null && c.IsFull) c.Unload();
            }

            Log.LogInfo(wd.Name + " is " + obj.ItemID + " (\"" + obj.DisplayName + "\")"
                + (gun != null ? ", using " + wd.Ammo.ToString() : "") + (random ? " (random)" : "") + ".");
            done(item);
        }

        // ===================================================================
        // Floating weapon pickups.
        // ===================================================================
        private sealed class WeaponPickup
        {
            public FVRPhysicalObject Gun;
            public QItem Item;
            public string Name;
            /// <summary>
            /// World position the gun hovers around.
            /// </summary>
            public Vector3 Hover;
            /// <summary>
            /// Base orientation the spin is applied on top of.
            /// </summary>
            public Quaternion Lie;
            public Vector3 LocalCenter; // renderer center in the gun's local space, to spin about
            /// <summary>
            /// Random offset, 0 to about 6.28, so pickups do not spin and bob in step.
            /// </summary>
            public float Phase;
            public Rigidbody Body;
            public bool WasKinematic;
            public bool HadGravity;
        }

        public void SpawnWeapon(QItem item, Vector3 floor, float yawDeg)
        {
            // The pickup's weapon bit chooses the WeaponDef through SlotOf; unlisted bits spawn
            // the shotgun.
            WeaponDef wd = Defs[SlotOf(item.Def.WeaponBit)];
            // Yaw 0 faces +x and yaw 90 faces +z.
            Vector3 forward = new Vector3(Mathf.Cos(yawDeg * Mathf.Deg2Rad), 0f, Mathf.Sin(yawDeg * Mathf.Deg2Rad));
            Quaternion rot = Quaternion.LookRotation(forward);
            Vector3 hover = floor + Vector3.up * HoverHeight;
            StartCoroutine(SpawnGun(wd, hover, rot, g =>
            {
                if (g == null) return;
                // The level ended or the item was taken while the prefab loaded, so the gun is
                // discarded.
                if (World == null || item.Dead)
                {
                    Destroy(g.gameObject);
                    return;
                }
                WeaponPickup w = new WeaponPickup
                {
                    Gun = g,
                    Item = item,
                    Name = wd.Name,
                    Hover = hover,
                    Lie = rot,
                    Phase = UnityEngine.Random.value * 6.28f,
                };
                w.LocalCenter = MeshCenter(g);

                // Made kinematic without gravity so Float can place it each frame; the original
                // flags are kept for UpdateWeapons to restore.
                w.Body = g.RootRigidbody != null ? g.RootRigidbody : g.GetComponent<Rigidbody>();
                if (w.Body != null)
                {
                    w.WasKinematic = w.Body.isKinematic;
                    w.HadGravity = w.Body.useGravity;
                    w.Body.isKinematic = true;
                    w.Body.useGravity = false;
                }
                _weapons.Add(w);
                // Placed right away so it does not show for a frame at its spawn pose.
                Float(w);
            }));
        }

        private void UpdateWeapons()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _weapons.Count - 1; i >= 0; i--)
            {
                WeaponPickup w = _weapons[i];
                if (w.Gun == null) { _weapons.RemoveAt(i); continue; }
                // Neither held nor in a quickbelt slot, so it keeps floating.
                if (!w.Gun.IsHeld && w.Gun.QuickbeltSlot == null)
                {
                    Float(w);
                    continue;
                }
                // Picked up: hand it back to the simulation and treat it as real now.
                if (w.Body != null) { w.Body.isKinematic = w.WasKinematic; w.Body.useGravity = w.HadGravity; }
                // The world is told the item was taken; the gun joins both the owned list and this
                // level's guns, so LoseLevelGuns can remove it later.
                if (World != null) World.PickUp(w.Item);
                if (w.Gun is FVRFireArm) _lastFirearm = (FVRFireArm)w.Gun;
                _owned.Add(w.Gun);
                _levelGuns.Add(w.Gun);
                _weapons.RemoveAt(i);
            }
        }

        /// <summary>
        /// Where a weapon's visible geometry is, relative to its transform origin.
        /// <para>Grips and muzzles can sit some way from the modelled parts, and
        /// spinning about the origin would swing the model around. Spinning about the
        /// renderer bounds instead keeps it in place.</para>
        /// </summary>
        private static Vector3 MeshCenter(FVRPhysicalObject g)
        {
            Transform t = g.transform;
            bool any = false;
            Bounds b = new Bounds();
            // Only enabled mesh renderers count.
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                Bounds bb = r.bounds;
                // Skip empty renderers and those more than two metres from the origin.
                if (bb.size.sqrMagnitude <= 0f || (bb.center - t.position).sqrMagnitude > 4f) continue;
                if (any) b.Encapsulate(bb); else { b = bb; any = true; }
            }
            if (!any) return Vector3.zero;
            Vector3 lp = t.InverseTransformPoint(b.center);
            return lp.sqrMagnitude > 1f ? Vector3.zero : lp;
        }

        private void Float(WeaponPickup w)
        {
            // The spin angle grows by SpinDegreesPerSecond each second, with Phase scaled by 57.3
            // to offset the start angle.
            Quaternion spin = Quaternion.AngleAxis(Time.time * SpinDegreesPerSecond + w.Phase * 57.3f, Vector3.up) * w.Lie;
            // Bobs BobMeters up and down. The rotated, scale-corrected mesh centre is subtracted
            // so the model turns about its visible middle instead of its origin.
            Vector3 pos = w.Hover + Vector3.up * (Mathf.Sin(Time.time * 2f + w.Phase) * BobMeters)
                         - spin * Vector3.Scale(w.LocalCenter, w.Gun.transform.lossyScale);
            w.Gun.transform.SetPositionAndRotation(pos, spin);
            // A body left non-kinematic is stilled, so physics does not carry it away from the
            // hover point.
            if (w.Body != null && !w.Body.isKinematic)
            {
                w.Body.velocity = Vector3.zero;
                w.Body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Only pickups not held are destroyed; the list is cleared either way, so a held one is no
        /// longer tracked.
        /// </summary>
        private void DestroyUnclaimedWeapons()
        {
            foreach (WeaponPickup w in _weapons)
                if (w.Gun != null && !w.Gun.IsHeld) Destroy(w.Gun.gameObject);
            _weapons.Clear();
        }
    }
}
