// Stand-in for the Unity 5.6 engine, which can't be had here: objects, game objects and components.
// Keeps every live object in a list; Destroy marks objects dead at the end of the frame (then they compare equal to null).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int _nextId;
        readonly int _id = ++_nextId;
        string _name = "";
        internal bool Dead;

        public Object() { Live.Add(this); }

        public string name
        {
            get { GameObject g = Owner(); return g != null ? g._name : _name; }
            set { GameObject g = Owner(); if (g != null) g._name = value; else _name = value; }
        }
        GameObject Owner()
        {
            Component c = this as Component;
            return c != null ? c._go : this as GameObject;
        }
        public int GetInstanceID() { return _id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool Gone(Object o) { return (object)o == null || o.Dead; }
        public static bool operator ==(Object a, Object b) { return Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Gone(o); }
        public override bool Equals(object o) { return o is Object && this == (Object)o; }
        public override int GetHashCode() { return _id; }

        public static void Destroy(Object o) { Destroy(o, 0f); }
        public static void Destroy(Object o, float delay) { if (!Gone(o)) Host.Pending.Add(new KeyValuePair<float, Object>(Time.time + delay, o)); }
        public static void DestroyImmediate(Object o) { if (!Gone(o)) o.Kill(); }
        /// <summary>
        /// Empty body in this stub; Unity marks the object to survive the next scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        // the object's own teardown; game objects and components override it
        internal virtual void Kill() { Dead = true; }

        public static T Instantiate<T>(T original) where T : Object
        {
            Transform t = original is GameObject ? ((GameObject)(Object)original).transform : ((Component)(Object)original).transform;
            return (T)Copier.Copy(original, t.position, t.rotation);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Copier.Copy(original, position, rotation); }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.FindAll(o => o is T && !o.Dead && (!(o is Component) || ((Component)o).gameObject.activeInHierarchy)).ConvertAll(o => (T)o).ToArray();
        }
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject { get { return _go; } }
        public Transform transform { get { return _go.transform; } }
        public T GetComponent<T>() { return _go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return _go.GetComponents<T>(); }
        public T[] GetComponentsInChildren<T>() { return _go.GetComponentsInChildren<T>(false); }

        internal override void Kill()
        {
            if (Dead) return;
            // Destroying a transform takes its whole game object down here, whereas Unity refuses
            // to destroy a transform component and logs an error.
            if (this is Transform) { _go.Kill(); return; }
            Behaviour b = this as Behaviour;
            if (b != null && b.isActiveAndEnabled) b.Message("OnDisable");
            if (b != null && b.Awoken) b.Message("OnDestroy");
            Dead = true;
            _go.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool Awoken, Started;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (Awoken && was != isActiveAndEnabled) Message(value ? "OnEnable" : "OnDisable");
            }
        }
        internal bool isActiveAndEnabled { get { return _enabled && !Dead && _go.activeInHierarchy; } }

        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        // calls the engine message (Awake, Update, ...) the component's class declares, if any
        internal void Message(string msg)
        {
            var key = new KeyValuePair<Type, string>(GetType(), msg);
            MethodInfo m;
            if (!Methods.TryGetValue(key, out m))
            {
                for (Type t = GetType(); m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(msg, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            // The method's return value is dropped, so an IEnumerator message such as Start never
            // runs any of its body here, while Unity starts it as a coroutine.
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal virtual void Tick(float dt) { }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Coroutine.Start(this, routine); }
        public void StopAllCoroutines() { Coroutine.StopAll(this); }
    }

    public sealed class GameObject : Object
    {
        internal string _name;
        internal readonly List<Component> Components = new List<Component>();
        readonly Transform _transform;
        bool _active = true;
        public int layer;

        public GameObject(string name)
        {
            _name = name;
            _transform = new Transform();
            _transform._go = this;
            Components.Add(_transform);
        }

        public Transform transform { get { return _transform; } }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && !Dead && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy); } }
        internal void SetActiveRaw(bool v) { _active = v; }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            var before = new List<Behaviour>();
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true)) if (b.isActiveAndEnabled) before.Add(b);
            _active = value;
            foreach (Behaviour b in GetComponentsInChildren<Behaviour>(true))
            {
                if (!b.Awoken && b.gameObject.activeInHierarchy) { b.Awoken = true; b.Message("Awake"); }
                bool now = b.isActiveAndEnabled;
                if (now != before.Contains(b)) b.Message(now ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>
        /// Only the text mesh case adds a required component in this stub, whereas Unity adds any
        /// component named by a RequireComponent attribute on the added type.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            // a text mesh is drawn by a mesh renderer, which Unity adds along with it
            if (typeof(T) == typeof(TextMesh) && GetComponent<MeshRenderer>() == null) AddComponent<MeshRenderer>();
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c._go = this;
            Components.Add(c);
            Behaviour b = c as Behaviour;
            if (b != null && activeInHierarchy)
            {
                b.Awoken = true;
                b.Message("Awake");
                if (b.isActiveAndEnabled) b.Message("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in Components) if (c is T && !c.Dead) return (T)(object)c; return default(T); }
        /// <summary>
        /// On an inactive game object this returns an empty array, because Collect stops at
        /// inactive objects, unlike Unity, whose GetComponents returns the components whatever the
        /// active state.
        /// </summary>
        public T[] GetComponents<T>() { var l = new List<T>(); Collect(l, false, true); return l.ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(l, includeInactive, false); return l.ToArray(); }
        void Collect<T>(List<T> l, bool inactive, bool self)
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (Component c in Components) if (c is T && !c.Dead) l.Add((T)(object)c);
            if (!self) foreach (Transform ch in _transform.Children.ToArray()) ch.gameObject.Collect(l, inactive, false);
        }

        internal override void Kill()
        {
            if (Dead) return;
            foreach (Transform ch in _transform.Children.ToArray()) ch.gameObject.Kill();
            foreach (Component c in Components.ToArray()) if (!(c is Transform)) c.Kill();
            Dead = true;
            _transform.Dead = true;
            if (_transform.parent != null) _transform.parent.Children.Remove(_transform);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh;
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Cube, Quad }

    // Instantiate: copies a game object (or a component's game object) with its children and components
    static class Copier
    {
        public static Object Copy(Object original, Vector3 position, Quaternion rotation)
        {
            GameObject src = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(src, null, map);
            copy._name = src._name + "(Clone)";
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.transform.localScale = src.transform.lossyScale;
            foreach (var kv in map)
                if (kv.Key is Component && !(kv.Key is Transform))
                {
                    CopyFields(kv.Key, kv.Value, map);
                    Behaviour b = kv.Value as Behaviour;
                    if (b != null) b.Awoken = b.Started = false;
                }
            // Awake and OnEnable run once the whole copy exists, as Unity does
            foreach (Behaviour b in copy.GetComponentsInChildren<Behaviour>(true))
                if (b.gameObject.activeInHierarchy) { b.Awoken = true; b.Message("Awake"); if (b.isActiveAndEnabled) b.Message("OnEnable"); }
            return original is GameObject ? copy : map[original];
        }

        static GameObject Clone(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src._name) { layer = src.layer };
            g.SetActiveRaw(src.activeSelf);
            map[src] = g; map[src.transform] = g.transform;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (Component c in src.Components)
            {
                if (c is Transform || c.Dead) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n._go = g;
                g.Components.Add(n);
                map[c] = n;
            }
            foreach (Transform ch in src.transform.Children) Clone(ch.gameObject, g.transform, map);
            return g;
        }

        // shallow copy of instance fields; references to parts of the original point at the copy's parts
        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied, private and unserialized ones too, and lists or
            // arrays end up shared with the original, unlike Unity, which copies only serialized
            // fields and gives the copy its own arrays and lists.
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Object) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(from);
                    Object uo = v as Object, m;
                    if (uo != null && map.TryGetValue(uo, out m)) v = m;
                    f.SetValue(to, v);
                }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.FindAll(o => o is T && !o.Dead).ConvertAll(o => (T)o).ToArray(); }
        static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            Object o;
            // Gives a new empty object of the asked type, named after the path's file name,
            // instead of loading the real built-in asset as Unity does.
            if (!Builtin.TryGetValue(path, out o) || o.Dead) { o = (Object)Activator.CreateInstance(typeof(T), true); o.name = System.IO.Path.GetFileNameWithoutExtension(path); Builtin[path] = o; }
            return o as T;
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, which reads them from the
        /// project's layer settings.
        /// </summary>
        static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Environment" };
        public static int NameToLayer(string name) { return Array.IndexOf(Names, name); }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception e) { Console.Error.WriteLine(e); }
    }
}
