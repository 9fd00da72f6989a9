// Stand-in for the game's own code (H3VR, Assembly-CSharp), which can't be had here: the item database.
// Empty until the host registers items: IM.OD maps item ids to FVRObjects, each naming the prefab it spawns.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    /// <summary>The item manager: every item by id, magazines by type, items by category, spawner entries by id.</summary>
    public class IM : ManagerSingleton<IM>
    {
        public static Dictionary<string, FVRObject> OD = new Dictionary<string, FVRObject>();
        public static Dictionary<FireArmMagazineType, List<FVRObject>> CompatMags = new Dictionary<FireArmMagazineType, List<FVRObject>>();
        public static Dictionary<string, ItemSpawnerID> SpawnerIDs = new Dictionary<string, ItemSpawnerID>();
        public Dictionary<FVRObject.ObjectCategory, List<FVRObject>> odicTagCategory = new Dictionary<FVRObject.ObjectCategory, List<FVRObject>>();

        public static ItemSpawnerID GetSpawnerID(string id)
        {
            ItemSpawnerID s;
            return id != null && SpawnerIDs.TryGetValue(id, out s) ? s : null;
        }
    }

    /// <summary>An item's description and tags; GetGameObject gives the prefab the host registered.</summary>
    public class FVRObject
    {
        public enum ObjectCategory { Uncategorized, Firearm, Magazine, Cartridge, MeleeWeapon }
        public enum OTagSet { Real, GroundedFictional, SciFiFictional, Meme, MeatFortress, Holiday, TNH, NonCombat, Sulfur }
        public enum OTagFirearmAction { None, PumpAction, BreakAction, Automatic }
        public enum OTagFirearmFiringMode { FullAuto }
        public enum OTagFirearmRoundPower { None, Pistol, Shotgun, Intermediate, FullPower, Ordnance }
        public enum OTagFirearmSize { None, Pocket, Pistol, FullSize, Bulky, Oversize }
        public enum OTagMeleeStyle { None, Shield }

        public string ItemID = "";
        public string DisplayName = "";
        public ObjectCategory Category;
        public bool IsModContent;
        public GameObject Prefab;

        public FireArmRoundType RoundType;
        public FireArmMagazineType MagazineType;
        public FireArmClipType ClipType;
        public int MagazineCapacity;
        public List<FVRObject> CompatibleMagazines = new List<FVRObject>();
        public List<FVRObject> CompatibleClips = new List<FVRObject>();
        public List<FVRObject> CompatibleSpeedLoaders = new List<FVRObject>();

        public OTagSet TagSet;
        public OTagFirearmAction TagFirearmAction;
        public List<OTagFirearmFiringMode> TagFirearmFiringModes = new List<OTagFirearmFiringMode>();
        public OTagFirearmRoundPower TagFirearmRoundPower;
        public OTagFirearmSize TagFirearmSize;
        public OTagMeleeStyle TagMeleeStyle;

        public GameObject GetGameObject() { return Prefab; }

        public AnvilCallback<GameObject> GetGameObjectAsync() { return new AnvilCallback<GameObject> { Result = Prefab }; }
    }

    /// <summary>An asset load a coroutine can wait on; the stand-in's loads are done at once.</summary>
    public class AnvilCallback<T> : CustomYieldInstruction
    {
        public T Result;
        public override bool keepWaiting { get { return false; } }
    }

    /// <summary>An item spawner entry: the main item and the ones it comes with.</summary>
    public class ItemSpawnerID
    {
        public FVRObject MainObject;
        public ItemSpawnerID[] Secondaries = new ItemSpawnerID[0];
        public List<string> Secondaries_ByStringID = new List<string>();
    }

    /// <summary>A table of items: the listed ids, or every item of its category when it lists none.</summary>
    public class ObjectTableDef : ScriptableObject
    {
        public FVRObject.ObjectCategory Category;
        public List<string> IDOverride = new List<string>();
    }

    public class ObjectTable
    {
        public List<FVRObject> Objs = new List<FVRObject>();

        public void Initialize(ObjectTableDef def)
        {
            Objs.Clear();
            foreach (FVRObject o in IM.OD.Values)
                if (def.IDOverride.Count > 0 ? def.IDOverride.Contains(o.ItemID) : o.Category == def.Category) Objs.Add(o);
        }
    }

    public class EquipmentPoolDef
    {
        public class PoolEntry
        {
            public ObjectTableDef TableDef;
        }

        public List<PoolEntry> Entries = new List<PoolEntry>();
    }

    /// <summary>A Take and Hold character: its loadout slots and equipment pool.</summary>
    public class TNH_CharacterDef : ScriptableObject
    {
        public class LoadoutEntry
        {
            public List<ObjectTableDef> TableDefs = new List<ObjectTableDef>();
            public List<FVRObject> ListOverride = new List<FVRObject>();
        }

        public string DisplayName;
        public string CharacterGroup;
        public string TableID;
        public bool Has_Weapon_Primary, Has_Weapon_Secondary, Has_Weapon_Tertiary;
        public bool Has_Item_Primary, Has_Item_Secondary, Has_Item_Tertiary;
        public LoadoutEntry Weapon_Primary, Weapon_Secondary, Weapon_Tertiary;
        public LoadoutEntry Item_Primary, Item_Secondary, Item_Tertiary;
        public EquipmentPoolDef EquipmentPool;
    }
}

namespace FistVR.Ugc
{
    /// <summary>Workshop content: the items the host added, once ready.</summary>
    public static class UgcManager
    {
        public enum ReadyStateEnum { Ready }

        public static ReadyStateEnum State = ReadyStateEnum.Ready;
        public static List<object> Items = new List<object>();

        public static IEnumerable<T> GetAllItems<T>()
        {
            foreach (object o in Items)
                if (o is T) yield return (T)o;
        }
    }
}
