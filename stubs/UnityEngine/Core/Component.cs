// Stand-in for Unity's Component, Behaviour and MonoBehaviour, with Unity messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) found by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic]
        internal static GameObject constructingOwner;
        internal GameObject owner;

        public Component()
        {
            owner = constructingOwner;
            constructingOwner = null;
        }

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public bool CompareTag(string tag) => owner.CompareTag(tag);

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);

        internal void DestroyComponent()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'.");
                return;
            }
            destroying = true;
            if (this is MonoBehaviour behaviour)
            {
                Activation.Disable(behaviour);
                if (behaviour.awoken) Messages.Send(behaviour, "OnDestroy");
            }
            owner?.components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (this is MonoBehaviour behaviour && !destroyed) Activation.Refresh(behaviour);
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && owner != null && owner.activeInHierarchy;

        internal void SetEnabledSilently(bool value)
        {
            enabledValue = value;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool enabledState;
        internal bool started;
    }

    /// <summary>
    /// Keeps each behaviour's Awake/OnEnable/OnDisable state in step with its GameObject's
    /// activity and its enabled flag.
    /// </summary>
    internal static class Activation
    {
        internal static void Refresh(GameObject root)
        {
            foreach (GameObject node in root.Hierarchy())
                foreach (Component component in node.components.ToArray())
                    if (component is MonoBehaviour behaviour) Refresh(behaviour);
        }

        internal static void Refresh(MonoBehaviour behaviour)
        {
            if (behaviour.destroyed || behaviour.destroying || behaviour.owner == null) return;
            bool active = behaviour.owner.activeInHierarchy;
            if (active && !behaviour.awoken)
            {
                behaviour.awoken = true;
                Messages.Send(behaviour, "Awake");
                if (behaviour.destroyed || behaviour.destroying) return;
                active = behaviour.owner.activeInHierarchy;
            }
            bool wanted = active && behaviour.enabled;
            if (wanted && !behaviour.enabledState)
            {
                behaviour.enabledState = true;
                Messages.Send(behaviour, "OnEnable");
            }
            else if (!wanted && behaviour.enabledState)
            {
                behaviour.enabledState = false;
                Messages.Send(behaviour, "OnDisable");
            }
        }

        internal static void Disable(MonoBehaviour behaviour)
        {
            if (!behaviour.enabledState) return;
            behaviour.enabledState = false;
            Messages.Send(behaviour, "OnDisable");
        }
    }

    /// <summary>
    /// Finds parameterless message methods of any accessibility on the type or its bases and
    /// invokes them; an exception is logged and the caller carries on, as in Unity.
    /// </summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try
            {
                // A message declared to return IEnumerator (a coroutine Start) yields an iterator
                // that is dropped here, so its body never runs, unlike Unity, which starts it as a
                // coroutine.
                method.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                {
                    // Only parameterless methods match, so a message that takes arguments is not
                    // found here and is never sent, unlike Unity, which also calls such methods.
                    found = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                Cache[(type, message)] = found;
                return found;
            }
        }
    }
}
