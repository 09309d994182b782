// Stand-in for the game engine's UI and events (UnityEngine.UI, UnityEngine.Events): buttons and
// sliders that play/ clicks and slides by their object's name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>Persistent calls are what a scene wires in the inspector; Instantiate copies them
    /// with their targets pointed into the copy. Listeners added at run time are not copied.</summary>
    public abstract class UnityEventBase
    {
        internal List<(Object target, MethodInfo method)> persistent = new List<(Object, MethodInfo)>();

        public void AddPersistentListener(Delegate call) => persistent.Add(((Object)call.Target, call.Method));

        internal UnityEventBase Copy(Func<Object, Object> remap)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType());
            foreach (var (target, method) in persistent) copy.persistent.Add((remap(target), method));
            return copy;
        }

        protected void InvokePersistent(object[] args)
        {
            foreach (var (target, method) in persistent.ToArray())
                if (target) Engine.Invoke(() => method.Invoke(target, args));
        }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (var l in listeners.ToArray()) Engine.Invoke(() => l());
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (var l in listeners.ToArray()) Engine.Invoke(() => l(arg0));
        }
    }
}

namespace UnityEngine
{
    public class RectTransform : Component { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : MonoBehaviour
    {
        [SerializeField] private float m_Value;
        public float minValue, maxValue = 1;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        /// <summary>Setting a new value invokes the listeners.</summary>
        public float value
        {
            get => m_Value;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (v == m_Value) return;
                m_Value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}
