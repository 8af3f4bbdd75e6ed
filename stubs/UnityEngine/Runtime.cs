// Stand-in for Unity's player loop: lifecycle calls, coroutines, timers, Time and the host controls (StandInHost) (see README.md, "Stand-ins").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_until) return true;
                m_until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_p;
        public WaitUntil(Func<bool> predicate) { m_p = predicate; }
        public override bool keepWaiting => !m_p();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_p;
        public WaitWhile(Func<bool> predicate) { m_p = predicate; }
        public override bool keepWaiting => m_p();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal Func<bool> m_wait;
        internal int m_minFrame;
        internal bool m_endOfFrame, m_done;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_done;
        public bool isDone { get { if (!m_done) Poll(); return m_done; } }
        internal virtual void Poll() { }
        internal void Complete() => m_done = true;
    }

    public static class Time
    {
        internal static float s_time, s_unscaledTime, s_delta = 1f / 60f, s_unscaledDelta = 1f / 60f, s_realtime;
        internal static int s_frame;
        public static float time => s_time;
        public static float unscaledTime => s_unscaledTime;
        public static float deltaTime => s_delta;
        public static float unscaledDeltaTime => s_unscaledDelta;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => s_frame;
        /// <summary>
        /// This clock advances by the Step argument, not by wall-clock time, so
        /// WaitForSecondsRealtime waits simulated seconds; Unity reports real elapsed time here.
        /// </summary>
        public static float realtimeSinceStartup => s_realtime;
    }

    // Host-facing controls of the stand-in engine (the host program and tests drive the frame loop through this class).
    public static class StandInHost
    {
        public static Action<string> SceneBuilder;
        public static List<string> OpenedUrls = new List<string>();
        public static bool QuitRequested;
        public static string TypedText;
        public static string PersistentDataPath;
        public static int ScreenWidth = 1920, ScreenHeight = 1080;
        public static Vector3 MousePosition;
        public static List<string> LoadableScenes;          // scenes in the build (index = build index); null = any name loads
        public static readonly Dictionary<string, Object> Resources = new Dictionary<string, Object>();  // Resources.Load paths

        // a prefab-like GameObject: in no scene, never active in the hierarchy, found by Resources.FindObjectsOfTypeAll, cloned by Instantiate
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            var go = new GameObject(name, true);
            s_prefabs.Add(go);
            foreach (var t in components) go.AddComponent(t);
            return go;
        }
        internal static readonly List<GameObject> s_prefabs = new List<GameObject>();
        internal static IEnumerable<Object> PrefabObjects(Type type)
        {
            foreach (var p in s_prefabs)
                foreach (var g in p.SelfAndDescendants())
                {
                    if (type.IsInstanceOfType(g)) yield return g;
                    foreach (var c in g.m_components) if (type.IsInstanceOfType(c)) yield return c;
                }
        }

        internal static readonly HashSet<KeyCode> s_pressedNext = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        internal static readonly List<string> s_guiClicksNext = new List<string>();
        internal static readonly List<string> s_guiClicks = new List<string>();

        public static void PressKey(KeyCode key) => s_pressedNext.Add(key);
        // what the IMGUI calls drew in the last frame's Repaint pass, in order: labels as they are, buttons as [text], text fields as <text|>
        public static IReadOnlyList<string> GuiTexts => GUI.s_lastDrawn;
        // an IMGUI button (GUI.Button / GUILayout.Button) whose text equals label returns true during the next Step
        public static void ClickGuiButton(string label) => s_guiClicksNext.Add(label);
        public static bool IsKeyDownThisFrame(KeyCode key) => s_down.Contains(key);
        public static bool IsKeyHeld(KeyCode key) => s_down.Contains(key);
        public static bool IsKeyUpThisFrame(KeyCode key) => s_up.Contains(key);

        // when true, Step lasts at least deltaTime of wall-clock time, so background work (file writes, HTTP) keeps pace with frames
        public static bool RealTime;
        static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();
        static double s_nextFrameAt;
        public static void Step(float deltaTime = 1f / 60f)
        {
            if (RealTime)
            {
                double now = s_clock.Elapsed.TotalSeconds;
                if (now < s_nextFrameAt) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(s_nextFrameAt - now));
                s_nextFrameAt = Math.Max(now, s_nextFrameAt) + deltaTime;
            }
            Runtime.Step(deltaTime);
        }
    }

    // Like Unity's UnitySynchronizationContext: continuations of awaits begun on the main thread run there during the frame loop.
    internal sealed class MainThreadContext : System.Threading.SynchronizationContext
    {
        readonly System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)> m_queue = new System.Collections.Concurrent.ConcurrentQueue<(System.Threading.SendOrPostCallback, object)>();
        internal int m_mainThread = Environment.CurrentManagedThreadId;
        public override void Post(System.Threading.SendOrPostCallback d, object state) => m_queue.Enqueue((d, state));
        public override void Send(System.Threading.SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == m_mainThread) { d(state); return; }
            using var done = new System.Threading.ManualResetEventSlim();
            m_queue.Enqueue((o => { try { d(o); } finally { done.Set(); } }, state));
            done.Wait();
        }
        public override System.Threading.SynchronizationContext CreateCopy() => this;
        internal void Execute()
        {
            int n = m_queue.Count;
            for (int i = 0; i < n && m_queue.TryDequeue(out var w); i++)
            {
                try { w.Item1(w.Item2); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    internal static class Runtime
    {
        internal static readonly MainThreadContext s_context = new MainThreadContext();
        internal static void EnsureContext()
        {
            if (System.Threading.SynchronizationContext.Current != s_context)
            {
                s_context.m_mainThread = Environment.CurrentManagedThreadId;
                System.Threading.SynchronizationContext.SetSynchronizationContext(s_context);
            }
        }
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<(float at, Action action)> s_timers = new List<(float, Action)>();
        internal static readonly List<Action> s_frameStart = new List<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        // ---- reflection calls ----
        // lifecycle messages: a parameterless method of that name (any visibility) on the class or its bases, called through its
        // MethodInfo so that Harmony patches on it run; an exception is logged, as Unity does
        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(type, name)] = m;
        }
        internal static void Invoke(object target, string name)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb && !mb.m_destroyed && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        // ---- lifecycle ----
        internal static void ComponentAdded(Component c)
        {
            EnsureContext();
            if (!(c is MonoBehaviour mb)) { if (c is Behaviour b0 && b0.m_enabled && c.gameObject.activeInHierarchy) b0.m_enabledRunning = true; return; }
            if (!s_behaviours.Contains(mb)) s_behaviours.Add(mb);
            if (!mb.gameObject.activeInHierarchy) return;
            Awake(mb);
            if (mb.m_enabled && !mb.m_destroyed && mb.gameObject.activeInHierarchy) EnableBehaviour(mb);
        }
        static void Awake(MonoBehaviour mb)
        {
            if (mb.m_awoken) return;
            mb.m_awoken = true;
            Invoke(mb, "Awake");
        }
        internal static bool IsEnabledRunning(Behaviour b) => b.m_enabledRunning;
        internal static void EnableBehaviour(Behaviour b)
        {
            if (b is MonoBehaviour mb) Awake(mb);
            if (b.m_enabledRunning || b.m_destroyed || !b.m_enabled || !b.gameObject.activeInHierarchy) return;
            b.m_enabledRunning = true;
            if (b is MonoBehaviour m) Invoke(m, "OnEnable");
        }
        internal static void DisableBehaviour(Behaviour b)
        {
            if (!b.m_enabledRunning) return;
            b.m_enabledRunning = false;
            if (b is MonoBehaviour m) Invoke(m, "OnDisable");
        }
        internal static void DestroyBehaviour(MonoBehaviour mb)
        {
            s_behaviours.Remove(mb);
            if (mb.m_awoken) Invoke(mb, "OnDestroy");
        }
        internal static void ResetBehaviourState(Component c)
        {
            if (c is Behaviour b) { b.m_enabledRunning = false; }
            if (c is MonoBehaviour mb) { mb.m_awoken = false; mb.m_started = false; }
        }
        internal static void HierarchyActivationChanged(GameObject root, bool nowActive)
        {
            var objs = new List<GameObject>();
            void Collect(GameObject g) { objs.Add(g); foreach (var ch in g.m_transform.m_children.ToArray()) if (ch.m_gameObject.m_activeSelf) Collect(ch.m_gameObject); }
            Collect(root);
            foreach (var g in objs)
                foreach (var c in g.m_components.ToArray())
                {
                    if (c.m_destroyed || !(c is Behaviour b)) continue;
                    if (nowActive)
                    {
                        if (!g.activeInHierarchy) continue;
                        if (b is MonoBehaviour mb) { if (!s_behaviours.Contains(mb)) s_behaviours.Add(mb); Awake(mb); }
                        if (b.m_enabled) EnableBehaviour(b);
                    }
                    else DisableBehaviour(b);
                }
            if (!nowActive) foreach (var g in objs) StopCoroutinesOf(g);
        }
        // Instantiate's field copy: values and Object references as they are; UnityEvents start empty (runtime listeners are not
        // copied, as in Unity); lists/arrays and other plain serializable objects are copied so the clone does not share them.
        internal static void CopyFields(object from, object to)
        {
            for (var t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, CopyValue(f.GetValue(from), 0));
        }
        static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object CopyValue(object v, int depth)
        {
            // Beyond depth 4 a nested value is shared rather than copied; Unity's serializer
            // allows nested serializable classes down to a depth of 10.
            if (v == null || v is Object || v is string || v.GetType().IsValueType || depth > 4) return v;
            if (v is Events.UnityEventBase) return Activator.CreateInstance(v.GetType());
            if (v is Array a) { var c = (Array)a.Clone(); for (int i = 0; i < c.Length; i++) c.SetValue(CopyValue(c.GetValue(i), depth + 1), i); return c; }
            var type = v.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) l.Add(CopyValue(item, depth + 1));
                return l;
            }
            if (type.IsSerializable && !(v is Delegate) && !typeof(IEnumerable).IsAssignableFrom(type))
            {
                object c = s_memberwiseClone.Invoke(v, null);
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, CopyValue(f.GetValue(c), depth + 1));
                return c;
            }
            return v;
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator e)
        {
            var co = new Coroutine { m_owner = owner, m_root = e };
            co.m_stack.Push(e);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }
        static void Advance(Coroutine co)
        {
            while (co.m_stack.Count > 0 && !co.m_done)
            {
                var top = co.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); break; }
                if (co.m_done) return;
                if (!moved) { co.m_stack.Pop(); continue; }
                object cur = top.Current;
                co.m_minFrame = Time.frameCount + 1;
                switch (cur)
                {
                    case CustomYieldInstruction cy: co.m_wait = () => !cy.keepWaiting; co.m_minFrame = 0; return;
                    case IEnumerator ie: co.m_stack.Push(ie); continue;
                    case WaitForSeconds ws: { float until = Time.time + ws.m_Seconds; co.m_wait = () => Time.time >= until; return; }
                    case WaitForEndOfFrame _: co.m_endOfFrame = true; co.m_minFrame = 0; return;
                    case Coroutine c: co.m_wait = () => c.m_done; co.m_minFrame = 0; return;
                    case AsyncOperation op: co.m_wait = () => op.isDone; co.m_minFrame = 0; return;
                    default: return;
                }
            }
            Finish(co);
        }
        static void Finish(Coroutine co) { co.m_done = true; co.m_stack.Clear(); s_coroutines.Remove(co); }
        static void TickCoroutines(bool endOfFrame)
        {
            foreach (var co in s_coroutines.ToArray())
            {
                if (co.m_done || co.m_endOfFrame != endOfFrame || Time.frameCount < co.m_minFrame) continue;
                if (co.m_owner != null && co.m_owner.m_destroyed) { Finish(co); continue; }
                if (co.m_wait != null)
                {
                    bool ready;
                    try { ready = co.m_wait(); } catch (Exception ex) { Debug.LogException(ex); Finish(co); continue; }
                    if (!ready) continue;
                }
                co.m_wait = null; co.m_endOfFrame = false;
                Advance(co);
            }
        }
        internal static void StopCoroutine(Coroutine co) { if (co != null) Finish(co); }
        internal static void StopCoroutine(MonoBehaviour mb, IEnumerator e) { foreach (var co in s_coroutines.ToArray()) if (co.m_owner == (object)mb && co.m_root == e) Finish(co); }
        internal static void StopCoroutinesOf(MonoBehaviour mb) { foreach (var co in s_coroutines.ToArray()) if (co.m_owner == (object)mb) Finish(co); }
        internal static void StopCoroutinesOf(GameObject g) { foreach (var co in s_coroutines.ToArray()) if (co.m_owner is object o && ((MonoBehaviour)o).m_gameObject == (object)g) Finish(co); }

        // ---- timers (Destroy with a delay) ----
        internal static void Schedule(float at, Action a) => s_timers.Add((at, a));
        static void RunTimers()
        {
            foreach (var t in s_timers.ToArray())
            {
                if (t.at > Time.time) continue;
                s_timers.Remove(t);
                try { t.action(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- the frame ----
        static IEnumerable<MonoBehaviour> Running() => s_behaviours.ToArray().Where(b => !b.m_destroyed && b.m_enabledRunning);
        static void CallAll(string method) { foreach (var b in Running()) if (b.m_started && b.m_enabledRunning && !b.m_destroyed) Invoke(b, method); }
        internal static void Step(float dt)
        {
            Time.s_frame++;
            Time.s_unscaledDelta = dt;
            // deltaTime is dt times timeScale with no cap; Unity clamps a frame's deltaTime to
            // Time.maximumDeltaTime.
            Time.s_delta = dt * Time.timeScale;
            Time.s_unscaledTime += dt;
            Time.s_realtime += dt;
            Time.s_time += Time.s_delta;
            StandInHost.s_up.Clear();
            StandInHost.s_up.UnionWith(StandInHost.s_down);
            StandInHost.s_down.Clear();
            StandInHost.s_down.UnionWith(StandInHost.s_pressedNext);
            StandInHost.s_up.ExceptWith(StandInHost.s_down);
            StandInHost.s_pressedNext.Clear();
            StandInHost.s_guiClicks.Clear();
            StandInHost.s_guiClicks.AddRange(StandInHost.s_guiClicksNext);
            StandInHost.s_guiClicksNext.Clear();

            EnsureContext();
            foreach (var a in s_frameStart.ToArray()) { s_frameStart.Remove(a); try { a(); } catch (Exception e) { Debug.LogException(e); } }
            foreach (var b in Running())
                if (!b.m_started && b.m_enabledRunning && !b.m_destroyed) { b.m_started = true; Invoke(b, "Start"); }
            RunTimers();
            // FixedUpdate runs exactly once per Step, whatever dt is; Unity runs it zero or more
            // times per frame, as many times as Time.fixedDeltaTime fits into the elapsed time.
            CallAll("FixedUpdate");
            CallAll("Update");
            s_context.Execute();
            TickCoroutines(false);
            CallAll("LateUpdate");
            GUI.RunOnGUI(Running().Where(b => b.m_started && FindMethod(b.GetType(), "OnGUI") != null).ToList());
            TickCoroutines(true);
        }
        internal static void OnGUIOf(MonoBehaviour b) { if (!b.m_destroyed && b.m_enabledRunning) Invoke(b, "OnGUI"); }
        internal static void ApplicationQuit() { foreach (var b in Running()) Invoke(b, "OnApplicationQuit"); }
    }
}
