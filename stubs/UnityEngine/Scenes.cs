// Stand-in for UnityEngine.SceneManagement: scenes loaded by name, built by the stand-in game through StandInHost.SceneBuilder (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }
    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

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

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_handle;
        internal Scene(int handle) { m_handle = handle; }
        SceneManager.SceneData Data => SceneManager.s_scenes.TryGetValue(m_handle, out var d) ? d : null;
        public SceneHandle handle => (SceneHandle)m_handle;
        public string name { get => Data?.name; set { if (Data != null) Data.name = value; } }
        public string path => Data == null ? null : "Assets/Scenes/" + Data.name + ".unity";
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.loaded;
        public bool isDirty => false;
        public bool isSubScene => false;
        public bool IsValid() => Data != null;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            int h = m_handle;
            return GameObject.s_all.Where(g => !g.m_destroyed && g.m_sceneHandle == h && g.m_transform.m_parent == null).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_handle == b.m_handle;
        public static bool operator !=(Scene a, Scene b) => a.m_handle != b.m_handle;
        public bool Equals(Scene o) => m_handle == o.m_handle;
        public override bool Equals(object o) => o is Scene s && s.m_handle == m_handle;
        public override int GetHashCode() => m_handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public string name; public int buildIndex; public bool loaded; }
        internal static readonly Dictionary<int, SceneData> s_scenes = new Dictionary<int, SceneData>();
        internal const int DontDestroyScene = -1;
        static int s_nextHandle = 1;
        static int s_active;
        static readonly List<int> s_loaded = new List<int>();

        static SceneManager()
        {
            s_scenes[DontDestroyScene] = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, loaded = true };
            s_active = NewScene("Startup");
        }
        internal static int ActiveHandle => s_active;
        static int NewScene(string name)
        {
            int h = s_nextHandle++;
            s_scenes[h] = new SceneData { name = name, buildIndex = BuildIndexOf(name), loaded = true };
            s_loaded.Add(h);
            return h;
        }
        internal static int BuildIndexOf(string name) => StandInHost.LoadableScenes == null ? -1 : StandInHost.LoadableScenes.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        static string NameOf(int buildIndex) => StandInHost.LoadableScenes != null && buildIndex >= 0 && buildIndex < StandInHost.LoadableScenes.Count ? StandInHost.LoadableScenes[buildIndex] : "Scene" + buildIndex;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => s_loaded.Count;
        public static int sceneCountInBuildSettings => StandInHost.LoadableScenes?.Count ?? 0;
        public static Scene GetActiveScene() => new Scene(s_active);
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            var old = GetActiveScene();
            s_active = (int)scene.handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(s_loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(s_loaded.FirstOrDefault(h => string.Equals(s_scenes[h].name, name, StringComparison.OrdinalIgnoreCase)));
        public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(s_loaded.FirstOrDefault(h => s_scenes[h].buildIndex == buildIndex));
        public static Scene CreateScene(string sceneName) => new Scene(NewScene(sceneName));

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOf(sceneBuildIndex), mode);
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) { LoadScene(sceneName, parameters.loadSceneMode); return GetActiveScene(); }
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }
            Scene old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
                foreach (int h in s_loaded.ToArray()) UnloadNow(h);
            int handle = NewScene(sceneName);
            Scene scene = new Scene(handle);
            if (mode == LoadSceneMode.Single || s_active == 0 || !s_scenes.ContainsKey(s_active))
            {
                s_active = handle;
                Time.s_levelLoadTime = Time.time;
            }
            int prevActive = s_active;
            s_active = handle;            // objects built by the scene builder belong to the new scene
            try { StandInHost.SceneBuilder?.Invoke(sceneName); }
            catch (Exception e) { Debug.LogException(e); }
            s_active = mode == LoadSceneMode.Single ? handle : prevActive;
            if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, scene);
            sceneLoaded?.Invoke(scene, mode);
        }
        static void UnloadNow(int h)
        {
            if (!s_scenes.TryGetValue(h, out var data) || h == DontDestroyScene) return;
            foreach (var root in new Scene(h).GetRootGameObjects()) Object.DestroyNow(root);
            data.loaded = false;
            s_loaded.Remove(h);
            sceneUnloaded?.Invoke(new Scene(h));
            s_scenes.Remove(h);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOf(sceneBuildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(NameOf(sceneBuildIndex), mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            void Load()
            {
                if (!op.allowSceneActivation) { op.m_progress = 0.9f; Runtime.s_frameStart.Add(Load); return; }
                LoadScene(sceneName, mode);
                op.Complete();
            }
            Runtime.s_frameStart.Add(Load);
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            int h = (int)scene.handle;
            Runtime.s_frameStart.Add(() => { UnloadNow(h); if (s_active == h) s_active = s_loaded.FirstOrDefault(); op.Complete(); });
            return op;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent == null) go.SetSceneRecursive((int)scene.handle);
        }
    }

    public static class SceneUtility
    {
        public static int GetBuildIndexByScenePath(string scenePath) => SceneManager.BuildIndexOf(System.IO.Path.GetFileNameWithoutExtension(scenePath));
        public static string GetScenePathByBuildIndex(int buildIndex) =>
            StandInHost.LoadableScenes != null && buildIndex >= 0 && buildIndex < StandInHost.LoadableScenes.Count ? "Assets/Scenes/" + StandInHost.LoadableScenes[buildIndex] + ".unity" : "";
    }
}
