/*
 * Animates a mesh by swapping in whole UV arrays on a timer, lists the Take and Hold characters
 * that are loaded or downloaded and gathers each character's firearms and melee weapons, and
 * builds per-slot weapon pools that the random weapons modes pick from. WeaponCatalog fills its
 * pools lazily from the game's object index or, with a Character set, from that character's items
 * narrowed by a chain of fallback rules. Pools and the character's item list stay cached until
 * Reset, so changes to Character, PosedOnly, IncludeModded or AllowedSets only apply after it.
 * Per-game picks live until NewGame or Reset.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FistVR;
using FistVR.Ugc;
using HarmonyLib;
using UnityEngine;

namespace QuakeLoader.Unity
{
    /// <summary>
    /// Cycles a mesh's UVs through a set of frames, five frames a second.
    /// </summary>
    public sealed class TextureAnimator : MonoBehaviour
    {
        /// <summary>Animation frames per second.</summary>
        public const float FramesPerSecond = 5f;

        /// <summary>
        /// Play the frames after the primary ones instead of the primary ones, when there are any.
        /// </summary>
        public bool Alternate;

        /// <summary>
        /// Set only by Init; until then Update returns without doing anything.
        /// </summary>
        private Mesh _mesh;
        /// <summary>
        /// Each entry is a complete UV array that replaces mesh.uv. The primary frames come first
        /// and any secondary frames follow them.
        /// </summary>
        private Vector2[][] _frames;
        /// <summary>
        /// Number of leading frames that form the primary cycle; Init clamps it.
        /// </summary>
        private int _primary;
        /// <summary>
        /// Index of the frame last written. Starting at -1 makes the first Update always write.
        /// </summary>
        private int _shown = -1;

        /// <summary>Hand the animator the mesh and its frames.</summary>
        /// <param name="mesh">The mesh to rewrite the UVs of.</param>
        /// <param name="frames">One UV set per frame.</param>
        /// <param name="primary">How many of the frames count as primary ones.</param>
        public void Init(Mesh mesh, Vector2[][] frames, int primary)
        {
            _mesh = mesh;
            _frames = frames;
            // With at least one frame, this keeps the primary count between 1 and the frame count,
            // so the cycle length in Update is never zero. With 6 frames, primary 0 becomes 1 and
            // primary 9 becomes 6.
            _primary = Mathf.Clamp(primary, 1, frames.Length);
            // Shows a frame at once rather than on the next Unity frame.
            Update();
        }

        private void Update()
        {
            if (_mesh == null || _frames == null || _frames.Length == 0)
            {
                return;
            }
            // If Alternate is set but there are no secondary frames, the primary cycle plays
            // instead.
            int secondary = _frames.Length - _primary;
            int start = Alternate && secondary > 0 ? _primary : 0;
            int count = Alternate && secondary > 0 ? secondary : _primary;
            // The frame counter is truncated before the modulo and then offset. With 6 frames,
            // primary 4 and Time.time 1.3: 1.3 × 5 = 6.5 gives 6. With Alternate set, start is 4
            // and count is 2, so 6 % 2 = 0 shows frame 4. Without Alternate, 6 % 4 = 2 shows frame
            // 2.
            int which = start + (int)(Time.time * FramesPerSecond) % count;
            // Skips rewriting the mesh UVs on frames where the animation index has not moved.
            if (which == _shown)
            {
                return;
            }
            _shown = which;
            _mesh.uv = _frames[which];
        }
    }

    /// <summary>
    /// The Take and Hold characters the game knows about.
    /// </summary>
    public static class TnhCharacters
    {
        /// <summary>Every character the game knows about: downloaded ones and the ones that ship.</summary>
        public static List<TNH_CharacterDef> Installed()
        {
            // The set stops a character that is found by both lookups below from being listed
            // twice.
            var all = new List<TNH_CharacterDef>();
            var seen = new HashSet<TNH_CharacterDef>();
            try
            {
                // Downloaded content is queried only once the manager reports Ready. Any exception
                // skips it, and the loaded characters are still gathered.
                if (UgcManager.State == UgcManager.ReadyStateEnum.Ready)
                {
                    foreach (var ugc in UgcManager.GetAllItems<TNH_CharacterDef>())
                    {
                        if (ugc != null && seen.Add(ugc))
                        {
                            all.Add(ugc);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to whatever is already loaded.
            }
            try
            {
                // Resources.FindObjectsOfTypeAll returns every loaded instance, including assets
                // that are not in a scene.
                foreach (var c in Resources.FindObjectsOfTypeAll<TNH_CharacterDef>())
                {
                    if (c != null && seen.Add(c))
                    {
                        all.Add(c);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Unnamed characters are dropped, so Find and any list built from this never see them.
            all.RemoveAll(c => string.IsNullOrEmpty(c.DisplayName));
            // Sorted case-insensitively by display name, with ties broken by group, so characters
            // that share a name come out in group order.
            all.Sort((a, b) =>
            {
                int c = string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : string.Compare(a.CharacterGroup ?? "", b.CharacterGroup ?? "", StringComparison.OrdinalIgnoreCase);
            });
            return all;
        }

        /// <summary>The character with this display name, or null.</summary>
        public static TNH_CharacterDef Find(string name)
        {
            // Null or blank input becomes empty and returns null without scanning.
            name = (name ?? "").Trim();
            if (name.Length == 0)
            {
                return null;
            }
            // The list is rebuilt on every call; nothing here caches it.
            List<TNH_CharacterDef> all = Installed();
            // A display-name match is searched first across the whole list, so it beats a TableID
            // match even when that match sorts earlier. Among equal names, the first in sort order
            // wins.
            foreach (TNH_CharacterDef c in all)
            {
                if (string.Equals(c.DisplayName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }
            foreach (TNH_CharacterDef c in all)
            {
                if (string.Equals(c.TableID, name, StringComparison.OrdinalIgnoreCase))
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Every firearm and melee weapon the character can be spawned with: the six loadout
        /// entries' list overrides and table defs, then all equipment pool tables, sorted by item ID.
        /// </summary>
        public static List<FVRObject> Items(TNH_CharacterDef c, ManualLogSource log)
        {
            // Items are deduplicated by ItemID string, so the first object seen with an ID is
            // kept.
            var items = new List<FVRObject>();
            var ids = new HashSet<string>();
            int tables = 0;
            int failed = 0;
            // Accepts only firearms and melee weapons that have an ItemID; everything else from
            // the lists and tables is ignored.
            Action<FVRObject> add = o =>
            {
                if (o == null || string.IsNullOrEmpty(o.ItemID))
                {
                    return;
                }
                if (o.Category != FVRObject.ObjectCategory.Firearm && o.Category != FVRObject.ObjectCategory.MeleeWeapon)
                {
                    return;
                }
                if (ids.Add(o.ItemID))
                {
                    items.Add(o);
                }
            };
            // Counts every non-null table it attempts, including ones that throw. A failure is
            // counted and logged at debug level, and the tables after it are still read.
            Action<ObjectTableDef> addTable = def =>
            {
                if (def == null)
                {
                    return;
                }
                tables++;
                try
                {
                    var t = new ObjectTable();
                    t.Initialize(def);
                    if (t.Objs != null)
                    {
                        foreach (FVRObject o in t.Objs)
                        {
                            add(o);
                        }
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    if (log != null)
                    {
                        log.LogDebug("TNH table " + def.name + " of " + c.DisplayName + " failed to resolve: " + ex.Message);
                    }
                }
            };
            // An entry is used only when its Has flag is true; the override list is added before
            // its tables.
            Action<bool, TNH_CharacterDef.LoadoutEntry> addEntry = (has, e) =>
            {
                if (!has || e == null)
                {
                    return;
                }
                if (e.ListOverride != null)
                {
                    foreach (FVRObject o in e.ListOverride)
                    {
                        add(o);
                    }
                }
                if (e.TableDefs != null)
                {
                    foreach (ObjectTableDef d in e.TableDefs)
                    {
                        addTable(d);
                    }
                }
            };
            // The order here decides which duplicate object is kept, but the final sort makes the
            // output order independent of it.
            addEntry(c.Has_Weapon_Primary, c.Weapon_Primary);
            addEntry(c.Has_Weapon_Secondary, c.Weapon_Secondary);
            addEntry(c.Has_Weapon_Tertiary, c.Weapon_Tertiary);
            addEntry(c.Has_Item_Primary, c.Item_Primary);
            addEntry(c.Has_Item_Secondary, c.Item_Secondary);
            addEntry(c.Has_Item_Tertiary, c.Item_Tertiary);
            if (c.EquipmentPool != null && c.EquipmentPool.Entries != null)
            {
                foreach (EquipmentPoolDef.PoolEntry e in c.EquipmentPool.Entries)
                {
                    if (e != null)
                    {
                        addTable(e.TableDef);
                    }
                }
            }
            // Ordinal ItemID order makes the list the same every time for the same content.
            items.Sort((a, b) => string.Compare(a.ItemID, b.ItemID, StringComparison.Ordinal));
            if (log != null)
            {
                log.LogInfo("TNH character '" + c.DisplayName + "'" + (string.IsNullOrEmpty(c.CharacterGroup) ? "" : " (" + c.CharacterGroup + ")") + ": "
                            + items.Count + " firearms / melee weapons from " + tables + " object tables"
                            + (failed > 0 ? " (" + failed + " failed)" : "") + ".");
            }
            return items;
        }
    }

    /// <summary>
    /// Builds and picks the weapon pools the random weapons modes spawn from.
    /// </summary>
    public sealed class WeaponCatalog
    {
        /// <summary>Write the catalogue to the log while building it.</summary>
        public ManualLogSource Log;

        /// <summary>Also use content that comes from a mod or the Workshop.</summary>
        public bool IncludeModded;

        /// <summary>Which tag sets are allowed: real and grounded fictional weapons.</summary>
        public readonly HashSet<FVRObject.OTagSet> AllowedSets = new HashSet<FVRObject.OTagSet>
        {
            FVRObject.OTagSet.Real,
            FVRObject.OTagSet.GroundedFictional
        };

        /// <summary>
        /// Per-slot general pools, built on first request by Pool; cleared only by Reset.
        /// </summary>
        private readonly Dictionary<QuakeSlot, List<FVRObject>> _pools = new Dictionary<QuakeSlot, List<FVRObject>>();
        /// <summary>
        /// The remembered pick per slot, shared by the character path and the general path. It is
        /// cleared by both NewGame and Reset.
        /// </summary>
        private readonly Dictionary<QuakeSlot, FVRObject> _perGame = new Dictionary<QuakeSlot, FVRObject>();
        private readonly System.Random _rng = new System.Random();

        /// <summary>Forget all cached pools and picks.</summary>
        public void Reset()
        {
            // Clears the general and the character caches together, so the next request rebuilds
            // pools from the current settings.
            _pools.Clear();
            _perGame.Clear();
            _charItems = null;
            _charPools.Clear();
        }

        /// <summary>
        /// Only pick weapons that have PoseKit poses, and substitute a posed weapon for a fixed
        /// one that has none.
        /// </summary>
        public bool PosedOnly;

        /// <summary>The character whose weapons the picks are drawn from; null for none.</summary>
        public TNH_CharacterDef Character;

        /// <summary>
        /// Null means the character's items have not been gathered yet; CharacterPool fills this
        /// once.
        /// </summary>
        private List<FVRObject> _charItems;
        /// <summary>
        /// Per-slot pools drawn from the character's items; an empty pool is cached too.
        /// </summary>
        private readonly Dictionary<QuakeSlot, List<FVRObject>> _charPools = new Dictionary<QuakeSlot, List<FVRObject>>();

        /// <summary>
        /// Substitute a posed gun when the fixed pick for a slot has no PoseKit poses.
        /// </summary>
        /// <param name="fixedPick">The weapon the user fixed for the slot, or null.</param>
        /// <param name="slot">The slot being filled.</param>
        public FVRObject PosedOrSubstitute(FVRObject fixedPick, QuakeSlot slot)
        {
            // The fixed pick is returned unchanged unless posed-only is on and the pick is either
            // null or has no poses.
            if (!PosedOnly || (fixedPick != null && PoseKitPoses.HasPose(fixedPick)))
            {
                return fixedPick;
            }
            // The substitute is always drawn in PerGame mode, so a slot gets the same substitute
            // for the rest of the game.
            FVRObject sub = Pick(slot, RandomWeapons.PerGame);
            // Logs each item and slot pair once for the life of the catalog; a null fixed pick is
            // never logged.
            if (Log != null && sub != null && fixedPick != null && _logged.Add(fixedPick.ItemID + ">" + slot))
            {
                Log.LogInfo(fixedPick.ItemID + " has no PoseKit poses; using posed " + sub.ItemID + " for the " + slot + " slot.");
            }
            // When no posed weapon exists, the fixed pick is kept even though it has no poses.
            return sub ?? fixedPick;
        }

        /// <summary>
        /// Never cleared, not even by Reset.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>();

        /// <summary>Forget the per-game picks when a new game starts.</summary>
        public void NewGame()
        {
            _perGame.Clear();
        }

        /// <summary>Pick the random weapon for a slot according to the random weapons mode.</summary>
        /// <param name="slot">The slot being filled.</param>
        /// <param name="mode">The random weapons mode.</param>
        /// <returns>The object to spawn, or null when the pool is empty.</returns>
        public FVRObject Pick(QuakeSlot slot, RandomWeapons mode)
        {
            // With a character selected its own loadout comes first.
            if (Character != null)
            {
                // An empty character pool falls through to the general logic below.
                List<FVRObject> own = CharacterPool(slot);
                if (own.Count > 0)
                {
                    FVRObject chosen;
                    // With a character pool, every mode except PerPickup, including Off, reuses
                    // and stores a per-game pick. So Off still returns a character weapon.
                    if (mode != RandomWeapons.PerPickup && _perGame.TryGetValue(slot, out chosen) && chosen != null)
                    {
                        return chosen;
                    }
                    chosen = own[_rng.Next(own.Count)];
                    if (mode != RandomWeapons.PerPickup)
                    {
                        _perGame[slot] = chosen;
                    }
                    return chosen;
                }
            }
            // Off yields null only when no character pool applied.
            if (mode == RandomWeapons.Off)
            {
                return null;
            }
            FVRObject cached;
            // PerGame reuses the stored pick. Other modes, such as PerPickup, draw again on every
            // call.
            if (mode == RandomWeapons.PerGame && _perGame.TryGetValue(slot, out cached) && cached != null)
            {
                return cached;
            }
            List<FVRObject> pool = Pool(slot);
            if (pool.Count == 0)
            {
                return null;
            }
            FVRObject picked = pool[_rng.Next(pool.Count)];
            if (mode == RandomWeapons.PerGame)
            {
                _perGame[slot] = picked;
            }
            return picked;
        }

        /// <summary>The fallback weapon when the random pool for a slot is empty.</summary>
        /// <param name="slot">The slot being filled.</param>
        public FVRObject Default(QuakeSlot slot)
        {
            // Returns the first stock item in ItemID order, then the first item of any kind, then
            // null. It uses the same filtered and cached pool that Pick uses.
            List<FVRObject> pool = Pool(slot);
            // Prefer a stock gun over mod content.
            foreach (FVRObject o in pool)
            {
                if (!o.IsModContent)
                {
                    return o;
                }
            }
            return pool.Count > 0 ? pool[0] : null;
        }

        /// <summary>The candidate pool for a slot, filtered by source and role.</summary>
        public List<FVRObject> Pool(QuakeSlot slot)
        {
            List<FVRObject> pool;
            if (_pools.TryGetValue(slot, out pool))
            {
                return pool;
            }
            pool = new List<FVRObject>();
            // The Axe slot draws melee weapons; every other slot draws firearms.
            FVRObject.ObjectCategory want = slot == QuakeSlot.Axe ? FVRObject.ObjectCategory.MeleeWeapon : FVRObject.ObjectCategory.Firearm;
            IEnumerable<FVRObject> source = null;
            // Prefer the game's per-category index, falling back to every known object.
            try
            {
                // The game's index by category is tried first; an exception or an empty list
                // leaves source null.
                IM im = ManagerSingleton<IM>.Instance;
                List<FVRObject> byTag;
                if (im != null && im.odicTagCategory != null && im.odicTagCategory.TryGetValue(want, out byTag) && byTag != null && byTag.Count > 0)
                {
                    source = byTag;
                }
            }
            catch (Exception)
            {
            }
            if (source == null && IM.OD != null)
            {
                // Falls back to every object the game knows about; the category test below filters
                // these.
                source = IM.OD.Values;
            }
            var seen = new HashSet<string>();
            if (source != null)
            {
                foreach (FVRObject o in source)
                {
                    // The ID is marked as seen before the category test, so a later object with
                    // the same ID is skipped whatever its category.
                    if (o == null || !seen.Add(o.ItemID) || o.Category != want)
                    {
                        continue;
                    }
                    // Posed-only mode skips both the mod-content and the tag-set filters, leaving
                    // slot fit and poses as its only tests.
                    if (!PosedOnly && o.IsModContent && !IncludeModded)
                    {
                        continue;
                    }
                    if (!PosedOnly && !AllowedSets.Contains(o.TagSet))
                    {
                        continue;
                    }
                    if (!Fits(o, slot))
                    {
                        continue;
                    }
                    if (PosedOnly && !PoseKitPoses.HasPose(o))
                    {
                        continue;
                    }
                    pool.Add(o);
                }
            }
            // Ordinal ItemID order keeps Default and the logged sample stable.
            pool.Sort((a, b) => string.Compare(a.ItemID, b.ItemID, StringComparison.Ordinal));
            // Empty pools are cached too, so they are not rebuilt until Reset.
            _pools[slot] = pool;
            if (Log != null)
            {
                var sample = new List<string>();
                for (int i = 0; i < pool.Count && i < 10; i++)
                {
                    sample.Add(pool[i].ItemID);
                }
                Log.LogInfo(slot + " pool" + (PosedOnly ? " (posed only)" : "") + ": " + pool.Count + " (" + string.Join(", ", sample.ToArray()) + (pool.Count > 10 ? ", ..." : "") + ")");
                if (pool.Count == 0 && PosedOnly)
                {
                    // Says when a slot has nothing posed to spawn.
                    Log.LogWarning("No posed weapons for the " + slot + " slot; the usual gun is used.");
                }
            }
            return pool;
        }

        private static bool IsFirearm(FVRObject o)
        {
            return o.Category == FVRObject.ObjectCategory.Firearm;
        }

        private static bool IsShotgun(FVRObject o)
        {
            return IsFirearm(o) && o.TagFirearmRoundPower == FVRObject.OTagFirearmRoundPower.Shotgun;
        }

        private static bool IsOrdnance(FVRObject o)
        {
            return IsFirearm(o) && o.TagFirearmRoundPower == FVRObject.OTagFirearmRoundPower.Ordnance;
        }

        /// <summary>
        /// True for firearms that are larger than pistol or pocket size and fire neither shotgun
        /// nor ordnance rounds.
        /// </summary>
        private static bool IsLongGun(FVRObject o)
        {
            FVRObject.OTagFirearmRoundPower power = o.TagFirearmRoundPower;
            FVRObject.OTagFirearmSize size = o.TagFirearmSize;
            return IsFirearm(o)
                   && size != FVRObject.OTagFirearmSize.Pistol
                   && size != FVRObject.OTagFirearmSize.Pocket
                   && power != FVRObject.OTagFirearmRoundPower.Shotgun
                   && power != FVRObject.OTagFirearmRoundPower.Ordnance;
        }

        /// <summary>
        /// Pairs the slot's category with Fits, the same tests Pool applies apart from its source,
        /// mod, tag-set and pose filters.
        /// </summary>
        private static Func<FVRObject, bool> SlotRule(QuakeSlot s)
        {
            FVRObject.ObjectCategory want = s == QuakeSlot.Axe ? FVRObject.ObjectCategory.MeleeWeapon : FVRObject.ObjectCategory.Firearm;
            return o => o.Category == want && Fits(o, s);
        }

        /// <summary>One step of the fallback chain.</summary>
        private static KeyValuePair<string, Func<FVRObject, bool>> Step(string name, Func<FVRObject, bool> f)
        {
            return new KeyValuePair<string, Func<FVRObject, bool>>(name, f);
        }

        /// <summary>
        /// Yields the slot's own rule first and then looser rules. CharacterPool stops at the first
        /// step that matches anything. For example, Nailgun falls back to the SuperNailgun rule and
        /// then to any long gun. Axe has only its own rule.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Func<FVRObject, bool>>> CharacterFallbacks(QuakeSlot slot)
        {
            yield return Step(slot.ToString(), SlotRule(slot));
            switch (slot)
            {
                case QuakeSlot.Shotgun:
                case QuakeSlot.SuperShotgun:
                    yield return Step("any shotgun", IsShotgun);
                    break;
                case QuakeSlot.Nailgun:
                    yield return Step("SuperNailgun", SlotRule(QuakeSlot.SuperNailgun));
                    yield return Step("any rifle / SMG", IsLongGun);
                    break;
                case QuakeSlot.SuperNailgun:
                    yield return Step("Thunderbolt", SlotRule(QuakeSlot.Thunderbolt));
                    yield return Step("Nailgun", SlotRule(QuakeSlot.Nailgun));
                    yield return Step("any rifle / SMG", IsLongGun);
                    break;
                case QuakeSlot.Thunderbolt:
                    yield return Step("SuperNailgun", SlotRule(QuakeSlot.SuperNailgun));
                    yield return Step("any rifle / SMG", IsLongGun);
                    break;
                case QuakeSlot.GrenadeLauncher:
                case QuakeSlot.RocketLauncher:
                    yield return Step("any launcher", IsOrdnance);
                    break;
            }
        }

        /// <summary>
        /// Matched case-insensitively anywhere in the ItemID followed by the display name. Among
        /// ordnance weapons, a match sends an item to the rocket slot and no match sends it to the
        /// grenade slot.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RocketName = new System.Text.RegularExpressions.Regex(
            @"rocket|rpg|panzer|at4|law|bazooka|smaw|carl|gustav|stinger|javelin|m72|shrike",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        private static bool Has(List<FVRObject.OTagFirearmFiringMode> modes, FVRObject.OTagFirearmFiringMode m)
        {
            return modes != null && modes.Contains(m);
        }

        /// <summary>
        /// Checks only tags and names against the slot; callers check the category.
        /// </summary>
        private static bool Fits(FVRObject o, QuakeSlot slot)
        {
            FVRObject.OTagFirearmSize size = o.TagFirearmSize;
            FVRObject.OTagFirearmRoundPower power = o.TagFirearmRoundPower;
            bool auto = Has(o.TagFirearmFiringModes, FVRObject.OTagFirearmFiringMode.FullAuto);
            // Computed for every slot but used only by the two launcher cases.
            bool rocket = RocketName.IsMatch(o.ItemID + " " + o.DisplayName);
            switch (slot)
            {
                case QuakeSlot.Axe:
                    return o.TagMeleeStyle != FVRObject.OTagMeleeStyle.Shield;
                case QuakeSlot.Shotgun:
                    return power == FVRObject.OTagFirearmRoundPower.Shotgun
                           && o.TagFirearmAction != FVRObject.OTagFirearmAction.BreakAction;
                case QuakeSlot.SuperShotgun:
                    return power == FVRObject.OTagFirearmRoundPower.Shotgun
                           && o.TagFirearmAction == FVRObject.OTagFirearmAction.BreakAction;
                case QuakeSlot.Nailgun:
                    // A full-auto gun firing pistol rounds.
                    return auto && power == FVRObject.OTagFirearmRoundPower.Pistol;
                case QuakeSlot.SuperNailgun:
                    // Full-auto, intermediate or full-power rounds, and full-size or larger. A
                    // bulky or oversize gun can also satisfy Thunderbolt, so it can appear in both
                    // pools.
                    return auto
                           && (power == FVRObject.OTagFirearmRoundPower.Intermediate || power == FVRObject.OTagFirearmRoundPower.FullPower)
                           && (size == FVRObject.OTagFirearmSize.Bulky || size == FVRObject.OTagFirearmSize.Oversize || size == FVRObject.OTagFirearmSize.FullSize);
                case QuakeSlot.GrenadeLauncher:
                    return power == FVRObject.OTagFirearmRoundPower.Ordnance && !rocket;
                case QuakeSlot.RocketLauncher:
                    return power == FVRObject.OTagFirearmRoundPower.Ordnance && rocket;
                case QuakeSlot.Thunderbolt:
                    // A large automatic gun that does not fire ordnance.
                    return auto
                           && (size == FVRObject.OTagFirearmSize.Bulky || size == FVRObject.OTagFirearmSize.Oversize)
                           && power != FVRObject.OTagFirearmRoundPower.Ordnance;
            }
            // Slots not handled above fit nothing, so their pools stay empty.
            return false;
        }

        /// <summary>The candidate pool for a slot with a character selected.</summary>
        public List<FVRObject> CharacterPool(QuakeSlot slot)
        {
            List<FVRObject> pool;
            if (_charPools.TryGetValue(slot, out pool))
            {
                return pool;
            }
            // Gathered once for whichever Character is set at this moment; with none, an empty
            // list is used. After changing Character, Reset is needed for the new items to be
            // gathered.
            if (_charItems == null)
            {
                if (Character != null)
                {
                    _charItems = TnhCharacters.Items(Character, Log);
                }
                else
                {
                    _charItems = new List<FVRObject>();
                }
            }
            pool = new List<FVRObject>();
            string source = null;
            var fallbacks = CharacterFallbacks(slot);
            // The iterator is lazy, so later steps are evaluated only when every earlier one
            // matched nothing.
            foreach (KeyValuePair<string, Func<FVRObject, bool>> step in fallbacks)
            {
                foreach (FVRObject o in _charItems)
                {
                    if (!step.Value(o))
                    {
                        continue;
                    }
                    // The pose filter applies inside each step, so a step whose matches all lack
                    // poses falls through to the next step.
                    if (PosedOnly && !PoseKitPoses.HasPose(o))
                    {
                        continue;
                    }
                    pool.Add(o);
                }
                if (pool.Count > 0)
                {
                    source = step.Key;
                    break;
                }
            }
            // Cached even when empty, so the fallback chain runs once per slot until Reset.
            _charPools[slot] = pool;
            if (Log != null && Character != null)
            {
                var sample = new List<string>();
                for (int i = 0; i < pool.Count && i < 10; i++)
                {
                    sample.Add(pool[i].ItemID);
                }
                if (pool.Count > 0)
                {
                    Log.LogInfo("TNH '" + Character.DisplayName + "' " + slot + " pool (" + source + "): " + pool.Count
                                + " (" + string.Join(", ", sample.ToArray()) + (pool.Count > 10 ? ", ..." : "") + ")" + (PosedOnly ? ", posed only" : "") + ".");
                }
                else
                {
                    // Warns when the whole chain found nothing; Pick then falls back to the
                    // general pool.
                    Log.LogWarning("TNH '" + Character.DisplayName + "' has nothing for the " + slot + " slot" + (PosedOnly ? " with PoseKit poses" : "") + "; using the usual gun.");
                }
            }
            return pool;
        }
    }
}
