// Stand-in for UnityEngine.Events (UnityEvent and UnityAction delegates) (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Listeners sit in one list; Invoke walks a copy, so changes made during a call apply next
    /// time, and removal drops the last match.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // runtime listeners only; a listener's exception is logged and the others still run, as in Unity
    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_calls = new List<Delegate>();
        internal void Add(Delegate d) { if (d != null) m_calls.Add(d); }
        internal void Remove(Delegate d) { int i = m_calls.LastIndexOf(d); if (i >= 0) m_calls.RemoveAt(i); }
        public void RemoveAllListeners() => m_calls.Clear();
        internal void Each<T>(Action<T> call) where T : Delegate
        {
            foreach (var d in m_calls.ToArray())
            {
                try { call((T)d); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() => Each<UnityAction>(d => d());
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) => Each<UnityAction<T0>>(d => d(arg0));
    }
}
