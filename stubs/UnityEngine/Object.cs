// Stand-in for UnityEngine's Object/GameObject/Component model (see README.md, "Stand-ins").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class Object
    {
        static int s_nextId;
        internal static readonly List<Object> s_assets = new List<Object>();
        readonly int m_id = --s_nextId;
        /// <summary>
        /// Destroying only sets this flag, so members of a destroyed object keep answering here
        /// (SetActive returns quietly, GetComponent returns null); in Unity most engine members of
        /// a destroyed object throw MissingReferenceException.
        /// </summary>
        internal bool m_destroyed;
        string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && m_destroyed);
        public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null), bn = ReferenceEquals(b, null);
            if (an && bn) return true;
            if (an) return !IsAlive(b);
            if (bn) return !IsAlive(a);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // ---- destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (t > 0f) { Runtime.Schedule(Time.time + t, () => DestroyNow(obj)); return; }
            // With no delay the object is torn down at once, so OnDisable and OnDestroy run inside
            // this call and the object compares equal to null right after it; Unity only marks it
            // and destroys it after the current Update loop, before rendering, so it still
            // compares unequal to null until then.
            DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                case Transform tr: Debug.LogError("Can't destroy Transform component of '" + tr.name + "'."); break;
                case Component c: c.DestroyComponent(); break;
                default: obj.m_destroyed = true; s_assets.Remove(obj); obj.OnDestroyAsset(); break;
            }
        }
        internal virtual void OnDestroyAsset() { }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is GameObject g ? g : (target as Component)?.gameObject;
            // Any object is carried over by moving its whole root hierarchy; Unity applies
            // DontDestroyOnLoad only to root GameObjects or to components on them, and for
            // anything else just logs a warning.
            if (go == null) return;
            go.transform.root.gameObject.SetSceneRecursive(SceneManager.DontDestroyScene);
        }

        // ---- instantiate ----
        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneObject(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneObject(original, parent, true, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, true, position, rotation);

        static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go)
            {
                GameObject c = go.CloneHierarchy(parent, worldStays);
                if (pos.HasValue) c.transform.position = pos.Value;
                if (rot.HasValue) c.transform.rotation = rot.Value;
                c.ActivateCloneTree();
                return c;
            }
            if (original is Component comp)
            {
                GameObject c = comp.gameObject.CloneHierarchy(parent, worldStays, out Dictionary<Object, Object> map);
                if (pos.HasValue) c.transform.position = pos.Value;
                if (rot.HasValue) c.transform.rotation = rot.Value;
                c.ActivateCloneTree();
                return map[comp];
            }
            // Other Objects, such as ScriptableObjects, get a shallow memberwise copy: lists,
            // arrays and other reference fields stay shared with the original, and the copy is not
            // added to s_assets, so the Find methods never return it; Unity's Instantiate builds
            // the copy from the serialized fields instead.
            Object copy = (Object)original.MemberwiseCloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal object MemberwiseCloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_destroyedCopyReset();
            return copy;
        }
        void m_destroyedCopyReset() { m_destroyed = false; typeof(Object).GetField("m_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, --s_nextId); }

        // ---- find ----
        internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type) || type == typeof(Object))
                foreach (var go in GameObject.s_all.ToArray())
                    if (!go.m_destroyed && go.m_sceneHandle != 0 && (includeInactive || go.activeInHierarchy)) yield return go;
            if (typeof(Component).IsAssignableFrom(type) || type.IsInterface || type == typeof(Object))
                foreach (var go in GameObject.s_all.ToArray())
                {
                    if (go.m_destroyed || go.m_sceneHandle == 0 || (!includeInactive && !go.activeInHierarchy)) continue;
                    foreach (var c in go.m_components.ToArray())
                        if (!c.m_destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            if (!typeof(Component).IsAssignableFrom(type) && !typeof(GameObject).IsAssignableFrom(type))
                foreach (var a in s_assets.ToArray())
                    if (!a.m_destroyed && type.IsInstanceOfType(a)) yield return a;
        }
        static Object[] Sorted(IEnumerable<Object> objs, FindObjectsSortMode mode) =>
            mode == FindObjectsSortMode.InstanceID ? objs.OrderBy(o => o.GetInstanceID()).ToArray() : objs.ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sorted(LiveObjects(typeof(T), false), sortMode).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Sorted(LiveObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include), sortMode).Cast<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => (T)LiveObjects(typeof(T), false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => (T)LiveObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);
        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => LiveObjects(typeof(T), false).Cast<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        protected ScriptableObject() { s_assets.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Runtime.Invoke(so, "Awake");
            Runtime.Invoke(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_sceneHandle;
        bool m_cloning;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false, null) { }
        public GameObject(string name, params Type[] components) : this(name, false, components) { }
        GameObject(string name, bool rect, Type[] components)
        {
            this.name = name;
            m_sceneHandle = SceneManager.ActiveHandle;
            s_all.Add(this);
            bool wantsRect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = wantsRect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(bool cloning) { m_cloning = true; s_all.Add(this); }
        internal GameObject(string name, bool prefab)
        {
            this.name = name; m_isPrefab = true; m_sceneHandle = 0;
            m_transform = new Transform { m_gameObject = this };
            m_components.Add(m_transform);
        }
        internal bool m_isPrefab;

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && !m_cloning && !m_isPrefab && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);
        /// <summary>
        /// Any int is stored as the layer; Unity logs an error for values outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and CompareTag is a plain string comparison; Unity
        /// throws when a tag that is not defined in the Tag Manager is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Scene scene => new Scene(m_sceneHandle);
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool nowActive = activeInHierarchy;
            if (wasActive != nowActive) Runtime.HierarchyActivationChanged(this, nowActive);
        }

        internal void SetSceneRecursive(int handle)
        {
            m_sceneHandle = handle;
            foreach (var c in m_transform.m_children) c.m_gameObject.SetSceneRecursive(handle);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) { ReplaceTransformWithRect(); return m_transform; }
                return m_transform;
            }
            foreach (var req in componentType.GetCustomAttributes<RequireComponent>(true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_gameObject = this;
            m_components.Add(c);
            Runtime.ComponentAdded(c);
            return c;
        }
        void ReplaceTransformWithRect()
        {
            var old = m_transform;
            var rt = new RectTransform { m_gameObject = this };
            rt.CopyFrom(old);
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (var ch in old.m_children) { ch.m_parent = rt; rt.m_children.Add(ch); }
            old.m_children.Clear(); old.m_parent = null; old.m_destroyed = true;
            m_components[0] = rt;
            m_transform = rt;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component[] GetComponents(Type type) => m_components.Where(c => !c.m_destroyed && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var ch in m_transform.m_children.ToArray())
                foreach (var g in ch.m_gameObject.SelfAndDescendants()) yield return g;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents(type)).ToArray();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        internal IEnumerable<GameObject> SelfAndAncestors() { for (var t = m_transform; t != null; t = t.m_parent) yield return t.m_gameObject; }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) =>
            SelfAndAncestors().Where(g => includeInactive || g.activeInHierarchy).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

        // ---- find ----
        public static GameObject Find(string name)
        {
            if (name != null && name.Contains('/'))
            {
                string path = name.TrimStart('/');
                string rootName = path.Split('/')[0];
                foreach (var g in s_all.ToArray())
                    if (!g.m_destroyed && g.activeInHierarchy && g.m_transform.m_parent == null && g.name == rootName)
                    {
                        var t = path.Length == rootName.Length ? g.m_transform : g.m_transform.Find(path.Substring(rootName.Length + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return s_all.FirstOrDefault(g => !g.m_destroyed && g.activeInHierarchy && g.name == name);
        }

        // ---- destroy / clone internals ----
        internal void DestroyGameObject()
        {
            if (m_destroyed) return;
            foreach (var ch in m_transform.m_children.ToArray()) ch.m_gameObject.DestroyGameObject();
            if (activeInHierarchy)
                foreach (var c in m_components.ToArray()) if (c is Behaviour b) Runtime.DisableBehaviour(b);
            Runtime.StopCoroutinesOf(this);
            foreach (var c in m_components.ToArray()) if (c is MonoBehaviour mb) Runtime.DestroyBehaviour(mb);
            if (m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            m_transform.m_parent = null;
            foreach (var c in m_components) c.m_destroyed = true;
            m_destroyed = true;
            s_all.Remove(this);
        }

        internal GameObject CloneHierarchy(Transform parent, bool worldStays) => CloneHierarchy(parent, worldStays, out _);
        internal GameObject CloneHierarchy(Transform parent, bool worldStays, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var clone = CloneNode(map);
            clone.name = name + "(Clone)";
            clone.m_sceneHandle = parent != null ? parent.gameObject.m_sceneHandle : SceneManager.ActiveHandle;
            foreach (var g in clone.SelfAndDescendants()) g.m_sceneHandle = clone.m_sceneHandle;
            if (parent != null) clone.m_transform.SetParent(parent, worldStays);
            foreach (var kv in map)
                if (kv.Value is Component c && !(c is Transform)) RemapFields(c, map);
            return clone;
        }
        GameObject CloneNode(Dictionary<Object, Object> map)
        {
            var g = new GameObject(true) { name = name, m_activeSelf = m_activeSelf, layer = layer, tag = tag, };
            map[this] = g;
            foreach (var c in m_components)
            {
                if (c.m_destroyed) continue;
                Component nc;
                if (c is Transform t)
                {
                    var nt = t is RectTransform ? new RectTransform() : new Transform();
                    nt.m_gameObject = g;
                    nt.CopyFrom(t);
                    g.m_transform = nt;
                    nc = nt;
                }
                else
                {
                    nc = (Component)Activator.CreateInstance(c.GetType(), true);
                    // Every instance field is copied, private and non-serialized ones included;
                    // Unity's Instantiate copies only serialized fields (public or marked
                    // [SerializeField]) and leaves the others as the new instance's constructor
                    // and field initializers set them.
                    Runtime.CopyFields(c, nc);
                    nc.m_gameObject = g;
                    nc.m_destroyed = false;
                    Runtime.ResetBehaviourState(nc);
                }
                g.m_components.Add(nc);
                map[c] = nc;
            }
            foreach (var ch in m_transform.m_children)
            {
                var cg = ch.m_gameObject.CloneNode(map);
                cg.m_transform.m_parent = g.m_transform;
                g.m_transform.m_children.Add(cg.m_transform);
            }
            return g;
        }
        /// <summary>
        /// Only references held directly in a field, or as items of a list or array field, are
        /// redirected into the clone; references inside nested serializable objects keep pointing
        /// at the original hierarchy, whereas Unity remaps references at any depth of the
        /// serialized data.
        /// </summary>
        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object val = f.GetValue(c);
                    if (val is Object v) { if (map.TryGetValue(v, out var nv)) f.SetValue(c, nv); }
                    else if (val is System.Collections.IList list && !(val is Array arr && arr.IsReadOnly))
                        for (int i = 0; i < list.Count; i++)
                            if (list[i] is Object o && map.TryGetValue(o, out var no)) list[i] = no;
                }
        }
        internal void ActivateCloneTree()
        {
            var all = SelfAndDescendants().ToList();
            foreach (var g in all) g.m_cloning = false;
            foreach (var g in all)
                foreach (var c in g.m_components.ToArray()) Runtime.ComponentAdded(c);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component[] GetComponents(Type type) => m_gameObject.GetComponents(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public Component GetComponentInChildren(Type t) => m_gameObject.GetComponentInChildren(t);
        public Component GetComponentInChildren(Type t, bool includeInactive) => m_gameObject.GetComponentInChildren(t, includeInactive);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component GetComponentInParent(Type t) => m_gameObject.GetComponentInParent(t);
        public Component GetComponentInParent(Type t, bool includeInactive) => m_gameObject.GetComponentInParent(t, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is Behaviour b) Runtime.DisableBehaviour(b);
            if (this is MonoBehaviour mb) { Runtime.StopCoroutinesOf(mb); Runtime.DestroyBehaviour(mb); }
            m_gameObject?.m_components.Remove(this);
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true, m_enabledRunning;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy) return;
                if (value) Runtime.EnableBehaviour(this); else Runtime.DisableBehaviour(this);
            }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && Runtime.IsEnabledRunning(this);
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Runtime.StartCoroutine(this, routine);
        }
        public void StopCoroutine(Coroutine routine) => Runtime.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Runtime.StopCoroutine(this, routine);
        public void StopAllCoroutines() => Runtime.StopCoroutinesOf(this);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
