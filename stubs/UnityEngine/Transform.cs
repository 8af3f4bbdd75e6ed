// Stand-in for UnityEngine's Transform/RectTransform hierarchy, Canvas and CanvasGroup (see README.md, "Stand-ins").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        protected internal Transform() { }
        internal virtual void CopyFrom(Transform o) { m_localPosition = o.m_localPosition; m_localRotation = o.m_localRotation; m_localScale = o.m_localScale; }

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        internal virtual Vector3 GetLocalPosition() => m_localPosition;
        internal virtual void SetLocalPosition(Vector3 v) => m_localPosition = v;
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent == null ? GetLocalPosition() : m_parent.TransformPoint(GetLocalPosition());
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        Vector3 LossyScale() => m_parent == null ? m_localScale : Vector3.Scale(m_parent.LossyScale(), m_localScale);

        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
        public Vector3 TransformPoint(Vector3 p) { var t = this; var r = p; while (t != null) { r = t.m_localRotation * Vector3.Scale(t.m_localScale, r) + t.GetLocalPosition(); t = t.m_parent; } return r; }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(m_localRotation) * (local - GetLocalPosition()), m_localScale);
        }

        // ---- hierarchy ----
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            for (var t = p; t != null; t = t.m_parent) if (t == this) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = LossyScale();
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (p != null) gameObject.SetSceneRecursive(p.gameObject.m_sceneHandle);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                localScale = p == null ? ws : Div(ws, p.LossyScale());
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) Runtime.HierarchyActivationChanged(gameObject, nowActive);
        }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// A transform with no parent always reports sibling index 0 here and SetSiblingIndex
        /// ignores it, unlike Unity, where root objects are ordered among their scene's roots.
        /// </summary>
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                cur = cur.m_children.FirstOrDefault(c => c.name == part);
                if (cur == null) return null;
            }
            return cur;
        }
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_sizeDelta = new Vector2(100f, 100f), m_anchoredPosition;
        protected internal RectTransform() { }
        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            if (o is RectTransform r) { m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; m_pivot = r.m_pivot; m_sizeDelta = r.m_sizeDelta; m_anchoredPosition = r.m_anchoredPosition; }
        }

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        bool IsRootCanvas => m_parent == null && gameObject != null && gameObject.GetComponent<Canvas>() != null;
        // a root canvas covers the screen; any other rect is its parent's rect between the anchors plus sizeDelta
        public Rect rect
        {
            get
            {
                Vector2 parentSize = m_parent is RectTransform pr ? pr.rect.size : Vector2.zero;
                // In this stub, any root object with a Canvas takes the screen size whatever its
                // renderMode or scaleFactor, unlike Unity, where a world-space canvas keeps its
                // own size and a screen-space one is divided by scaleFactor.
                Vector2 size = IsRootCanvas ? new Vector2(Screen.width, Screen.height) : Vector2.Scale(parentSize, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }
        // localPosition = the anchor reference point in the parent's rect + anchoredPosition; a root canvas sits at the screen's centre
        Vector2 AnchorReference()
        {
            if (!(m_parent is RectTransform pr)) return Vector2.zero;
            Rect r = pr.rect;
            Vector2 a = r.min + Vector2.Scale(r.size, m_anchorMin), b = r.min + Vector2.Scale(r.size, m_anchorMax);
            return a + Vector2.Scale(b - a, m_pivot);
        }
        internal override Vector3 GetLocalPosition()
        {
            if (IsRootCanvas) return new Vector3(Screen.width * m_pivot.x, Screen.height * m_pivot.y, 0);
            var r = AnchorReference() + m_anchoredPosition;
            return new Vector3(r.x, r.y, base.GetLocalPosition().z);
        }
        internal override void SetLocalPosition(Vector3 v)
        {
            m_anchoredPosition = (Vector2)v - AnchorReference();
            base.SetLocalPosition(new Vector3(0, 0, v.z));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Canvas rootCanvas { get { Canvas c = this; for (var t = transform.parent; t != null; t = t.parent) { var pc = t.GetComponent<Canvas>(); if (pc != null) c = pc; } return c; } }
        /// <summary>
        /// The body is empty in this stub, unlike Unity, where this brings canvas layout and
        /// geometry up to date at once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }
    /// <summary>
    /// In this stub, the properties are only stored, unlike Unity, where alpha fades the group's
    /// graphics and interactable turns off its selectables.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}
