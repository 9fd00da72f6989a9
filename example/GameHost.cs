// The host's part, and no more: what BepInEx and the game do around the plug-in. It sets BepInEx's paths,
// builds the scene the game would have (a floor, the player's rig, scene settings, the few items the default
// weapon settings name), adds the plug-in as BepInEx's chainloader does, and presses the tablet's and the wrist
// menu's buttons by their labels. The tests use it too.
using System;
using System.Collections;
using System.IO;
using BepInEx;
using FistVR;
using UnityEngine;

namespace QuakeLoader.Example
{
    public static class GameHost
    {
        public static FVRPlayerBody Body;
        public static FVRViveHand Left, Right;

        /// <summary>Sets the paths to folder/BepInEx/config, builds the scene and adds the plug-in.</summary>
        public static Plugin Start(string folder)
        {
            // A relative folder resolves against the current directory, so the default "run" from
            // Program gives <current directory>/run/BepInEx/config. The folder is created here,
            // before the plug-in is added at the end of Start.
            Paths.ConfigPath = Path.Combine(Path.Combine(Path.GetFullPath(folder), "BepInEx"), "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The scene is loaded first, so everything BuildScene and RegisterItems create
            // afterwards lives in the loaded scene.
            Host.LoadScene("MainMenu3");
            BuildScene();
            RegisterItems();
            var manager = new GameObject("BepInEx_Manager");
            // DontDestroyOnLoad keeps the manager object, and the plug-in on it, alive through
            // later scene loads.
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Unity runs Awake as soon as a component is added to an active object, so the config
            // path, the scene and the registered items must all exist before this line.
            return manager.AddComponent<Plugin>();
        }

        /// <summary>The game's scene: a floor, the player's rig with head and hands, the managers and settings.</summary>
        public static void BuildScene()
        {
            var floor = new GameObject("Floor");
            // A 200 by 1 by 200 box centred at y = -0.5 puts its top face at y = 0, where the
            // rig's origin, the player's feet, stands.
            floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            new GameObject("GameManager").AddComponent<GM>();
            // The same scene-settings component is reachable both from its own object and from
            // GM.CurrentSceneSettings.
            GM.CurrentSceneSettings = new GameObject("SceneSettings").AddComponent<FVRSceneSettings>();
            var rig = new GameObject("[CameraRig]");
            var mm = rig.AddComponent<FVRMovementManager>();
            Body = rig.AddComponent<FVRPlayerBody>();
            var head = new GameObject("Head").transform;
            head.SetParent(rig.transform, false);
            // The head sits 1.7 units above the rig origin, so head and feet heights differ by 1.7
            // when Program reports them.
            head.localPosition = new Vector3(0f, 1.7f, 0f);
            Body.Head = head;
            Left = Hand(rig.transform, "Controller (left)", false);
            Right = Hand(rig.transform, "Controller (right)", true);
            // Each hand is linked to the other, so code starting from either hand can reach its
            // pair.
            Left.OtherHand = Right;
            Right.OtherHand = Left;
            // The movement manager's hand list is ordered left, then right.
            mm.Hands = new[] { Left, Right };
            // The body, movement manager and rig root set here are what Program reads through GM
            // for movement and "where".
            GM.CurrentPlayerBody = Body;
            GM.CurrentMovementManager = mm;
            GM.CurrentPlayerRoot = rig.transform;
        }

        /// <summary>
        /// Each hand is a child of the rig at 1.2 up and 0.3 forward, and 0.25 to the side: x =
        /// +0.25 when right is true, -0.25 otherwise.
        /// </summary>
        static FVRViveHand Hand(Transform rig, string name, bool right)
        {
            var go = new GameObject(name);
            go.transform.SetParent(rig, false);
            go.transform.localPosition = new Vector3(right ? 0.25f : -0.25f, 1.2f, 0.3f);
            var hand = go.AddComponent<FVRViveHand>();
            hand.IsThisTheRightHand = right;
            return hand;
        }

        /// <summary>Where the prefabs sit: an inactive holder keeps them out of play, as the game's assets are, while
        /// they stay active themselves, so their copies (Instantiate) come out active.</summary>
        static Transform Prefabs
        {
            // The holder is built once, on first access, which is the first Round call in
            // RegisterItems. Each later prefab is parented under the same inactive holder.
            get { if (_prefabs == null) { _prefabs = new GameObject("Prefabs").transform; _prefabs.gameObject.SetActive(false); } return _prefabs; }
        }
        static Transform _prefabs;

        /// <summary>The items the default weapon settings name or search for, with their magazines and rounds.</summary>
        public static void RegisterItems()
        {
            // Each of the six round types used by the guns below gets one round prefab and one
            // display-data entry keyed by that type.
            Round("Shell_12g", FireArmRoundType.a12g_Shotgun, FireArmRoundClass.Buckshot);
            Round("Round_792x33Kurz", FireArmRoundType.a792_33_Kurz, FireArmRoundClass.FMJ);
            Round("Round_792", FireArmRoundType.a792_57_Mauser, FireArmRoundClass.FMJ);
            Round("Grenade_40mm", FireArmRoundType.a40_46_Grenade, FireArmRoundClass.HE);
            Round("Rocket_RPG7", FireArmRoundType.aRPG7Rocket, FireArmRoundClass.HE);
            Round("Round_762x51", FireArmRoundType.a762_51_Nato, FireArmRoundClass.FMJ);
            // The last argument is the chamber count: the break-action shorty gets 2 chambers and
            // every other gun gets 1. A null magazine means the gun takes no magazine.
            Gun("I37Shorty", "Ithaca 37 Shorty", FireArmRoundType.a12g_Shotgun, FVRObject.OTagFirearmAction.PumpAction, null, 1);
            Gun("BreakActionShorty", "Break Action Shorty", FireArmRoundType.a12g_Shotgun, FVRObject.OTagFirearmAction.BreakAction, null, 2);
            Gun("MauserAssaultCarbine", "Mauser Assault Carbine", FireArmRoundType.a792_57_Mauser, FVRObject.OTagFirearmAction.Automatic,
                Magazine("MagazineMauser20Rnd", FireArmMagazineType.mMauserCarbine, FireArmRoundType.a792_57_Mauser, 20), 1);
            Gun("StG44", "StG 44", FireArmRoundType.a792_33_Kurz, FVRObject.OTagFirearmAction.Automatic,
                Magazine("StG44_Magazine", FireArmMagazineType.mStG44, FireArmRoundType.a792_33_Kurz, 30), 1);
            Gun("M79", "M79", FireArmRoundType.a40_46_Grenade, FVRObject.OTagFirearmAction.BreakAction, null, 1);
            Gun("RPG7", "RPG-7", FireArmRoundType.aRPG7Rocket, FVRObject.OTagFirearmAction.None, null, 1);
            Gun("M134", "M134 Minigun", FireArmRoundType.a762_51_Nato, FVRObject.OTagFirearmAction.Automatic, null, 1);
            // The axe is the only item without a round type or magazine. It gets a plain
            // physical-object component and the melee category.
            var axe = new GameObject("FireAxe");
            axe.transform.SetParent(Prefabs, false);
            axe.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.8f, 0.1f);
            axe.AddComponent<FVRPhysicalObject>().ObjectWrapper = Register("FireAxe", "Fire Axe", FVRObject.ObjectCategory.MeleeWeapon, axe);
        }

