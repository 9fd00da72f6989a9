// Stand-in for the Unity 5.6 engine, which can't be had here: the frame loop, time, input, coroutines and scenes.
// Host is the one entry the host's side (the example, the tests) drives; it runs the engine messages in Unity's order.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<KeyValuePair<float, Object>> Pending = new List<KeyValuePair<float, Object>>();
        static float _fixedLeft;

        /// <summary>One engine frame: Start, FixedUpdate, Update, coroutines, LateUpdate, then end-of-frame destroys.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Input.Down = Input.Pressed;
            Input.Pressed = new HashSet<KeyCode>();
            foreach (Behaviour b in Behaviours())
                if (b is MonoBehaviour && !b.Started && b.isActiveAndEnabled) { b.Started = true; b.Message("Start"); }
            _fixedLeft += deltaTime;
            Time.deltaTime = Time.fixedDeltaTime;
            for (; _fixedLeft >= Time.fixedDeltaTime * 0.999f; _fixedLeft -= Time.fixedDeltaTime)
                Send("FixedUpdate");
            Time.deltaTime = deltaTime;
            Send("Update");
            foreach (Behaviour b in Behaviours()) if (b.isActiveAndEnabled) b.Tick(deltaTime);
            Coroutine.Tick();
            Send("LateUpdate");
            foreach (var p in Pending.ToArray())
                if (p.Key <= Time.time + 1e-5f) { Pending.Remove(p); p.Value.Kill(); }
            Object.Live.RemoveAll(o => o.Dead);
            Input.Down.Clear();
        }

        static Behaviour[] Behaviours()
        {
            var l = new List<Behaviour>();
            foreach (Object o in Object.Live) { var b = o as Behaviour; if (b != null && !b.Dead) l.Add(b); }
            return l.ToArray();
        }
        static void Send(string msg)
        {
            foreach (Behaviour b in Behaviours())
                if (b.Started && b.isActiveAndEnabled) b.Message(msg);
        }

        /// <summary>Runs frames of deltaTime until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            float end = Time.time + seconds - deltaTime * 0.001f;
            while (Time.time < end) Frame(deltaTime);
        }

        /// <summary>The key reads as pressed (GetKeyDown, GetKey, anyKeyDown) during the next frame.</summary>
        public static void PressKey(KeyCode key) { Input.Pressed.Add(key); }

        /// <summary>Makes the named scene the active one and raises SceneManager.sceneLoaded.</summary>
        public static void LoadScene(string name)
        {
            SceneManager.Active = new Scene { name = name };
            if (SceneManager.Loaded != null) SceneManager.Loaded(SceneManager.Active, LoadSceneMode.Single);
        }

        /// <summary>Destroys every live object and starts time, input, scene and coroutines afresh.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject && ((GameObject)o).transform.parent == null) o.Kill();
            foreach (Object o in Object.Live) o.Dead = true;
            Object.Live.Clear();
            Pending.Clear();
            Coroutine.Running.Clear();
            Time.time = Time.deltaTime = 0; Time.frameCount = 0; _fixedLeft = 0;
            Input.Pressed.Clear(); Input.Down.Clear();
            SceneManager.Active = new Scene { name = SceneManager.FirstScene };
            SceneManager.Loaded = null;
            AI.NavMesh.Datas.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// unscaledTime and realtimeSinceStartup follow the frame clock, so they stand still
        /// between frames, while Unity's realtimeSinceStartup is wall-clock time.
        /// </summary>
        public static float unscaledTime { get { return time; } }
        public static float realtimeSinceStartup { get { return time; } }
        public static float fixedDeltaTime { get; set; }
        internal static int frameCount;
        static Time() { fixedDeltaTime = 0.02f; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> Pressed = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
        /// <summary>
        /// GetKey acts like GetKeyDown, true only during the frame after PressKey, while Unity's
        /// GetKey stays true on every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) { return Down.Contains(key); }
        public static bool anyKeyDown { get { return Down.Count > 0; } }
    }

    /// <summary>
    /// Only these two keys exist, with the numbers Unity gives them.
    /// </summary>
    public enum KeyCode { Space = 32, F9 = 290 }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Only isDone exists here; Unity's AsyncOperation also has progress and
        /// allowSceneActivation.
        /// </summary>
        public bool isDone { get; internal set; }
    }

    /// <summary>A running coroutine; resumed once per frame after Update when what it yielded is ready.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        readonly MonoBehaviour _owner;
        readonly IEnumerator _routine;
        internal bool Done;
        object _wait;
        float _until;
        int _frame = -1;
        Coroutine _waiter;

        Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _routine = routine; }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Running.Add(c);
            c.Step();
            return c;
        }
        internal static void StopAll(MonoBehaviour owner) { foreach (Coroutine c in Running) if (c._owner == (object)owner) c.Done = true; }

        void Step()
        {
            _frame = Time.frameCount;
            bool more = false;
            if (!_owner.Dead && _owner.gameObject.activeInHierarchy)
            {
                try { more = _routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (!more) { Finish(); return; }
            _wait = _routine.Current;
            if (_wait is WaitForSeconds) _until = Time.time + ((WaitForSeconds)_wait).Seconds;
            // a yielded IEnumerator (a WWW or other custom instruction too) runs as a nested coroutine
            if (_wait is IEnumerator) _wait = Start(_owner, (IEnumerator)_wait);
            Coroutine child = _wait as Coroutine;
            if (child != null && !child.Done) child._waiter = this;
        }

        void Finish()
        {
            Done = true;
            Coroutine w = _waiter;
            _waiter = null;
            // the waiting parent goes on in the same frame its child ends
            if (w != null && !w.Done && w._wait == (object)this) w.Step();
        }

        bool Ready
        {
            get
            {
                if (_wait is WaitForSeconds) return Time.time >= _until - 1e-5f;
                if (_wait is Coroutine) return ((Coroutine)_wait).Done;
                if (_wait is AsyncOperation) return ((AsyncOperation)_wait).isDone;
                return true;
            }
        }

        internal static void Tick()
        {
            foreach (Coroutine c in Running.ToArray())
                if (!c.Done && c._frame != Time.frameCount && c.Ready) c.Step();
            Running.RemoveAll(c => c.Done);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        /// <summary>
        /// A scene here has a name and nothing else, unlike Unity's Scene, which also has
        /// buildIndex, path and isLoaded.
        /// </summary>
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal const string FirstScene = "MainMenu3";
        internal static Scene Active = new Scene { name = FirstScene };
        internal static UnityAction<Scene, LoadSceneMode> Loaded;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded { add { Loaded += value; } remove { Loaded -= value; } }
        public static Scene GetActiveScene() { return Active; }
    }
}
