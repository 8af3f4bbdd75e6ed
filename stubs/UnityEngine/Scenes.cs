// Stand-in for UnityEngine.SceneManagement: scenes loaded by name, built by the stand-in game through StandInHost.SceneBuilder (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct SceneHandle : IEquatable<SceneHandle>
    {
        internal int m_value;
        public static explicit operator int(SceneHandle h) => h.m_value;
        public static explicit operator SceneHandle(int v) => new SceneHandle { m_value = v };
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_value == b.m_value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_value != b.m_value;
        public bool Equals(SceneHandle o) => m_value == o.m_value;
        public override bool Equals(object o) => o is SceneHandle h && h.m_value == m_value;
        public override int GetHashCode() => m_value;
        public override string ToString() => m_value.ToString();
    }

    // A scene is its handle; each load makes a new handle, so a reload of the same level has another one.
    public struct Scene : IEquatable<Scene>
    {
        readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        public SceneHandle handle => (SceneHandle)m_handle;
        public string name => SceneManager.s_names.TryGetValue(m_handle, out var n) ? n : null;
        public bool IsValid() => SceneManager.s_names.ContainsKey(m_handle);
        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
        public bool Equals(Scene o) => m_handle == o.m_handle;
        public override bool Equals(object o) => o is Scene s && s.m_handle == m_handle;
        public override int GetHashCode() => m_handle;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();   // loaded scenes by handle
        internal const int DontDestroyScene = -1;
        static int s_nextHandle = 1;
        static int s_active;

        static SceneManager()
        {
            s_names[DontDestroyScene] = "DontDestroyOnLoad";
            s_active = s_nextHandle++;
            s_names[s_active] = "Startup";
        }
        internal static int ActiveHandle => s_active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene(s_active);

        // Single: the objects of the loaded scenes go (not DontDestroyOnLoad ones), the new scene becomes active and the
        // stand-in game builds it; Additive: the new scene is built beside the active one.
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        // the build index is the position in StandInHost.LoadableScenes
        public static void LoadScene(int sceneBuildIndex) =>
            LoadScene(StandInHost.LoadableScenes != null && sceneBuildIndex >= 0 && sceneBuildIndex < StandInHost.LoadableScenes.Count ? StandInHost.LoadableScenes[sceneBuildIndex] : "Scene" + sceneBuildIndex);
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            Scene old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
                foreach (int h in new List<int>(s_names.Keys))
                {
                    if (h == DontDestroyScene) continue;
                    foreach (var g in GameObject.s_all.ToArray())
                        if (g.m_sceneHandle == h && g.m_transform.m_parent == null) Object.DestroyNow(g);
                    s_names.Remove(h);
                }
            int handle = s_nextHandle++;
            s_names[handle] = sceneName;
            int previous = s_active;
            s_active = handle;            // objects built by the scene builder belong to the new scene
            try { StandInHost.SceneBuilder?.Invoke(sceneName); }
            catch (Exception e) { Debug.LogException(e); }
            if (mode == LoadSceneMode.Single) Raise(activeSceneChanged, d => d(old, new Scene(handle)));
            else s_active = previous;
            Raise(sceneLoaded, d => d(new Scene(handle), mode));
        }
        // each handler runs on its own; an exception is logged, as Unity does
        static void Raise<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (T d in handlers.GetInvocationList())
            {
                try { call(d); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // done at the start of the next frame; the operation reports isDone afterwards
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            Runtime.s_frameStart.Add(() => { LoadScene(sceneName, mode); op.Complete(); });
            return op;
        }
    }
}