        static FVRObject Register(string id, string name, FVRObject.ObjectCategory cat, GameObject prefab)
        {
            // Every item gets the Real tag set. The wrapper is returned so that each caller can
            // set its component's ObjectWrapper back to it, linking prefab and wrapper both ways.
            var o = new FVRObject { ItemID = id, DisplayName = name, Category = cat, Prefab = prefab, TagSet = FVRObject.OTagSet.Real };
            // The item is stored under its id, so the same string is both the registry key and the
            // prefab's name.
            IM.OD[id] = o;
            return o;
        }

        static FVRObject Round(string id, FireArmRoundType type, FireArmRoundClass cls)
        {
            var go = new GameObject(id);
            go.transform.SetParent(Prefabs, false);
            var r = go.AddComponent<FVRFireArmRound>();
            r.RoundType = type;
            r.RoundClass = cls;
            // A round uses its id as its display name too.
            var o = Register(id, id, FVRObject.ObjectCategory.Cartridge, go);
            o.RoundType = type;
            r.ObjectWrapper = o;
            // The display data holds a single class entry, pointing the round type and class at
            // this round's wrapper.
            AM.SRoundDisplayDataDic[type] = new FVRFireArmRoundDisplayData
            {
                Classes = new[] { new FVRFireArmRoundDisplayData.DisplayDataClass { Class = cls, ObjectID = o } },
            };
            return o;
        }

