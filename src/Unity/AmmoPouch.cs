/*
 * Runs the ammo pouch that floats at the player's waist, hands out guns and keeps the shared ammo
 * counts in QuakePlayer in step with the physical items in the scene. Update drives everything
 * once per frame while a level is active: it places the pouch, watches each hand so released items
 * dropped in the pouch are credited and empty-handed grabs there spawn ammo, floats pickups, and
 * refreshes the text and status bar. Level load and unload, new game and respawn calls decide when
 * starting weapons are spawned and which owned items are destroyed. With NoReload on, a shot-fired
 * hook charges every shot to the counts and empties the gun once a count runs out.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using FistVR;
using QuakeLoader.Quake;
using UnityEngine;

namespace QuakeLoader.Unity
{
    /// <summary>
    /// The player's ammo pouch: magazines, loaders and rounds dropped into it
    /// go back into the shared ammo counts, and an empty hand reaching into it
    /// draws ammo for the gun in the other hand. Also hands out the starting
    /// weapons, floats the level's weapon pickups and draws the status bar.
    /// </summary>
    public sealed class AmmoPouch : MonoBehaviour
    {
        /// <summary>
        /// Receives the loader's log output; loader and magazine choices and spawn failures are
        /// written here, so it must be set before any withdrawal or spawn runs.
        /// </summary>
        public ManualLogSource Log;
        public QuakePlayer Player;
        public QuakeWorld World;
        public WeaponCatalog Catalog;
        public RandomWeapons RandomMode;
        /// <summary>
        /// Offset from the head in a yaw-only frame: 0.4 m down and 0.18 m forward, so the pouch
        /// follows turning but ignores head pitch and roll.
        /// </summary>
        public Vector3 PouchOffset = new Vector3(0f, -0.4f, 0.18f);
        /// <summary>
        /// Sphere radius around the pouch centre; hands get 0.02 m extra and dropped items 0.06 m
        /// extra, giving 0.16 m and 0.20 m reach.
        /// </summary>
        public float PouchRadius = 0.14f;
        /// <summary>
        /// When true, guns without a magazine get a speedloader or clip before the code falls back
        /// to single loose rounds.
        /// </summary>
        public bool PreferLoaders = true;
        public bool GiveAxe = true;

        /// <summary>
        /// The starting shotgun; Unity's null check turns true once it is destroyed, which
        /// OnLevelLoaded reads as a lost game.
        /// </summary>
        private FVRFireArm _shotgun;
        private bool _gameStarted;
        /// <summary>
        /// Set only after the shotgun actually spawned, so a failed spawn never forces a restart on
        /// every later level load.
        /// </summary>
        private bool _hadShotgun;
        /// <summary>
        /// Most recent gun seen in a hand or picked up; Withdraw falls back to it and the status
        /// bar uses it to pick the active weapon.
        /// </summary>
        private FVRFireArm _lastFirearm;
        /// <summary>
        /// What each of the two hands held last frame; a change to a released object is how a drop
        /// into the pouch is detected.
        /// </summary>
        private readonly FVRInteractiveObject[] _prevHeld = new FVRInteractiveObject[2];
        private bool _levelActive;
        private Transform _levelRoot;
        /// <summary>
        /// Time until which the counter text shows white, signalling a refused withdrawal or an
        /// emptied gun.
        /// </summary>
        private float _flashUntil;
        /// <summary>
        /// Forces the HUD text to rebuild on the next Update; set by player changes, messages and
        /// level events.
        /// </summary>
        private bool _dirty = true;

        /// <summary>
        /// Fixed weapon table per slot. Ids are tried first, then SearchName over all items, scored
        /// by PreferAction; Ammo sets which shared count a gun's round type draws on, and
        /// MagazineIds with PreferredCapacity steer MagazineFor. An empty SearchName skips the name
        /// search.
        /// </summary>
        public readonly Dictionary<QuakeSlot, WeaponDef> Defs = new Dictionary<QuakeSlot, WeaponDef>
        {
            { QuakeSlot.Axe, new WeaponDef { Slot = QuakeSlot.Axe, Name = "Axe", SearchName = "axe" } },
            { QuakeSlot.Shotgun, new WeaponDef { Slot = QuakeSlot.Shotgun, Name = "Shotgun", Ids = new string[] { "I37Shorty" }, SearchName = "I37", PreferAction = FVRObject.OTagFirearmAction.PumpAction, Ammo = QAmmo.Shells } },
            { QuakeSlot.SuperShotgun, new WeaponDef { Slot = QuakeSlot.SuperShotgun, Name = "Double-barrelled Shotgun", Ids = new string[] { "BreakActionShorty" }, SearchName = "", PreferAction = FVRObject.OTagFirearmAction.BreakAction, Ammo = QAmmo.Shells } },
            { QuakeSlot.Nailgun, new WeaponDef { Slot = QuakeSlot.Nailgun, Name = "Nailgun", Ids = new string[] { "MauserAssaultCarbine" }, SearchName = "Mauser Assault", PreferAction = FVRObject.OTagFirearmAction.Automatic, Ammo = QAmmo.Nails, MagazineIds = new string[] { "MagazineMauser20Rnd" }, PreferredCapacity = 20 } },
            { QuakeSlot.SuperNailgun, new WeaponDef { Slot = QuakeSlot.SuperNailgun, Name = "Super Nailgun", Ids = new string[] { "StG44" }, SearchName = "StG", PreferAction = FVRObject.OTagFirearmAction.Automatic, Ammo = QAmmo.Nails, MagazineIds = new string[] { "StG44_Magazine", "MagStG44" }, PreferredCapacity = 30 } },
            { QuakeSlot.GrenadeLauncher, new WeaponDef { Slot = QuakeSlot.GrenadeLauncher, Name = "Grenade Launcher", Ids = new string[] { "M79" }, SearchName = "M79", Ammo = QAmmo.Rockets } },
            { QuakeSlot.RocketLauncher, new WeaponDef { Slot = QuakeSlot.RocketLauncher, Name = "Rocket Launcher", Ids = new string[] { "RPG7" }, SearchName = "RPG7", Ammo = QAmmo.Rockets } },
            { QuakeSlot.Thunderbolt, new WeaponDef { Slot = QuakeSlot.Thunderbolt, Name = "Thunderbolt", SearchName = "minigun", PreferAction = FVRObject.OTagFirearmAction.Automatic, Ammo = QAmmo.Cells } },
        };

        /// <summary>
        /// Pickup hover height above the floor point, spin rate and bob amplitude used by Float.
        /// </summary>
        public float HoverHeight = 0.55f;
        public float SpinDegreesPerSecond = 100f;
        public float BobMeters = 0.04f;
        /// <summary>
        /// Pickups still floating and unclaimed; entries leave when picked up, destroyed or when
        /// the level unloads.
        /// </summary>
        private readonly List<WeaponPickup> _weapons = new List<WeaponPickup>();
        /// <summary>
        /// Guns claimed in the current level; LoseLevelGuns destroys exactly these, and a new level
        /// clears the list without destroying them.
        /// </summary>
        private readonly List<FVRPhysicalObject> _levelGuns = new List<FVRPhysicalObject>();
        /// <summary>
        /// Everything handed to the player in this game; NewGame destroys all of it.
        /// </summary>
        private readonly List<FVRPhysicalObject> _owned = new List<FVRPhysicalObject>();

        public float BarWidth = 0.28f;
        private GameObject _bar;
        /// <summary>
        /// Earliest time the status bar may redraw; setting it to 0 forces a redraw on the next
        /// frame.
        /// </summary>
        private float _barNext;
        private readonly StatusBarState _barState = new StatusBarState();
        /// <summary>
        /// Per weapon bit, when it was gained; -99 makes the age large at start so no weapon shows
        /// as new.
        /// </summary>
        private readonly float[] _gotWeaponAt = new float[] { -99f, -99f, -99f, -99f, -99f, -99f, -99f };
        /// <summary>
        /// Weapon bits seen last frame; -1 means none seen yet, so the first frame never marks
        /// anything as newly gained.
        /// </summary>
        private int _knownWeapons = -1;
        /// <summary>
        /// Health seen last frame, -1 until the first read, so the first frame cannot count as
        /// being hurt.
        /// </summary>
        private float _lastHealth = -1f;
        private float _faceHurtUntil;
        /// <summary>
        /// Whole second of game time the text was last built for, so powerup countdowns refresh
        /// once a second without rebuilding every frame.
        /// </summary>
        private int _shownSecond = -1;
        private bool _shownFlash;
        /// <summary>
        /// QuakeGfx.Version the pouch was built against; a change makes Update rebuild the pouch
        /// with the new materials.
        /// </summary>
        private int _gfxVersion = -1;
        private QuakeText _quakeText;
        private GameObject _pouch;
        private Material _boxMat;
        private TextMesh _pouchText;
        private string _message;
        private float _messageUntil;

        /// <summary>
        /// Chosen loader per gun key, null included, so a gun that has no loader is not searched
        /// again.
        /// </summary>
        private readonly Dictionary<string, FVRObject> _loaderByGun = new Dictionary<string, FVRObject>();
        /// <summary>
        /// Keys already warned about, so a missing cartridge is logged once per round type rather
        /// than on every grab.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>();

        /// <summary>
        /// When true, shots are charged to the shared counts and handed-out ammo is free; when
        /// false, ammo is taken from the counts when it leaves the pouch.
        /// </summary>
        public bool NoReload;
        /// <summary>
        /// Count taken per shot, and the least a count must hold for a gun to be treated as loaded.
        /// </summary>
        private const int ShotCost = 1;

        /// <summary>Instance ids of items handed out for free while reloading is off.</summary>
        private readonly HashSet<int> _free = new HashSet<int>();
        /// <summary>
        /// Scene settings whose ShotFiredEvent currently has OnShotFired attached, kept so the
        /// handler can be removed again.
        /// </summary>
        private FVRSceneSettings _shotsHooked;
        /// <summary>
        /// Gun that ran dry during a shot; it is emptied on the next Update rather than inside the
        /// event callback.
        /// </summary>
        private FVRFireArm _drain;
        /// <summary>
        /// True only while this code set the infinite-ammo flag, so it never clears a buff the game
        /// granted.
        /// </summary>
        private bool _infSet;

        /// <summary>
        /// Magazine item id per gun key, matched case-insensitively; the key is the gun's ItemID,
        /// or "type:" plus the magazine type for guns without a wrapper.
        /// </summary>
        public readonly Dictionary<string, string> MagazineOverrides = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cache of MagazineFor results, null included; SpawnGun removes an entry when it registers
        /// new preferences so the choice is remade.
        /// </summary>
        private readonly Dictionary<string, FVRObject> _magByGun = new Dictionary<string, FVRObject>();
        /// <summary>
        /// Per gun ItemID, the weapon table's MagazineIds and PreferredCapacity, filled only for
        /// guns resolved from fixed ids or names.
        /// </summary>
        private readonly Dictionary<string, string[]> _preferredMags = new Dictionary<string, string[]>();
        private readonly Dictionary<string, int> _preferredCap = new Dictionary<string, int>();
        /// <summary>
        /// Items whose pickup gun is still loading, so a second SpawnWeapon for the same item is
        /// ignored until the first finishes.
        /// </summary>
        private readonly HashSet<QItem> _spawningFor = new HashSet<QItem>();

        private static readonly Color TextColor = new Color(0.95f, 0.75f, 0.35f);
        /// <summary>
        /// Static cache of RoundClass results shared by all instances, so the explosive search and
        /// its logging run once per round type.
        /// </summary>
        private static readonly Dictionary<FireArmRoundType, FireArmRoundClass> _classFor = new Dictionary<FireArmRoundType, FireArmRoundClass>();
        /// <summary>
        /// Private infinite-ammo fields on FVRPlayerBody read by reflection; either may be null,
        /// and SetInfiniteFlag then does nothing or skips the timer.
        /// </summary>
        private static readonly FieldInfo InfField = typeof(FVRPlayerBody).GetField("m_isInfiniteAmmo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly FieldInfo InfTimeField = typeof(FVRPlayerBody).GetField("m_buffTime_InfiniteAmmo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Round type to shared ammo kind, filled by SpawnGun; since it is static and keyed by
        /// round type, any gun firing that round draws on the same count.
        /// </summary>
        public static readonly Dictionary<FireArmRoundType, QAmmo> SlotAmmo = new Dictionary<FireArmRoundType, QAmmo>();
        /// <summary>
        /// Slot of each spawned gun by Unity instance id, used to pick the active weapon on the
        /// status bar.
        /// </summary>
        public static readonly Dictionary<int, QuakeSlot> GunSlots = new Dictionary<int, QuakeSlot>();

        /// <summary>
        /// Maps a single weapon bit to its slot; any value not listed, including 1 and 0, falls to
        /// Shotgun. SpawnWeapon uses this to pick the Defs entry.
        /// </summary>
        public static QuakeSlot SlotOf(int weaponBit)
        {
            switch (weaponBit)
            {
                case 2:
                    return QuakeSlot.SuperShotgun;
                case 4:
                    return QuakeSlot.Nailgun;
                case 8:
                    return QuakeSlot.SuperNailgun;
                case 16:
                    return QuakeSlot.GrenadeLauncher;
                case 32:
                    return QuakeSlot.RocketLauncher;
                case 64:
                    return QuakeSlot.Thunderbolt;
                case 4096:
                    return QuakeSlot.Axe;
                default:
                    return QuakeSlot.Shotgun;
            }
        }

        /// <summary>
        /// Called on each level load. newLevel false, such as a reload of the same level, keeps the
        /// level-gun list and does not call Player.NewLevel.
        /// </summary>
        public void OnLevelLoaded(Transform root, QuakeWorld world, bool newLevel)
        {
            _levelActive = true;
            _levelRoot = root;
            World = world;
            if (newLevel)
            {
                // Guns claimed in the previous level stay owned and are no longer lost by
                // LoseLevelGuns.
                _levelGuns.Clear();
            }
            ArmorPatch.Active = true;
            HookShots(true);
            // A fresh game starts on the first load, or when the starting shotgun was given and
            // has since been destroyed; otherwise the player carries on.
            if (!_gameStarted || (_hadShotgun && _shotgun == null))
            {
                _gameStarted = true;
                _hadShotgun = false;
                if (Catalog != null)
                {
                    Catalog.NewGame();
                }
                Player.Reset();
                // Spawning is a coroutine because weapon prefabs load asynchronously; the shotgun
                // appears a frame or more after the load.
                StartCoroutine(GiveStartingWeapons());
            }
            else if (newLevel)
            {
                Player.NewLevel();
            }
            _dirty = true;
        }

        /// <summary>
        /// Turns off patches and the shot hook, hides the pouch rather than destroying it, and
        /// destroys pickups nobody is holding.
        /// </summary>
        public void OnLevelUnloaded()
        {
            _levelActive = false;
            ArmorPatch.Active = false;
            HookShots(false);
            World = null;
            if (_pouch != null)
            {
                _pouch.SetActive(false);
            }
            DestroyUnclaimedWeapons();
        }

        /// <summary>
        /// Destroys the guns claimed in this level, first letting go of them from a hand or
        /// quickbelt slot, and destroys a detachable magazine still in a gun along with it.
        /// </summary>
        public void LoseLevelGuns()
        {
            foreach (FVRPhysicalObject gun in _levelGuns)
            {
                if (gun == null)
                {
                    continue;
                }
                if (gun.IsHeld && gun.m_hand != null)
                {
                    gun.m_hand.EndInteractionIfHeld(gun);
                }
                if (gun.QuickbeltSlot != null)
                {
                    gun.SetQuickBeltSlot(null);
                }
                FVRFireArm firearm = gun as FVRFireArm;
                if (firearm != null && firearm.Magazine != null && !firearm.Magazine.IsIntegrated)
                {
                    Destroy(firearm.Magazine.gameObject);
                }
                // Removed from the owned list too, so NewGame does not try to destroy them again.
                _owned.Remove(gun);
                Destroy(gun.gameObject);
            }
            _levelGuns.Clear();
        }

        /// <summary>
        /// Destroys every owned item and clears the game flags, so the next OnLevelLoaded starts a
        /// fresh game with new starting weapons.
        /// </summary>
        public void NewGame()
        {
            foreach (FVRPhysicalObject item in _owned)
            {
                if (item == null)
                {
                    continue;
                }
                if (item.IsHeld && item.m_hand != null)
                {
                    item.m_hand.EndInteractionIfHeld(item);
                }
                if (item.QuickbeltSlot != null)
                {
                    item.SetQuickBeltSlot(null);
                }
                Destroy(item.gameObject);
            }
            _owned.Clear();
            _levelGuns.Clear();
            _shotgun = null;
            _lastFirearm = null;
            // With both flags false, OnLevelLoaded's restart test is true on the next load.
            _gameStarted = false;
            _hadShotgun = false;
        }

        /// <summary>
        /// Restarts at once without waiting for a level load; _gameStarted is set again so the next
        /// OnLevelLoaded does not give weapons a second time.
        /// </summary>
        public void DeathmatchRespawn()
        {
            NewGame();
            _gameStarted = true;
            Player.Reset();
            StartCoroutine(GiveStartingWeapons());
            _dirty = true;
        }

        private void Awake()
        {
            // Clears the static player reference left by an earlier instance, so ArmorPatch has
            // none until Bind supplies one.
            ArmorPatch.Player = null;
        }

        /// <summary>
        /// Must be called before the first Update, which reads Player without a null check; any
        /// player change marks the HUD text for a rebuild.
        /// </summary>
        public void Bind(QuakePlayer p)
        {
            Player = p;
            ArmorPatch.Player = p;
            p.Changed += () => _dirty = true;
        }

        /// <summary>
        /// Per-frame driver. It stops when no level is active, treats a destroyed level root as an
        /// unload, and waits while the player body, head or hands are missing.
        /// </summary>
        private void Update()
        {
            if (!_levelActive)
            {
                return;
            }
            if (_levelRoot == null)
            {
                OnLevelUnloaded();
                return;
            }
            FVRPlayerBody body = GM.CurrentPlayerBody;
            FVRMovementManager movement = GM.CurrentMovementManager;
            if (body == null || body.Head == null || movement == null || movement.Hands == null)
            {
                return;
            }
            // Powerup timers are measured in World.Time, not Unity time, so they count 0 when no
            // world is set.
            float now = World != null ? World.Time : 0f;
            ArmorPatch.Now = now;
            QuadPatch.Quad = Player.Has(QPowerup.Quad, now);
            NoReloadPatch.Active = NoReload;
            // Emptying a gun flagged during a shot happens before the infinite flag is set, so the
            // flag sees the drained count.
            if (_drain != null)
            {
                DrainGun(_drain);
                _drain = null;
            }
            // The infinite-ammo buff is only on while NoReload is set and a held gun's count still
            // covers a shot.
            SetInfiniteFlag(body, NoReload && HeldGunHasAmmo());
            InvisibilityPatch.Invisible = Player.Has(QPowerup.Ring, now);
            EnsurePouch();
            PlacePouch(body.Head);
            // At most two hands are handled, to match the two slots in _prevHeld.
            for (int i = 0; i < movement.Hands.Length && i < 2; i++)
            {
                HandleHand(i, movement.Hands[i]);
            }
            UpdateWeapons();
            int second = Mathf.FloorToInt(now);
            bool flashing = Time.time < _flashUntil;
            // The text is rebuilt only on a change: dirty state, a new whole second, an expired
            // message, a flash edge or new graphics.
            if (_dirty || second != _shownSecond || (_message != null && Time.time >= _messageUntil)
                || flashing != _shownFlash || _gfxVersion != QuakeGfx.Version)
            {
                _shownFlash = flashing;
                // New graphics mean new materials and meshes, so the pouch is destroyed and built
                // again before the text is set.
                if (_gfxVersion != QuakeGfx.Version)
                {
                    _gfxVersion = QuakeGfx.Version;
                    if (_pouch != null)
                    {
                        Destroy(_pouch);
                        _pouch = null;
                        EnsurePouch();
                    }
                }
                if (_message != null && Time.time >= _messageUntil)
                {
                    _message = null;
                }
                _shownSecond = second;
                _dirty = false;
                UpdateHudText();
            }
            if (_pouchText != null)
            {
                // The TextMesh colour follows the flash every frame; the QuakeText path has no
                // colour change here.
                _pouchText.color = Time.time < _flashUntil ? Color.white : TextColor;
            }
            UpdateBar(now);
        }

        /// <summary>
        /// Fills the shared StatusBarState and draws it at most every 0.1 s, but a hit or a new
        /// weapon forces a draw on the same frame.
        /// </summary>
        private void UpdateBar(float now)
        {
            if (_bar == null || Player == null)
            {
                return;
            }
            // A health drop of more than half a point shows the hurt face for 0.2 s; smaller
            // changes are ignored.
            if (_lastHealth >= 0f && Player.Health < _lastHealth - 0.5f)
            {
                _faceHurtUntil = Time.time + 0.2f;
                _barNext = 0f;
            }
            _lastHealth = Player.Health;
            if (_knownWeapons >= 0 && Player.Weapons != _knownWeapons)
            {
                // Bits newly set since last frame get a timestamp; for example 0b0001 to 0b0101
                // marks only bit 2. Only bits 0 to 6 are tracked.
                for (int i = 0; i < 7; i++)
                {
                    if ((Player.Weapons & ~_knownWeapons & (1 << i)) != 0)
                    {
                        _gotWeaponAt[i] = Time.time;
                        _barNext = 0f;
                    }
                }
            }
            _knownWeapons = Player.Weapons;
            if (Time.time < _barNext)
            {
                return;
            }
            _barNext = Time.time + 0.1f;
            StatusBarState state = _barState;
            state.Health = Mathf.Max(0, Mathf.RoundToInt(Player.Health));
            state.Armor = Mathf.RoundToInt(Player.ArmorValue);
            // Armor type is sent as 0 when armor is used up, so the bar shows no armor colour.
            state.ArmorType = Player.ArmorValue > 0f ? Player.ArmorType : 0f;
            state.Weapons = Player.Weapons;
            for (int i = 0; i < 4; i++)
            {
                state.Ammo[i] = Player.Ammo[i];
            }
            for (int i = 0; i < 7; i++)
            {
                state.WeaponAge[i] = Time.time - _gotWeaponAt[i];
            }
            QuakeSlot slot = QuakeSlot.Shotgun;
            QuakeSlot known;
            if (_lastFirearm != null && GunSlots.TryGetValue(_lastFirearm.GetInstanceID(), out known))
            {
                slot = known;
            }
            // The slot number minus one gives the weapon bit, so a slot with value 3 lights bit 4;
            // slot value 0 means no weapon.
            state.ActiveWeapon = (int)slot == 0 ? 0 : 1 << ((int)slot - 1);
            WeaponDef def;
            // A known slot shows its ammo kind and count; otherwise the ammo icon is -1 and the
            // count 0.
            if ((int)slot != 0 && Defs.TryGetValue(slot, out def))
            {
                state.AmmoIcon = (int)def.Ammo;
                state.CurrentAmmo = Player.Ammo[(int)def.Ammo];
            }
            else
            {
                state.AmmoIcon = -1;
                state.CurrentAmmo = 0;
            }
            int keys = World != null ? World.Keys : 0;
            // World.Keys bit 1 is the silver key and bit 2 the gold key, the same bits the text
            // HUD tests.
            state.SilverKey = (keys & 1) != 0;
            state.GoldKey = (keys & 2) != 0;
            state.Quad = Player.Has(QPowerup.Quad, now);
            state.Pent = Player.Has(QPowerup.Pent, now);
            state.Ring = Player.Has(QPowerup.Ring, now);
            state.Suit = Player.Has(QPowerup.Suit, now);
            state.Runes = Player.Runes;
            state.Hurt = Time.time < _faceHurtUntil;
            QuakeGfx.DrawBar(state);
        }

        /// <summary>
        /// Reactivates an existing pouch, or builds it: an optional status bar quad, a box, and a
        /// counter that is either QuakeText or a plain TextMesh.
        /// </summary>
        private void EnsurePouch()
        {
            if (_pouch != null)
            {
                if (!_pouch.activeSelf)
                {
                    _pouch.SetActive(true);
                }
                return;
            }
            _pouch = new GameObject("QuakeAmmoPouch");
            // The pouch lives outside the level's scene, so it survives scene loads and is only
            // hidden on unload.
            DontDestroyOnLoad(_pouch);
            _gfxVersion = QuakeGfx.Version;
            bool hasBar = QuakeGfx.BarMat != null;
            // With a bar the box is sized to BarWidth plus 2 cm so the bar fits on its top.
            Vector3 boxSize = hasBar ? new Vector3(BarWidth + 0.02f, 0.06f, 0.14f) : new Vector3(0.25f, 0.06f, 0.12f);
            _bar = null;
            if (hasBar)
            {
                // Keeps the bar's 320:48 aspect; 0.28 m wide gives 0.042 m deep.
                float barHeight = BarWidth * StatusBar.Height / StatusBar.Width;
                GameObject bar = new GameObject("StatusBar");
                bar.transform.SetParent(_pouch.transform, false);
                // Sits just above the top face and against the back edge with 6 mm margin, so the
                // text area keeps the front part.
                bar.transform.localPosition = new Vector3(0f, boxSize.y / 2f + 0.0006f, -boxSize.z / 2f + 0.006f + barHeight / 2f);
                bar.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                bar.AddComponent<MeshFilter>().sharedMesh = QuakeGfx.Quad(BarWidth, barHeight);
                MeshRenderer barRenderer = bar.AddComponent<MeshRenderer>();
                barRenderer.sharedMaterial = QuakeGfx.BarMat;
                barRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                barRenderer.receiveShadows = false;
                _bar = bar;
                _barNext = 0f;
            }
            GameObject box;
            // The textured box is used when its material loaded; otherwise a plain cube with a
            // solid colour is used.
            if (QuakeGfx.SbarMat != null)
            {
                box = new GameObject("Box");
                box.AddComponent<MeshFilter>().sharedMesh = QuakeGfx.SbarBox(boxSize, 0.084f);
                box.AddComponent<MeshRenderer>().sharedMaterial = QuakeGfx.SbarMat;
                box.transform.SetParent(_pouch.transform, false);
            }
            else
            {
                box = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The cube's collider is removed so the box does not collide with hands or
                // objects.
                Destroy(box.GetComponent<Collider>());
                box.name = "Box";
                box.transform.SetParent(_pouch.transform, false);
                box.transform.localScale = boxSize;
                Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Legacy Shaders/Diffuse");
                _boxMat = new Material(shader) { color = new Color(0.16f, 0.12f, 0.08f) };
                box.GetComponent<Renderer>().sharedMaterial = _boxMat;
            }
            box.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            GameObject counter = new GameObject("Counter");
            counter.transform.SetParent(_pouch.transform, false);
            counter.transform.localPosition = new Vector3(0f, 0.0315f, 0f);
            counter.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            if (QuakeGfx.FontMat != null)
            {
                // With a bar, the text is shifted forward by half the bar's depth so the two do
                // not overlap.
                float barDepth = hasBar ? BarWidth * StatusBar.Height / StatusBar.Width + 0.006f : 0f;
                counter.transform.localPosition = new Vector3(0f, boxSize.y / 2f + 0.0005f, barDepth / 2f);
                _quakeText = counter.AddComponent<QuakeText>();
                _quakeText.CharSize = 0.0105f;
                _quakeText.MaxWidth = boxSize.x - 0.01f;
                // QuakeText is used whenever the font material exists, and the TextMesh setup
                // below is skipped.
                UpdateHudText();
                return;
            }
            _quakeText = null;
            // TextMesh fallback scaled down to world size with the built-in font, which needs its
            // own material on the renderer to draw.
            counter.transform.localScale = Vector3.one * 0.0012f;
            _pouchText = counter.AddComponent<TextMesh>();
            _pouchText.anchor = TextAnchor.MiddleCenter;
            _pouchText.alignment = TextAlignment.Left;
            _pouchText.fontSize = 64;
            _pouchText.color = TextColor;
            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font != null)
            {
                _pouchText.font = font;
                counter.GetComponent<MeshRenderer>().material = font.material;
            }
            UpdateHudText();
        }

        private void PlacePouch(Transform head)
        {
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.0001f)
            {
                forward = Vector3.ProjectOnPlane(head.up, Vector3.up);
            }
            forward.Normalize();
            Quaternion target = Quaternion.LookRotation(forward, Vector3.up);
            Quaternion rotation = Quaternion.Slerp(_pouch.transform.rotation, target, 1f - Mathf.Exp(-6f * Time.deltaTime));
            _pouch.transform.rotation = rotation;
            _pouch.transform.position = head.position + rotation * PouchOffset;
        }

        private bool InPouch(Vector3 p, float slack)
        {
            if (_pouch != null)
            {
                return (p - _pouch.transform.position).magnitude < PouchRadius + slack;
            }
            return false;
        }

        private void Flash()
        {
            _flashUntil = Time.time + 0.25f;
        }

        public void Message(string text, float seconds = 3f)
        {
            _message = text;
            _messageUntil = Time.time + seconds;
            _dirty = true;
        }

        /// <summary>
        /// Writes the HUD text for whichever counter exists; with QuakeText it defers to
        /// QuakeHudText, otherwise it builds the wider TextMesh layout.
        /// </summary>
        private void UpdateHudText()
        {
            if ((_pouchText == null && _quakeText == null) || Player == null)
            {
                return;
            }
            if (_quakeText != null)
            {
                _quakeText.Set(QuakeHudText());
                return;
            }
            float now = World != null ? World.Time : 0f;
            StringBuilder text = new StringBuilder();
            if (_message != null)
            {
                // Wrapped at 26 characters here, against 22 for the QuakeText layout.
                text.Append(Wrap(_message, 26)).Append('\n');
            }
            string status = "";
            // Each active powerup shows its whole seconds left rounded up, so 4.2 s shows as 5.
            if (Player.Has(QPowerup.Quad, now))
            {
                status = status + "QUAD " + Mathf.CeilToInt(Player.QuadUntil - now).ToString() + "  ";
            }
            if (Player.Has(QPowerup.Pent, now))
            {
                status = status + "PENT " + Mathf.CeilToInt(Player.PentUntil - now).ToString() + "  ";
            }
            if (Player.Has(QPowerup.Ring, now))
            {
                status = status + "RING " + Mathf.CeilToInt(Player.RingUntil - now).ToString() + "  ";
            }
            if (Player.Has(QPowerup.Suit, now))
            {
                status = status + "SUIT " + Mathf.CeilToInt(Player.SuitUntil - now).ToString() + "  ";
            }
            if (World != null && (World.Keys & 1) != 0)
            {
                status += "SILVER  ";
            }
            if (World != null && (World.Keys & 2) != 0)
            {
                status += "GOLD  ";
            }
            if (status.Length > 0)
            {
                text.Append(status.TrimEnd()).Append('\n');
            }
            // Armor letter from type: 0.8 or more is R, 0.6 or more Y, anything else G; no armor
            // shows "0".
            string armor = Player.ArmorValue > 0f
                ? Mathf.RoundToInt(Player.ArmorValue).ToString() + (Player.ArmorType >= 0.8f ? " R" : Player.ArmorType >= 0.6f ? " Y" : " G")
                : "0";
            text.Append("HEALTH ").Append(Mathf.RoundToInt(Player.Health)).Append("   ARMOR ").Append(armor).Append('\n');
            // Ammo slots 0 to 3 are shells, nails, rockets and cells, right-aligned to three
            // places.
            text.Append("SHELLS ").Append(Player.Ammo[0].ToString().PadLeft(3)).Append("   NAILS ").Append(Player.Ammo[1].ToString().PadLeft(3)).Append('\n');
            text.Append("ROCKETS ").Append(Player.Ammo[2].ToString().PadLeft(3)).Append("  CELLS ").Append(Player.Ammo[3].ToString().PadLeft(3));
            // The secrets line appears only when the level has secrets.
            if (World != null && World.SecretsTotal > 0)
            {
                text.Append('\n').Append("SECRETS ").Append(World.SecretsFound).Append('/').Append(World.SecretsTotal);
            }
            _pouchText.text = text.ToString();
        }

        /// <summary>
        /// Builds the QuakeText string. When the status bar exists it holds only the message,
        /// powerups and secrets, since the bar draws the rest.
        /// </summary>
        private string QuakeHudText()
        {
            float now = World != null ? World.Time : 0f;
            StringBuilder text = new StringBuilder();
            if (_message != null)
            {
                text.Append(Wrap(_message, 22)).Append('\n');
            }
            string status = "";
            if (Player.Has(QPowerup.Quad, now))
            {
                status = status + "QUAD " + Mathf.CeilToInt(Player.QuadUntil - now).ToString() + " ";
            }
            if (Player.Has(QPowerup.Pent, now))
            {
                status = status + "PENT " + Mathf.CeilToInt(Player.PentUntil - now).ToString() + " ";
            }
            if (Player.Has(QPowerup.Ring, now))
            {
                status = status + "RING " + Mathf.CeilToInt(Player.RingUntil - now).ToString() + " ";
            }
            if (Player.Has(QPowerup.Suit, now))
            {
                status = status + "SUIT " + Mathf.CeilToInt(Player.SuitUntil - now).ToString() + " ";
            }
            if (_bar != null)
            {
                // The status bar already shows health, armor, ammo and keys.
                if (World != null && World.SecretsTotal > 0)
                {
                    status = status + "SECRETS " + World.SecretsFound.ToString() + "/" + World.SecretsTotal.ToString();
                }
                if (status.Length > 0)
                {
                    text.Append(status.TrimEnd());
                }
                // Trailing newlines are removed so an empty status line adds no blank row.
                return text.ToString().TrimEnd('\n');
            }
            if (World != null && (World.Keys & 1) != 0)
            {
                status += "SILVER ";
            }
            if (World != null && (World.Keys & 2) != 0)
            {
                status += "GOLD ";
            }
            if (status.Length > 0)
            {
                text.Append(status.TrimEnd()).Append('\n');
            }
            string armor = Player.ArmorValue > 0f
                ? Mathf.RoundToInt(Player.ArmorValue).ToString() + (Player.ArmorType >= 0.8f ? "R" : Player.ArmorType >= 0.6f ? "Y" : "G")
                : "0";
            // Fixed-width columns padded to four characters, to fit the narrower 22-character
            // layout.
            text.Append("HEALTH ").Append(Mathf.RoundToInt(Player.Health).ToString().PadRight(4)).Append("ARMOR ").Append(armor).Append('\n');
            text.Append("SHELLS ").Append(Player.Ammo[0].ToString().PadRight(4)).Append("NAILS ").Append(Player.Ammo[1]).Append('\n');
            text.Append("ROCKETS").Append(' ').Append(Player.Ammo[2].ToString().PadRight(4)).Append("CELLS ").Append(Player.Ammo[3]);
            if (World != null && World.SecretsTotal > 0)
            {
                text.Append('\n').Append("SECRETS ").Append(World.SecretsFound).Append('/').Append(World.SecretsTotal);
            }
            return text.ToString();
        }

        /// <summary>
        /// Greedy word wrap on spaces. For width 5, "hello big world" becomes three lines: hello,
        /// big, world. A word longer than width stays whole on its own line, and strings up to
        /// width come back unchanged.
        /// </summary>
        private static string Wrap(string s, int width)
        {
            if (s.Length <= width)
            {
                return s;
            }
            StringBuilder wrapped = new StringBuilder();
            int lineLength = 0;
            foreach (string word in s.Split(' '))
            {
                if (lineLength > 0 && lineLength + 1 + word.Length > width)
                {
                    wrapped.Append('\n');
                    lineLength = 0;
                }
                else if (lineLength > 0)
                {
                    wrapped.Append(' ');
                    lineLength++;
                }
                wrapped.Append(word);
                lineLength += word.Length;
            }
            return wrapped.ToString();
        }

        /// <summary>
        /// Per hand per frame: remembers the last gun held, credits an item this hand just let go
        /// of, and withdraws ammo when an empty hand grips or pulls the trigger inside the pouch.
        /// </summary>
        private void HandleHand(int i, FVRViveHand hand)
        {
            if (hand == null)
            {
                return;
            }
            FVRInteractiveObject held = hand.CurrentInteractable;
            Vector3 handPos = hand.PoseOverride != null ? hand.PoseOverride.position : hand.transform.position;
            if (held is FVRFireArm)
            {
                _lastFirearm = (FVRFireArm)held;
            }
            FVRInteractiveObject previous = _prevHeld[i];
            // The previous object is only deposited once nothing holds it, so passing it to the
            // other hand does not count as a drop.
            if (previous != null && previous != held && !previous.IsHeld)
            {
                TryDeposit(previous as FVRPhysicalObject);
            }
            if (held == null)
            {
                if (hand.Input.GripDown || hand.Input.TriggerDown)
                {
                    if (InPouch(handPos, 0.02f))
                    {
                        Withdraw(hand, handPos);
                    }
                }
            }
            // Records what the hand holds after any withdrawal, so a freshly spawned magazine
            // counts as held and is credited back if released in the pouch.
            _prevHeld[i] = hand.CurrentInteractable;
        }

        /// <summary>
        /// Turns a released item inside the pouch back into ammo counts and destroys it. Items in a
        /// quickbelt slot or outside the pouch reach are left alone.
        /// </summary>
        private void TryDeposit(FVRPhysicalObject obj)
        {
            if (obj == null || obj.QuickbeltSlot != null || !InPouch(obj.transform.position, 0.06f))
            {
                return;
            }
            if (_free.Contains(obj.GetInstanceID()))
            {
                // Free items just vanish; they never came out of the counts.
                if ((obj is FVRFireArmMagazine && (((FVRFireArmMagazine)obj).FireArm != null || ((FVRFireArmMagazine)obj).IsIntegrated))
                    || (obj is FVRFireArmClip && ((FVRFireArmClip)obj).FireArm != null))
                {
                    return;
                }
                if (obj is FVRFireArmRound && ((FVRFireArmRound)obj).IsSpent)
                {
                    return;
                }
                _free.Remove(obj.GetInstanceID());
                Destroy(obj.gameObject);
                return;
            }
            FVRFireArmMagazine mag = obj as FVRFireArmMagazine;
            if (mag != null)
            {
                // A magazine still in a gun, or built into one, is never taken.
                if (mag.FireArm != null || mag.IsIntegrated)
                {
                    return;
                }
                // Credits the rounds the magazine holds to the ammo kind of its round type.
                Player.Add(AmmoFor(mag.RoundType), mag.m_numRounds);
                Destroy(mag.gameObject);
                return;
            }
            Speedloader loader = obj as Speedloader;
            if (loader != null && loader.Chambers != null)
            {
                // Counts loaded chambers and uses the first loaded chamber's type for all; a
                // loader with no loaded chambers is destroyed without credit.
                int count = 0;
                FireArmRoundType type = default(FireArmRoundType);
                bool any = false;
                foreach (SpeedloaderChamber chamber in loader.Chambers)
                {
                    if (chamber != null && chamber.IsLoaded)
                    {
                        count++;
                        if (!any)
                        {
                            type = chamber.Type;
                            any = true;
                        }
                    }
                }
                if (any)
                {
                    Player.Add(AmmoFor(type), count);
                }
                Destroy(loader.gameObject);
                return;
            }
            FVRFireArmClip clip = obj as FVRFireArmClip;
            if (clip != null)
            {
                if (clip.FireArm != null)
                {
                    return;
                }
                Player.Add(AmmoFor(clip.RoundType), clip.m_numRounds);
                Destroy(clip.gameObject);
                return;
            }
            FVRFireArmRound round = obj as FVRFireArmRound;
            if (round != null && !round.IsSpent)
            {
                // A round carrying proxy rounds counts them too, so a stack of three credits
                // three; spent rounds are not deposited.
                int rounds = 1 + (round.ProxyRounds != null ? round.ProxyRounds.Count : 0);
                Player.Add(AmmoFor(round.RoundType), rounds);
                Destroy(round.gameObject);
            }
        }

        /// <summary>
        /// Serves an empty hand at the pouch. A target gun is chosen from an underbarrel launcher,
        /// the gun in the other hand, the last gun held, then the starting shotgun. It then hands
        /// out a magazine, a loader or a loose round; with no gun it flashes.
        /// </summary>
        private void Withdraw(FVRViveHand hand, Vector3 pos)
        {
            AttachableFirearm underbarrel = UnderbarrelFor(hand.OtherHand);
            if (underbarrel != null)
            {
                WithdrawLooseRound(hand, pos, underbarrel.RoundType, "underbarrel " + underbarrel.name);
                return;
            }
            FVRFireArm gun = HeldFirearm(hand.OtherHand);
            if (gun == null)
            {
                gun = _lastFirearm;
            }
            if (gun == null)
            {
                gun = _shotgun;
            }
            if (gun == null)
            {
                Flash();
                return;
            }
            QAmmo ammo = AmmoFor(gun.RoundType);
            // Guns with loose-round feeding skip the magazine path entirely.
            FVRObject magObject = UsesLooseRounds(gun) ? null : MagazineFor(gun);
            if (magObject != null)
            {
                // A magazine reporting no capacity is treated as 15 rounds.
                int capacity = magObject.MagazineCapacity > 0 ? magObject.MagazineCapacity : 15;
                if (NoReload)
                {
                    // With NoReload a full magazine is given as long as the count holds at least
                    // one round; it is marked free and costs nothing now, since shots are charged
                    // instead.
                    if (Player.Ammo[(int)ammo] < 1)
                    {
                        Flash();
                        return;
                    }
                    FVRFireArmMagazine freeMag = SpawnMagazine(magObject, capacity, pos, hand.transform.rotation, ammo, true);
                    if (freeMag == null)
                    {
                        Flash();
                        return;
                    }
                    _free.Add(freeMag.GetInstanceID());
                    hand.RetrieveObject(freeMag);
                    return;
                }
                // Rounds are taken before spawning, capped at capacity: capacity 20 with 13 nails
                // takes 13. A failed spawn returns them, and SpawnMagazine returns any that did
                // not fit.
                int rounds = System.Math.Min(capacity, Player.Ammo[(int)ammo]);
                if (rounds <= 0)
                {
                    Flash();
                    return;
                }
                Player.Take(ammo, rounds);
                FVRFireArmMagazine mag = SpawnMagazine(magObject, rounds, pos, hand.transform.rotation, ammo, false);
                if (mag == null)
                {
                    Player.Add(ammo, rounds);
                    Flash();
                    return;
                }
                hand.RetrieveObject(mag);
                return;
            }
            // A loader is tried first when preferred; if none works this falls through to a single
            // loose round.
            if (PreferLoaders && WithdrawLoader(hand, pos, gun))
            {
                return;
            }
            WithdrawLooseRound(hand, pos, gun.RoundType, gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : gun.name);
        }

        /// <summary>
        /// Finds and caches the loader for a gun: compatible speedloaders first, then clips when
        /// the gun uses clips. Guns without a wrapper are keyed by round type and always get null.
        /// </summary>
        private FVRObject LoaderFor(FVRFireArm gun)
        {
            FVRObject wrapper = gun.ObjectWrapper;
            string key = wrapper != null ? wrapper.ItemID : "type:" + gun.RoundType.ToString();
            FVRObject cached;
            if (_loaderByGun.TryGetValue(key, out cached))
            {
                return cached;
            }
            FVRObject loader = null;
            if (wrapper != null)
            {
                loader = BestLoader(wrapper.CompatibleSpeedLoaders, gun, false);
                if (loader == null)
                {
                    // The clip type is compared by name so a gun whose clip type reads "None" and
                    // that does not use clips is not offered clips.
                    if (gun.UsesClips || gun.ClipType.ToString() != "None")
                    {
                        loader = BestLoader(wrapper.CompatibleClips, gun, true);
                    }
                }
            }
            _loaderByGun[key] = loader;
            Log.LogInfo("Loader for " + key + ": " + (loader != null ? loader.ItemID : "none, loose rounds"));
            return loader;
        }

        /// <summary>
        /// First pass wants the gun's own round type, second takes any;
        /// base-game items beat mod content, then bigger capacity wins.
        /// </summary>
        private static FVRObject BestLoader(List<FVRObject> list, FVRFireArm gun, bool clip)
        {
            if (list == null)
            {
                return null;
            }
            // For example, with a stock 6-round loader and a mod 8-round loader of the gun's round
            // type, the stock one wins; between two stock loaders, the larger wins, and on a tie
            // the first listed stays. A clip must also match the gun's clip type.
            for (int pass = 0; pass < 2; pass++)
            {
                FVRObject best = null;
                foreach (FVRObject candidate in list)
                {
                    if (candidate == null)
                    {
                        continue;
                    }
                    if (clip && candidate.ClipType != gun.ClipType)
                    {
                        continue;
                    }
                    if (pass == 0 && candidate.RoundType != gun.RoundType)
                    {
                        continue;
                    }
                    if (best == null)
                    {
                        best = candidate;
                    }
                    else if (best.IsModContent && !candidate.IsModContent)
                    {
                        best = candidate;
                    }
                    else if (best.IsModContent == candidate.IsModContent && candidate.MagazineCapacity > best.MagazineCapacity)
                    {
                        best = candidate;
                    }
                }
                if (best != null)
                {
                    return best;
                }
            }
            return null;
        }

        /// <summary>
        /// Spawns a loader for the gun, loads it from the counts, and hands it over. Returns false
        /// when no loader exists or none could be loaded, so Withdraw falls back to loose rounds;
        /// returns true after a flash when the count is empty, so nothing else is tried.
        /// </summary>
        private bool WithdrawLoader(FVRViveHand hand, Vector3 pos, FVRFireArm gun)
        {
            FVRObject loaderObject = LoaderFor(gun);
            if (loaderObject == null)
            {
                return false;
            }
            GameObject prefab = loaderObject.GetGameObject();
            if (prefab == null)
            {
                return false;
            }
            QAmmo ammo = AmmoFor(gun.RoundType);
            if (Player.Ammo[(int)ammo] <= 0)
            {
                Flash();
                return true;
            }
            GameObject spawned = Instantiate(prefab, pos, hand.transform.rotation);
            FireArmRoundClass roundClass = RoundClass(gun.RoundType);
            FVRPhysicalObject result = null;
            int loaded = 0;
            Speedloader speedloader = spawned.GetComponent<Speedloader>();
            FVRFireArmClip clip = spawned.GetComponent<FVRFireArmClip>();
            if (speedloader != null && speedloader.Chambers != null && speedloader.Chambers.Count > 0)
            {
                // Chambers that come loaded are emptied first so only rounds drawn from the count
                // are in the loader.
                foreach (SpeedloaderChamber chamber in speedloader.Chambers)
                {
                    if (chamber != null && chamber.IsLoaded)
                    {
                        chamber.Unload();
                    }
                }
                // Loads all chambers under NoReload, otherwise no more than the count: a
                // six-chamber loader with 4 shells loads 4.
                int toLoad = NoReload ? speedloader.Chambers.Count : System.Math.Min(speedloader.Chambers.Count, Player.Ammo[(int)ammo]);
                for (int i = 0; i < speedloader.Chambers.Count && loaded < toLoad; i++)
                {
                    if (speedloader.Chambers[i] != null)
                    {
                        speedloader.Chambers[i].Load(roundClass, false);
                        loaded++;
                    }
                }
                result = speedloader;
            }
            else if (clip != null)
            {
                // A clip reporting no capacity is treated as 5 rounds.
                int capacity = clip.m_capacity > 0 ? clip.m_capacity : 5;
                int amount = NoReload ? capacity : System.Math.Min(capacity, Player.Ammo[(int)ammo]);
                clip.ReloadClipWithTypeUpToAmount(roundClass, amount);
                loaded = clip.m_numRounds;
                result = clip;
            }
            // A loader that could not be filled is destroyed and the gun's cache entry set to
            // null, so later grabs go straight to loose rounds.
            if (result == null || loaded <= 0)
            {
                Destroy(spawned);
                _loaderByGun[gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : "type:" + gun.RoundType.ToString()] = null;
                return false;
            }
            if (NoReload)
            {
                _free.Add(result.GetInstanceID());
            }
            else
            {
                // Without NoReload the count is charged only for rounds actually loaded, after the
                // item exists.
                Player.Take(ammo, loaded);
            }
            hand.RetrieveObject(result);
            return true;
        }

        /// <summary>
        /// Hands out one cartridge of the given round type, charging one round unless NoReload
        /// makes it free; an empty count or no spawnable cartridge flashes instead.
        /// </summary>
        private void WithdrawLooseRound(FVRViveHand hand, Vector3 pos, FireArmRoundType roundType, string what)
        {
            QAmmo ammo = AmmoFor(roundType);
            if (Player.Ammo[(int)ammo] <= 0)
            {
                Flash();
                return;
            }
            FVRObject roundObject = RoundPrefab(roundType);
            GameObject prefab = roundObject != null ? roundObject.GetGameObject() : null;
            if (prefab == null)
            {
                if (_logged.Add("round:" + roundType.ToString()))
                {
                    Log.LogWarning("No spawnable cartridge for " + roundType.ToString() + " (" + what + ").");
                }
                Flash();
                return;
            }
            GameObject spawned = Instantiate(prefab, pos, hand.transform.rotation);
            FVRPhysicalObject round = spawned.GetComponent<FVRPhysicalObject>();
            if (round == null)
            {
                Destroy(spawned);
                Flash();
                return;
            }
            if (NoReload)
            {
                _free.Add(round.GetInstanceID());
            }
            else
            {
                Player.Take(ammo, 1);
            }
            hand.RetrieveObject(round);
        }

        /// <summary>
        /// The round class to load. For rocket ammo, the most explosive class
        /// the game offers is picked (high explosive over fragmentation over
        /// anything else that blasts), and what was found is logged.
        /// </summary>
        private FireArmRoundClass RoundClass(FireArmRoundType type)
        {
            // Results are cached for all round types, so later calls return at once.
            FireArmRoundClass roundClass;
            if (_classFor.TryGetValue(type, out roundClass))
            {
                return roundClass;
            }
            // The game's default class is used for every kind other than rockets, and for rockets
            // when no class explodes.
            roundClass = AM.GetDefaultRoundClass(type);
            if (AmmoFor(type) == QAmmo.Rockets)
            {
                List<string> seen = new List<string>();
                bool found = false;
                FVRFireArmRoundDisplayData display;
                if (AM.SRoundDisplayDataDic != null && AM.SRoundDisplayDataDic.TryGetValue(type, out display) && display != null && display.Classes != null)
                {
                    // Starts below every rank, so any class with a blast is taken; only a strictly
                    // higher rank replaces it, so ties keep the first listed. For example, a frag
                    // class ranks 2 and is then beaten by a class named with HighExplosive at 3.
                    int bestRank = -1;
                    foreach (FVRFireArmRoundDisplayData.DisplayDataClass entry in display.Classes)
                    {
                        if (entry == null || entry.ObjectID == null)
                        {
                            continue;
                        }
                        float blast = BlastOf(entry.ObjectID);
                        string name = entry.Class.ToString();
                        seen.Add(name + (blast > 0f ? " (blast)" : ""));
                        if (blast <= 0f)
                        {
                            continue;
                        }
                        int rank = name.IndexOf("HighExplosive", System.StringComparison.OrdinalIgnoreCase) >= 0 || name.EndsWith("HE") || name.Contains("_HE")
                            ? 3
                            : name.IndexOf("Frag", System.StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 1;
                        // Smoke, flash and EMP classes drop to rank 0 even when their name also
                        // matches HE or Frag.
                        if (name.IndexOf("Smoke", System.StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("Flash", System.StringComparison.OrdinalIgnoreCase) >= 0
                            || name.IndexOf("EMP", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            rank = 0;
                        }
                        if (rank > bestRank)
                        {
                            bestRank = rank;
                            roundClass = entry.Class;
                            found = true;
                        }
                    }
                }
                Log.LogInfo(type.ToString() + ": "
                    + (found ? "explosive rounds " + roundClass.ToString() : "no exploding round found, using " + roundClass.ToString())
                    + " (" + string.Join(", ", seen.ToArray()) + ")");
                // Logs the components of the chosen class's projectiles and submunitions for
                // diagnosis; any exception here is only logged and does not change the result.
                try
                {
                    FVRObject roundObject = AM.GetRoundSelfPrefab(type, roundClass);
                    GameObject roundPrefab = roundObject != null ? roundObject.GetGameObject() : null;
                    FVRFireArmRound round = roundPrefab != null ? roundPrefab.GetComponent<FVRFireArmRound>() : null;
                    if (round == null)
                    {
                        Log.LogInfo("  " + roundClass.ToString() + ": no round prefab");
                    }
                    else
                    {
                        foreach (GameObject projectile in new GameObject[] { round.BallisticProjectilePrefab, round.ProjectilePrefab })
                        {
                            if (projectile == null)
                            {
                                continue;
                            }
                            Log.LogInfo("  " + roundClass.ToString() + " projectile " + projectile.name + ": " + Components(projectile));
                            BallisticProjectile ballistic = projectile.GetComponent<BallisticProjectile>();
                            if (ballistic != null && ballistic.Submunitions != null)
                            {
                                foreach (BallisticProjectile.Submunition sub in ballistic.Submunitions)
                                {
                                    if (sub == null || sub.Prefabs == null)
                                    {
                                        continue;
                                    }
                                    foreach (GameObject subPrefab in sub.Prefabs)
                                    {
                                        if (subPrefab != null)
                                        {
                                            Log.LogInfo("    submunition " + sub.Type.ToString() + " " + subPrefab.name + ": " + Components(subPrefab));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Log.LogInfo("  " + roundClass.ToString() + ": " + e.Message);
                }
            }
            _classFor[type] = roundClass;
            return roundClass;
        }

        /// <summary>
        /// Largest blast figure over the round's projectile prefabs and their submunitions; 0 when
        /// the round has none or anything throws. Callers only test it against zero.
        /// </summary>
        private static float BlastOf(FVRObject roundObj)
        {
            try
            {
                GameObject prefab = roundObj.GetGameObject();
                FVRFireArmRound round = prefab != null ? prefab.GetComponent<FVRFireArmRound>() : null;
                if (round == null)
                {
                    return 0f;
                }
                float blast = 0f;
                foreach (GameObject projectile in new GameObject[] { round.BallisticProjectilePrefab, round.ProjectilePrefab })
                {
                    if (projectile == null)
                    {
                        continue;
                    }
                    blast = Mathf.Max(blast, BlastIn(projectile));
                    BallisticProjectile ballistic = projectile.GetComponent<BallisticProjectile>();
                    if (ballistic != null && ballistic.Submunitions != null)
                    {
                        foreach (BallisticProjectile.Submunition sub in ballistic.Submunitions)
                        {
                            if (sub == null || sub.Prefabs == null)
                            {
                                continue;
                            }
                            foreach (GameObject subPrefab in sub.Prefabs)
                            {
                                if (subPrefab != null)
                                {
                                    blast = Mathf.Max(blast, BlastIn(subPrefab));
                                }
                            }
                        }
                    }
                }
                return blast;
            }
            catch (System.Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// Distinct component type names on an object and its children, inactive ones included,
        /// leaving out transforms, renderers and mesh filters; used only for log lines.
        /// </summary>
        private static string Components(GameObject g)
        {
            List<string> names = new List<string>();
            foreach (Component component in g.GetComponentsInChildren<Component>(true))
            {
                if (component == null || component is Transform || component is Renderer || component is MeshFilter)
                {
                    continue;
                }
                string name = component.GetType().Name;
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Only explosions that ExplosionPatch.IsBlast accepts count. The value takes the larger of
        /// damage and radius, so it only tells whether some blast exists.
        /// </summary>
        private static float BlastIn(GameObject g)
        {
            float blast = 0f;
            foreach (Explosion explosion in g.GetComponentsInChildren<Explosion>(true))
            {
                if (ExplosionPatch.IsBlast(explosion))
                {
                    blast = Mathf.Max(blast, Mathf.Max(explosion.PointsDamageMax, explosion.ExplosionRadius));
                }
            }
            foreach (GrenadeExplosion grenade in g.GetComponentsInChildren<GrenadeExplosion>(true))
            {
                if (ExplosionPatch.IsBlast(grenade))
                {
                    blast = Mathf.Max(blast, Mathf.Max(grenade.MaxDam, grenade.ExplosionRadius));
                }
            }
            return blast;
        }

        /// <summary>
        /// Finds a cartridge prefab by trying the chosen class, then the default class, then the
        /// first class with an object. Exceptions from the lookup are ignored so the next fallback
        /// is tried.
        /// </summary>
        private FVRObject RoundPrefab(FireArmRoundType type)
        {
            FVRObject prefab = null;
            try
            {
                prefab = AM.GetRoundSelfPrefab(type, RoundClass(type));
            }
            catch (System.Exception)
            {
            }
            if (prefab != null)
            {
                return prefab;
            }
            try
            {
                prefab = AM.GetRoundSelfPrefab(type, AM.GetDefaultRoundClass(type));
            }
            catch (System.Exception)
            {
            }
            if (prefab != null)
            {
                return prefab;
            }
            FVRFireArmRoundDisplayData display;
            if (AM.SRoundDisplayDataDic != null && AM.SRoundDisplayDataDic.TryGetValue(type, out display) && display != null && display.Classes != null)
            {
                foreach (FVRFireArmRoundDisplayData.DisplayDataClass entry in display.Classes)
                {
                    if (entry != null && entry.ObjectID != null)
                    {
                        return entry.ObjectID;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// An underbarrel launcher in the other hand, or one on the held gun
        /// whose breach is open and whose chamber is empty.
        /// </summary>
        private static AttachableFirearm UnderbarrelFor(FVRViveHand other)
        {
            if (other == null)
            {
                return null;
            }
            FVRInteractiveObject held = other.CurrentInteractable;
            AttachableFirearmInterface grip = held as AttachableFirearmInterface;
            if (grip != null && grip.FA != null)
            {
                return grip.FA;
            }
            FVRFireArm gun = held as FVRFireArm;
            if (gun == null)
            {
                return null;
            }
            foreach (AttachableFirearm attached in gun.GetComponentsInChildren<AttachableFirearm>())
            {
                AttachableBreakActions breakAction = attached as AttachableBreakActions;
                // The breach state is a private field read through Harmony's Traverse; a launcher
                // with a full chamber or a closed breach is skipped.
                if (breakAction != null && breakAction.Chamber != null && !breakAction.Chamber.IsFull
                    && HarmonyLib.Traverse.Create(breakAction).Field("m_isBreachOpen").GetValue<bool>())
                {
                    return attached;
                }
            }
            return null;
        }

        /// <summary>
        /// Spawns a magazine, empties whatever the prefab came loaded with and fills it with up to
        /// the given rounds of the chosen class. Rounds that did not fit go back to the count
        /// unless the magazine is free; returns null when the item is not a magazine.
        /// </summary>
        private FVRFireArmMagazine SpawnMagazine(FVRObject magObj, int rounds, Vector3 pos, Quaternion rot, QAmmo ammo, bool free = false)
        {
            GameObject prefab = magObj.GetGameObject();
            if (prefab == null)
            {
                return null;
            }
            GameObject spawned = Instantiate(prefab, pos, rot);
            FVRFireArmMagazine mag = spawned.GetComponent<FVRFireArmMagazine>();
            if (mag == null)
            {
                Destroy(spawned);
                return null;
            }
            mag.ForceEmpty();
            mag.ReloadMagWithTypeUpToAmount(RoundClass(mag.RoundType), rounds);
            int leftOver = rounds - mag.m_numRounds;
            if (leftOver > 0 && !free)
            {
                Player.Add(ammo, leftOver);
            }
            return mag;
        }

        /// <summary>
        /// True when the gun's magazine is built in or its magazine type reads "mNone" or "None";
        /// such guns get loaders or loose rounds instead of magazines.
        /// </summary>
        private static bool UsesLooseRounds(FVRFireArm gun)
        {
            if (gun.Magazine != null && gun.Magazine.IsIntegrated)
            {
                return true;
            }
            string magType = gun.MagazineType.ToString();
            return magType == "mNone" || magType == "None";
        }

        private static FVRFireArm HeldFirearm(FVRViveHand h)
        {
            if (h == null)
            {
                return null;
            }
            return h.CurrentInteractable as FVRFireArm;
        }

        /// <summary>
        /// Turns the game's own infinite-ammo buff on while reloading is off
        /// and the held gun still has ammo behind it, without touching a buff
        /// the game set itself.
        /// </summary>
        private void SetInfiniteFlag(FVRPlayerBody body, bool on)
        {
            if (body == null || InfField == null)
            {
                return;
            }
            try
            {
                // When the flag is already on but was not set here, the game's own buff is left
                // alone.
                bool current = (bool)InfField.GetValue(body);
                if (on)
                {
                    if (current && !_infSet)
                    {
                        return;
                    }
                    InfField.SetValue(body, true);
                    if (InfTimeField != null)
                    {
                        // The buff timer is reset to 5 s every frame the flag is wanted, so it
                        // never runs out while covered.
                        InfTimeField.SetValue(body, 5f);
                    }
                    _infSet = true;
                }
                else if (_infSet)
                {
                    InfField.SetValue(body, false);
                    if (InfTimeField != null)
                    {
                        InfTimeField.SetValue(body, 0f);
                    }
                    _infSet = false;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Connects or disconnects per-shot charging. Any earlier subscription is removed first, so
        /// repeated calls never subscribe twice.
        /// </summary>
        private void HookShots(bool on)
        {
            if (_shotsHooked != null)
            {
                try
                {
                    _shotsHooked.ShotFiredEvent -= OnShotFired;
                }
                catch (System.Exception)
                {
                }
                _shotsHooked = null;
            }
            // Gives NoReloadPatch a way to ask whether a held gun still has ammo behind it, and
            // removes it when unhooking.
            NoReloadPatch.Covered = on ? new System.Func<bool>(HeldGunHasAmmo) : null;
            if (!on)
            {
                NoReloadPatch.Active = false;
                // Unhooking also clears the infinite-ammo buff this code set and forgets any
                // pending drain.
                SetInfiniteFlag(GM.CurrentPlayerBody, false);
                _drain = null;
                return;
            }
            FVRSceneSettings settings = GM.CurrentSceneSettings;
            // Without scene settings no shot hook exists, so shots are not charged until the next
            // level load.
            if (settings == null)
            {
                return;
            }
            settings.ShotFiredEvent += OnShotFired;
            _shotsHooked = settings;
        }

        /// <summary>
        /// The gun held in a hand, reaching through an alternate grip to the gun it belongs to, so
        /// a two-handed hold still counts.
        /// </summary>
        private static FVRFireArm GunIn(FVRViveHand h)
        {
            if (h == null)
            {
                return null;
            }
            FVRInteractiveObject held = h.CurrentInteractable;
            FVRFireArm gun = held as FVRFireArm;
            if (gun != null)
            {
                return gun;
            }
            FVRAlternateGrip grip = held as FVRAlternateGrip;
            if (grip == null)
            {
                return null;
            }
            return grip.PrimaryObject as FVRFireArm;
        }

        /// <summary>
        /// True when NoReload is on during a level and either hand holds a gun whose count covers
        /// one shot.
        /// </summary>
        private bool HeldGunHasAmmo()
        {
            if (!_levelActive || !NoReload || Player == null)
            {
                return false;
            }
            FVRMovementManager movement = GM.CurrentMovementManager;
            if (movement == null || movement.Hands == null)
            {
                return false;
            }
            foreach (FVRViveHand hand in movement.Hands)
            {
                FVRFireArm gun = GunIn(hand);
                if (gun != null && Player.Ammo[(int)AmmoFor(gun.RoundType)] >= ShotCost)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Charges one round per shot, only for guns in the player's hands. When the count drops
        /// below a shot, the gun is marked so the next Update empties it.
        /// </summary>
        private void OnShotFired(FVRFireArm firearm)
        {
            if (!NoReload || !_levelActive || firearm == null || Player == null)
            {
                return;
            }
            FVRMovementManager movement = GM.CurrentMovementManager;
            bool ours = false;
            if (movement != null && movement.Hands != null)
            {
                foreach (FVRViveHand hand in movement.Hands)
                {
                    if (GunIn(hand) == firearm)
                    {
                        ours = true;
                    }
                }
            }
            if (!ours)
            {
                return;
            }
            QAmmo ammo = AmmoFor(firearm.RoundType);
            // An empty count charges nothing, so it never goes below zero.
            if (Player.Ammo[(int)ammo] < ShotCost)
            {
                return;
            }
            Player.Take(ammo, ShotCost);
            if (Player.Ammo[(int)ammo] < ShotCost)
            {
                _drain = firearm;
            }
        }

        /// <summary>
        /// Empties the flagged gun's magazine, live chambered rounds and clip so it cannot fire
        /// past the count. It does nothing when the count was refilled in the meantime; failures
        /// are logged, and the flash still happens.
        /// </summary>
        private void DrainGun(FVRFireArm gun)
        {
            if (gun == null || Player == null || Player.Ammo[(int)AmmoFor(gun.RoundType)] >= ShotCost)
            {
                return;
            }
            try
            {
                if (gun.Magazine != null)
                {
                    gun.Magazine.ForceEmpty();
                }
                List<FVRFireArmChamber> chambers = gun.GetChambers();
                if (chambers != null)
                {
                    foreach (FVRFireArmChamber chamber in chambers)
                    {
                        if (chamber != null && chamber.IsFull && !chamber.IsSpent)
                        {
                            chamber.Unload();
                        }
                    }
                }
                if (gun.Clip != null)
                {
                    gun.Clip.m_numRounds = 0;
                }
            }
            catch (System.Exception e)
            {
                Log.LogWarning("Couldn't empty " + gun.name + ": " + e.Message);
            }
            Flash();
            Log.LogInfo("No reloading: out of " + AmmoFor(gun.RoundType).ToString() + "; emptied "
                + (gun.ObjectWrapper != null ? gun.ObjectWrapper.ItemID : gun.name) + ".");
        }

        /// <summary>
        /// The magazine to hand out for a gun: a configured override, the
        /// weapon's default magazines, the one closest to its preferred
        /// capacity, the item spawner's pairing, then the best of the
        /// compatible magazines.
        /// </summary>
        private FVRObject MagazineFor(FVRFireArm gun)
        {
            FVRObject wrapper = gun.ObjectWrapper;
            // Guns without a wrapper are keyed by magazine type, which MagazineOverrides and the
            // preferred lists never use.
            string key = wrapper != null ? wrapper.ItemID : "type:" + gun.MagazineType.ToString();
            FVRObject cached;
            if (_magByGun.TryGetValue(key, out cached))
            {
                return cached;
            }
            FVRObject chosen = null;
            FVRObject found;
            string via = null;
            string overrideId;
            if (MagazineOverrides.TryGetValue(key, out overrideId) && IM.OD.TryGetValue(overrideId, out found) && found != null)
            {
                chosen = found;
                via = "config override";
            }
            string[] preferred;
            if (chosen == null && _preferredMags.TryGetValue(key, out preferred))
            {
                // Weapon-table magazines are taken in order, first one that exists and matches the
                // gun's magazine type.
                foreach (string id in preferred)
                {
                    if (IM.OD.TryGetValue(id.Trim(), out found) && found != null && found.MagazineType == gun.MagazineType)
                    {
                        chosen = found;
                        via = "weapon default";
                        break;
                    }
                }
            }
            int preferredCap;
            if (chosen == null && _preferredCap.TryGetValue(key, out preferredCap))
            {
                List<FVRObject> candidates = new List<FVRObject>();
                if (wrapper != null && wrapper.CompatibleMagazines != null)
                {
                    candidates.AddRange(wrapper.CompatibleMagazines);
                }
                List<FVRObject> compat;
                if (IM.CompatMags != null && IM.CompatMags.TryGetValue(gun.MagazineType, out compat) && compat != null)
                {
                    candidates.AddRange(compat);
                }
                foreach (FVRObject candidate in candidates)
                {
                    if (candidate == null || candidate.MagazineType != gun.MagazineType || candidate.MagazineCapacity <= 0)
                    {
                        continue;
                    }
                    if (chosen == null)
                    {
                        chosen = candidate;
                    }
                    else
                    {
                        // Closest capacity wins, stock beating mod on equal distance: with
                        // preference 30, a stock 25 and a mod 35 are both 5 away and the stock one
                        // is kept.
                        int candidateGap = System.Math.Abs(candidate.MagazineCapacity - preferredCap);
                        int chosenGap = System.Math.Abs(chosen.MagazineCapacity - preferredCap);
                        if (candidateGap < chosenGap || (candidateGap == chosenGap && chosen.IsModContent && !candidate.IsModContent))
                        {
                            chosen = candidate;
                        }
                    }
                }
                if (chosen != null)
                {
                    via = "closest to " + preferredCap.ToString() + " rounds";
                }
            }
            if (chosen == null && wrapper != null)
            {
                ItemSpawnerID spawnerId = IM.GetSpawnerID(wrapper.ItemID);
                if (spawnerId != null)
                {
                    List<FVRObject> paired = new List<FVRObject>();
                    if (spawnerId.Secondaries != null)
                    {
                        foreach (ItemSpawnerID secondary in spawnerId.Secondaries)
                        {
                            if (secondary != null && secondary.MainObject != null)
                            {
                                paired.Add(secondary.MainObject);
                            }
                        }
                    }
                    if (spawnerId.Secondaries_ByStringID != null)
                    {
                        foreach (string id in spawnerId.Secondaries_ByStringID)
                        {
                            if (id != null && IM.OD.TryGetValue(id, out found) && found != null)
                            {
                                paired.Add(found);
                            }
                        }
                    }
                    // The first paired item of the gun's magazine type with a capacity is taken.
                    foreach (FVRObject candidate in paired)
                    {
                        if (chosen == null && candidate.MagazineType == gun.MagazineType && candidate.MagazineCapacity > 0)
                        {
                            chosen = candidate;
                            via = "item spawner pairing";
                        }
                    }
                }
            }
            if (chosen == null)
            {
                // The gun's own compatible list is used when it has entries, otherwise the global
                // list for the magazine type.
                List<FVRObject> compatible = null;
                if (wrapper != null && wrapper.CompatibleMagazines != null && wrapper.CompatibleMagazines.Count > 0)
                {
                    compatible = wrapper.CompatibleMagazines;
                }
                else
                {
                    List<FVRObject> byType;
                    if (IM.CompatMags != null && IM.CompatMags.TryGetValue(gun.MagazineType, out byType))
                    {
                        compatible = byType;
                    }
                }
                if (compatible != null)
                {
                    foreach (FVRObject candidate in compatible)
                    {
                        if (candidate == null || candidate.MagazineType != gun.MagazineType)
                        {
                            continue;
                        }
                        if (chosen == null || Score(candidate) > Score(chosen))
                        {
                            chosen = candidate;
                        }
                    }
                }
                if (chosen != null)
                {
                    via = "compatibility list";
                }
            }
            // The choice is cached even when null, and logged with the step that produced it.
            _magByGun[key] = chosen;
            Log.LogInfo("Magazine for " + key + " (" + gun.MagazineType.ToString() + "): "
                + (chosen != null ? chosen.ItemID + " (" + chosen.MagazineCapacity.ToString() + " rds) via " + via : "none"));
            return chosen;
        }

        /// <summary>
        /// Stock items get 1000. Capacities 10 to 30 add 500 less 10 per round away from 20, so 20
        /// gives 500 and 30 gives 400; others add 100 less the capacity, so 5 gives 95 and 40 gives
        /// 60. A stock 30-round magazine therefore scores 1400 and beats a mod 20-round one at 500.
        /// </summary>
        private static int Score(FVRObject m)
        {
            int score = 0;
            if (!m.IsModContent)
            {
                score += 1000;
            }
            if (m.MagazineCapacity >= 10 && m.MagazineCapacity <= 30)
            {
                score += 500 - 10 * Mathf.Abs(m.MagazineCapacity - 20);
            }
            else
            {
                score += 100 - m.MagazineCapacity;
            }
            return score;
        }

        /// <summary>
        /// Ammo kind for a round type: the mapping set by SpawnGun wins; otherwise the lower-case
        /// type name is matched against word lists. Anything unmatched counts as nails.
        /// </summary>
        public static QAmmo AmmoFor(FireArmRoundType t)
        {
            QAmmo ammo;
            if (SlotAmmo.TryGetValue(t, out ammo))
            {
                return ammo;
            }
            string name = t.ToString().ToLowerInvariant();
            if (name.Contains("gauge") || name.Contains("12g") || name.Contains("20g") || name.Contains("8g_") || name == "a410")
            {
                return QAmmo.Shells;
            }
            if (name.Contains("rocket") || name.Contains("grenade") || name.Contains("missile") || name.Contains("mortar")
                || name.Contains("panzer") || name.Contains("40mm") || name.Contains("cannon") || name.Contains("nade"))
            {
                return QAmmo.Rockets;
            }
            if (name.Contains("flame") || name.Contains("rail") || name.Contains("pulsed") || name.Contains("darkmatter") || name.Contains("cyber"))
            {
                return QAmmo.Cells;
            }
            return QAmmo.Nails;
        }

        /// <summary>
        /// Picks the item for a slot. A catalog pick marks it random, and so does a substitute for
        /// the fixed choice; random items get no magazine preferences in SpawnGun.
        /// </summary>
        private FVRObject Resolve(WeaponDef wd, out bool random)
        {
            random = false;
            FVRObject picked = Catalog != null ? Catalog.Pick(wd.Slot, RandomMode) : null;
            if (picked != null)
            {
                random = true;
                return picked;
            }
            picked = ResolveFixed(wd);
            if (Catalog != null)
            {
                FVRObject substitute = Catalog.PosedOrSubstitute(picked, wd.Slot);
                if (substitute != picked)
                {
                    random = true;
                    return substitute;
                }
            }
            return picked;
        }

        /// <summary>
        /// Tries the weapon's ids, then the best name match among firearms, or melee weapons for
        /// the axe, then the catalog default; null when nothing is found and no catalog is set.
        /// </summary>
        private FVRObject ResolveFixed(WeaponDef wd)
        {
            FVRObject found;
            foreach (string id in wd.Ids)
            {
                if (id.Trim().Length > 0 && IM.OD.TryGetValue(id.Trim(), out found) && found != null)
                {
                    return found;
                }
            }
            bool melee = wd.Slot == QuakeSlot.Axe;
            if (wd.SearchName.Length > 0)
            {
                FVRObject best = null;
                int bestScore = -1;
                foreach (KeyValuePair<string, FVRObject> entry in IM.OD)
                {
                    FVRObject candidate = entry.Value;
                    if (candidate == null)
                    {
                        continue;
                    }
                    if (candidate.Category != (melee ? FVRObject.ObjectCategory.MeleeWeapon : FVRObject.ObjectCategory.Firearm))
                    {
                        continue;
                    }
                    string text = (candidate.ItemID + " " + candidate.DisplayName).ToLowerInvariant();
                    if (!text.Contains(wd.SearchName.ToLowerInvariant()))
                    {
                        continue;
                    }
                    // Matching action adds 8, stock content 4, and a name without "short" 1, so 13
                    // is the best; only a strictly higher score replaces the current best, keeping
                    // the first found on ties.
                    int score = (candidate.TagFirearmAction == wd.PreferAction ? 8 : 0) + (candidate.IsModContent ? 0 : 4) + (!text.Contains("short") ? 1 : 0);
                    if (score > bestScore)
                    {
                        best = candidate;
                        bestScore = score;
                    }
                }
                if (best != null)
                {
                    return best;
                }
            }
            if (Catalog == null)
            {
                return null;
            }
            return Catalog.Default(wd.Slot);
        }

        /// <summary>
        /// Spawns the starting shotgun and, optionally, the axe in front of the player after one
        /// frame, so the player body exists. The shotgun goes into the right hand only when that
        /// hand is empty.
        /// </summary>
        private IEnumerator GiveStartingWeapons()
        {
            yield return null;
            Transform head = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.Head : null;
            if (head == null)
            {
                yield break;
            }
            // Starting items sit 0.4 m ahead in the head's level facing, the shotgun 0.3 m below
            // head height.
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            FVRPhysicalObject gun = null;
            yield return StartCoroutine(SpawnGun(Defs[QuakeSlot.Shotgun],
                head.position + forward * 0.4f - Vector3.up * 0.3f,
                Quaternion.LookRotation(forward),
                g => gun = g,
                false));
            _shotgun = gun as FVRFireArm;
            if (_shotgun != null)
            {
                _hadShotgun = true;
                _lastFirearm = _shotgun;
                _owned.Add(_shotgun);
                foreach (FVRViveHand hand in GM.CurrentMovementManager.Hands)
                {
                    if (hand != null && hand.IsThisTheRightHand && hand.CurrentInteractable == null)
                    {
                        hand.RetrieveObject(_shotgun);
                        break;
                    }
                }
            }
            if (GiveAxe)
            {
                FVRPhysicalObject axe = null;
                // The axe sits 0.3 m to the left, since the cross product of up and forward points
                // right, and 0.4 m down.
                yield return StartCoroutine(SpawnGun(Defs[QuakeSlot.Axe],
                    head.position + forward * 0.4f + Vector3.Cross(Vector3.up, forward) * -0.3f - Vector3.up * 0.4f,
                    Quaternion.LookRotation(forward),
                    g => axe = g,
                    false));
                if (axe != null)
                {
                    _owned.Add(axe);
                }
            }
            // Reads the shotgun's ObjectWrapper directly.
            Log.LogInfo("Quake start: " + (_shotgun != null ? _shotgun.ObjectWrapper.ItemID : "no shotgun") + ", " + Player.Ammo[0].ToString() + " shells.");
        }

        /// <summary>
        /// Resolves and spawns one weapon, reporting the item or null through done; callers only
        /// learn the result there. For firearms it records the ammo kind and slot and takes out any
        /// ammo, so every round comes from the pouch.
        /// </summary>
        private IEnumerator SpawnGun(WeaponDef wd, Vector3 pos, Quaternion rot, System.Action<FVRPhysicalObject> done, bool localOnly = false)
        {
            bool random;
            FVRObject obj = Resolve(wd, out random);
            if (obj == null)
            {
                Log.LogError(wd.Name + ": no H3VR item found (tried " + string.Join(", ", wd.Ids)
                    + (wd.SearchName.Length > 0 ? ", names containing '" + wd.SearchName + "'" : "")
                    + ", and the " + wd.Slot.ToString() + " pool).");
                done(null);
                yield break;
            }
            // Only fixed choices carry the weapon's magazine preferences; the cached magazine is
            // dropped so MagazineFor chooses again.
            if (!random && wd.MagazineIds.Length != 0)
            {
                _preferredMags[obj.ItemID] = wd.MagazineIds;
                _magByGun.Remove(obj.ItemID);
            }
            if (!random && wd.PreferredCapacity > 0)
            {
                _preferredCap[obj.ItemID] = wd.PreferredCapacity;
                _magByGun.Remove(obj.ItemID);
            }
            AnvilCallback<GameObject> load = obj.GetGameObjectAsync();
            yield return load;
            // The synchronous load is the fallback when the async load gave nothing.
            GameObject prefab = load.Result ?? obj.GetGameObject();
            if (prefab == null)
            {
                Log.LogError(obj.ItemID + " has no prefab.");
                done(null);
                yield break;
            }
            // The depth counter is raised only around Instantiate, and the finally block restores
            // it even when Instantiate throws.
            if (localOnly)
            {
                QuakeMultiplayer.LocalSpawnDepth++;
            }
            GameObject spawned;
            try
            {
                spawned = Instantiate(prefab, pos, rot);
            }
            finally
            {
                if (localOnly)
                {
                    QuakeMultiplayer.LocalSpawnDepth--;
                }
            }
            if (localOnly)
            {
                QuakeMultiplayer.LocalOnly.Add(spawned);
            }
            FVRPhysicalObject item = spawned.GetComponent<FVRPhysicalObject>();
            if (item == null)
            {
                Log.LogError(obj.ItemID + " is not a holdable item.");
                QuakeMultiplayer.Forget(spawned);
                Destroy(spawned);
                done(null);
                yield break;
            }
            // One frame passes before the firearm is touched, so its components have run their
            // setup.
            yield return null;
            FVRFireArm firearm = item as FVRFireArm;
            if (firearm != null)
            {
                SlotAmmo[firearm.RoundType] = wd.Ammo;
                GunSlots[firearm.GetInstanceID()] = wd.Slot;
                // Guns come empty: all ammo is drawn from the pouch.
                if (firearm.Magazine != null)
                {
                    if (firearm.Magazine.IsIntegrated)
                    {
                        firearm.Magazine.ForceEmpty();
                    }
                    else
                    {
                        FVRFireArmMagazine mag = firearm.Magazine;
                        // A detachable magazine is ejected and destroyed; a built-in one is just
                        // emptied.
                        firearm.EjectMag(false);
                        Destroy(mag.gameObject);
                    }
                }
                List<FVRFireArmChamber> chambers = firearm.GetChambers();
                if (chambers != null)
                {
                    foreach (FVRFireArmChamber chamber in chambers)
                    {
                        if (chamber != null && chamber.IsFull)
                        {
                            chamber.Unload();
                        }
                    }
                }
            }
            Log.LogInfo(wd.Name + " is " + obj.ItemID + " (\"" + obj.DisplayName + "\")"
                + (firearm != null ? ", using " + wd.Ammo.ToString() : "")
                + (random ? " (random)" : "") + ".");
            done(item);
        }

        /// <summary>
        /// Spawns a floating pickup for a level item, choosing the weapon by the item's weapon bit.
        /// Calls for an item with a live pickup or a spawn still loading are ignored, and spawning
        /// is local-only.
        /// </summary>
        public void SpawnWeapon(QItem item, Vector3 floor, float yawDeg)
        {
            WeaponDef wd = Defs[SlotOf(item.Def.WeaponBit)];
            foreach (WeaponPickup pickup in _weapons)
            {
                if (ReferenceEquals(pickup.Item, item) && pickup.Gun != null)
                {
                    return;
                }
            }
            if (_spawningFor.Contains(item))
            {
                return;
            }
            _spawningFor.Add(item);
            // Yaw in degrees turns into a level facing: 0 faces +X and 90 faces +Z.
            Vector3 facing = new Vector3(Mathf.Cos(yawDeg * Mathf.Deg2Rad), 0f, Mathf.Sin(yawDeg * Mathf.Deg2Rad));
            Quaternion rot = Quaternion.LookRotation(facing);
            Vector3 hover = floor + Vector3.up * HoverHeight;
            StartCoroutine(SpawnGun(wd, hover, rot, g =>
            {
                // The item is released from the loading set whether the spawn worked or not, so a
                // later call can try again.
                _spawningFor.Remove(item);
                if (g == null)
                {
                    return;
                }
                // A gun that finished loading after the level ended or after its item was taken is
                // discarded.
                if (World == null || item.Dead)
                {
                    QuakeMultiplayer.Forget(g.gameObject);
                    Destroy(g.gameObject);
                    return;
                }
                WeaponPickup pickup = new WeaponPickup
                {
                    Gun = g,
                    Item = item,
                    Name = wd.Name,
                    Hover = hover,
                    Lie = rot,
                    Phase = Random.value * 6.28f
                };
                pickup.LocalCenter = MeshCenter(g);
                pickup.Body = g.RootRigidbody != null ? g.RootRigidbody : g.GetComponent<Rigidbody>();
                if (pickup.Body != null)
                {
                    pickup.WasKinematic = pickup.Body.isKinematic;
                    pickup.HadGravity = pickup.Body.useGravity;
                    // The body is held kinematic without gravity while floating; the old settings
                    // are kept to restore on pickup.
                    pickup.Body.isKinematic = true;
                    pickup.Body.useGravity = false;
                }
                _weapons.Add(pickup);
                Float(pickup);
            }, true));
        }

        /// <summary>
        /// Walks backward so RemoveAt does not skip entries. Destroyed guns are dropped, free ones
        /// keep floating, and a gun now held or in a quickbelt slot is claimed.
        /// </summary>
        private void UpdateWeapons()
        {
            for (int i = _weapons.Count - 1; i >= 0; i--)
            {
                WeaponPickup pickup = _weapons[i];
                if (pickup.Gun == null)
                {
                    _weapons.RemoveAt(i);
                }
                else if (!pickup.Gun.IsHeld && pickup.Gun.QuickbeltSlot == null)
                {
                    Float(pickup);
                }
                else
                {
                    // Picked up: give the body back its physics and claim the item.
                    if (pickup.Body != null)
                    {
                        pickup.Body.isKinematic = pickup.WasKinematic;
                        pickup.Body.useGravity = pickup.HadGravity;
                    }
                    QuakeMultiplayer.Release(pickup.Gun.gameObject);
                    if (World != null)
                    {
                        // Tells the world the item was taken, so it can remove it and any game
                        // effect the pickup carries.
                        World.PickUp(pickup.Item);
                    }
                    if (pickup.Gun is FVRFireArm)
                    {
                        _lastFirearm = (FVRFireArm)pickup.Gun;
                    }
                    _owned.Add(pickup.Gun);
                    _levelGuns.Add(pickup.Gun);
                    _weapons.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Centre of the visible meshes in the gun's local space, so the floating gun spins around
        /// its looks rather than its pivot. Renderers more than 2 m away are skipped; a centre over
        /// 1 m from the pivot, or no renderer, gives zero.
        /// </summary>
        private static Vector3 MeshCenter(FVRPhysicalObject g)
        {
            Transform root = g.transform;
            bool any = false;
            Bounds bounds = default(Bounds);
            foreach (Renderer renderer in g.GetComponentsInChildren<Renderer>())
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                Bounds rendererBounds = renderer.bounds;
                if (rendererBounds.size.sqrMagnitude <= 0f)
                {
                    continue;
                }
                if ((rendererBounds.center - root.position).sqrMagnitude > 4f)
                {
                    continue;
                }
                if (any)
                {
                    bounds.Encapsulate(rendererBounds);
                }
                else
                {
                    bounds = rendererBounds;
                    any = true;
                }
            }
            if (!any)
            {
                return Vector3.zero;
            }
            Vector3 center = root.InverseTransformPoint(bounds.center);
            if (center.sqrMagnitude > 1f)
            {
                return Vector3.zero;
            }
            return center;
        }

        private void Float(WeaponPickup pickup)
        {
            // Phase times 57.3 turns radians to degrees, so the phase offsets the spin angle as
            // well as the bob.
            Quaternion rotation = Quaternion.AngleAxis(Time.time * SpinDegreesPerSecond + pickup.Phase * 57.3f, Vector3.up) * pickup.Lie;
            // Bobs 0.04 m up and down, about once every 3.1 s, and shifts back by the scaled
            // rotated centre so the mesh centre stays on the hover point.
            Vector3 position = pickup.Hover + Vector3.up * (Mathf.Sin(Time.time * 2f + pickup.Phase) * BobMeters)
                - rotation * Vector3.Scale(pickup.LocalCenter, pickup.Gun.transform.lossyScale);
            pickup.Gun.transform.SetPositionAndRotation(position, rotation);
            // A body that is not kinematic has its velocity cleared so physics does not drift it
            // between frames.
            if (pickup.Body != null && !pickup.Body.isKinematic)
            {
                pickup.Body.velocity = Vector3.zero;
                pickup.Body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Destroys floating pickups nobody holds and forgets pending spawns, so a spawn finishing
        /// later finds no world and discards its gun.
        /// </summary>
        private void DestroyUnclaimedWeapons()
        {
            _spawningFor.Clear();
            foreach (WeaponPickup pickup in _weapons)
            {
                if (pickup.Gun != null && !pickup.Gun.IsHeld)
                {
                    QuakeMultiplayer.Forget(pickup.Gun.gameObject);
                    Destroy(pickup.Gun.gameObject);
                }
            }
            _weapons.Clear();
        }

        /// <summary>
        /// One slot's weapon settings; array fields default to empty so loops and Length checks
        /// need no null test.
        /// </summary>
        public sealed class WeaponDef
        {
            public QuakeSlot Slot;
            public string Name;
            public FVRObject.OTagFirearmAction PreferAction;
            public QAmmo Ammo;
            public int PreferredCapacity;
            public string[] Ids = new string[0];
            public string SearchName = "";
            public string[] MagazineIds = new string[0];
        }

        /// <summary>
        /// A floating pickup: its gun and level item, hover point and resting rotation, mesh
        /// centre, phase, and the body's physics settings to restore on pickup.
        /// </summary>
        private sealed class WeaponPickup
        {
            public FVRPhysicalObject Gun;
            public QItem Item;
            public string Name;
            public Vector3 Hover;
            public Quaternion Lie;
            public Vector3 LocalCenter;
            public float Phase;
            public Rigidbody Body;
            public bool WasKinematic;
            public bool HadGravity;
        }
    }
}