        static FVRObject Magazine(string id, FireArmMagazineType type, FireArmRoundType round, int capacity)
        {
            var go = new GameObject(id);
            go.transform.SetParent(Prefabs, false);
            var m = go.AddComponent<FVRFireArmMagazine>();
            m.RoundType = round;
            // Capacity and round count are both set to capacity, so every magazine prefab starts
            // full: for example, 30 of 30 for the StG44 magazine.
            m.m_capacity = capacity;
            m.m_numRounds = capacity;
            var o = Register(id, id, FVRObject.ObjectCategory.Magazine, go);
            o.MagazineType = type;
            o.RoundType = round;
            o.MagazineCapacity = capacity;
            m.ObjectWrapper = o;
            return o;
        }

        static void Gun(string id, string name, FireArmRoundType round, FVRObject.OTagFirearmAction action, FVRObject mag, int chambers)
        {
            var go = new GameObject(id);
            go.transform.SetParent(Prefabs, false);
            // The collider is 0.05 by 0.15 by 0.5, long along local z, and the muzzle sits 0.3
            // forward along that same axis.
            go.AddComponent<BoxCollider>().size = new Vector3(0.05f, 0.15f, 0.5f);
            var gun = go.AddComponent<FVRFireArm>();
            gun.RoundType = round;
            var muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(go.transform, false);
            muzzle.localPosition = new Vector3(0f, 0f, 0.3f);
            gun.MuzzlePos = muzzle;
            for (int i = 0; i < chambers; i++)
            {
                // Each chamber is created at the scene root and then re-parented with
                // worldPositionStays false. It therefore lands at the gun's local origin and takes
                // the gun's round type.
                var ch = new GameObject("Chamber").AddComponent<FVRFireArmChamber>();
                ch.transform.SetParent(go.transform, false);
                ch.RoundType = round;
            }
            var o = Register(id, name, FVRObject.ObjectCategory.Firearm, go);
            o.RoundType = round;
            o.TagFirearmAction = action;
            if (mag != null)
            {
                // The magazine's type is copied to both the gun component and the gun's wrapper,
                // and its capacity is copied to the wrapper, so both sides agree with the
                // compatible magazine.
                gun.MagazineType = o.MagazineType = mag.MagazineType;
                o.CompatibleMagazines.Add(mag);
                o.MagazineCapacity = mag.MagazineCapacity;
            }
            gun.ObjectWrapper = o;
        }

        /// <summary>Presses the tablet button whose label starts with the text, through the sections the tablet shows.</summary>
        public static string Tablet(string label)
        {
            // The sections come from AppDomain data under a string key rather than from a typed
            // reference. Each entry is an object[]: section name, a label getter and a press
            // action taking the button index. If the key is absent, the result is null.
            var sections = AppDomain.CurrentDomain.GetData("LionLoader.Sections.v1") as ArrayList;
            if (sections != null)
                foreach (object[] sec in sections)
                {
                    // Labels are fetched fresh for every call, so a press matches the labels the
                    // section shows now.
                    string[] labels = ((Func<string[]>)sec[1])();
                    for (int i = 0; i < labels.Length; i++)
                        if (labels[i].StartsWith(label, StringComparison.OrdinalIgnoreCase))
                        {
                            ((Action<int>)sec[2])(i);
                            // The result names the pressed button as "Section / Label". Null means
                            // nothing matched.
                            return (string)sec[0] + " / " + labels[i];
                        }
                }
            return null;
        }

        /// <summary>Every tablet section with its button labels, one line each.</summary>
        public static string TabletText()
        {
            // With no sections registered, the text stays empty.
            var text = "";
            var sections = AppDomain.CurrentDomain.GetData("LionLoader.Sections.v1") as ArrayList;
            if (sections != null)
                foreach (object[] sec in sections)
                    text += (string)sec[0] + ": " + string.Join(" | ", ((Func<string[]>)sec[1])()) + "\n";
            return text;
        }

        /// <summary>Presses a wrist menu button by its label.</summary>
        public static bool Wrist(string label)
        {
            foreach (var sec in Sodalite.Api.WristMenuAPI.Sections)
                foreach (var b in sec.Buttons)
                    if (b.Text.Equals(label, StringComparison.OrdinalIgnoreCase)) { b.Click(); return true; }
            return false;
        }
    }
}
