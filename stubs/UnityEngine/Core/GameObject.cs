// Stand-in for Unity's GameObject: component list (Transform first), activation with OnEnable/OnDisable, layer, tag and the GetComponent family.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        /// <summary>
        /// A component type deriving from Transform (RectTransform) replaces the default Transform.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (Type type in components)
                if (typeof(Transform).IsAssignableFrom(type)) transformType = type;
            this.components.Add(Construct(transformType));
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponentCore(type);
            Activation.Refresh(this);
        }

        private GameObject(bool bare)
        {
        }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;

        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31 and reports an error
        /// for others.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here, whereas Unity rejects a tag that is not defined in the tag
        /// manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                if (!activeSelfValue) return false;
                Transform parent = transform != null ? transform.parentValue : null;
                return parent == null || parent.owner == null || parent.owner.activeInHierarchy;
            }
        }

        /// <summary>
        /// A plain string comparison, so a tag that is not defined simply gives false here, while
        /// Unity reports it as undefined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            Activation.Refresh(this);
        }

        /// <summary>
        /// Matches the whole name only; unlike Unity, a name containing '/' is not read as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (Object item in LiveObjects())
                if (item is GameObject gameObject && !gameObject.destroyed && gameObject.activeInHierarchy && gameObject.name == name) return gameObject;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType != transform.GetType()) ReplaceTransform(componentType);
                return transform;
            }
            Component component = AddComponentCore(componentType);
            Activation.Refresh(this);
            return component;
        }

        private Component AddComponentCore(Type type)
        {
            foreach (RequireComponent requirement in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type required in new[] { requirement.m_Type0, requirement.m_Type1, requirement.m_Type2 })
                    if (required != null && GetComponent(required) == null) AddComponentCore(required);
            Component component = Construct(type);
            components.Add(component);
            return component;
        }

        private Component Construct(Type type)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("Cannot add a component of type " + type.FullName + ".");
            Component.constructingOwner = this;
            try
            {
                return (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException ?? exception;
            }
            finally
            {
                Component.constructingOwner = null;
            }
        }

        /// <summary>
        /// Adding a RectTransform to a plain GameObject swaps its Transform, keeping place and children.
        /// </summary>
        private void ReplaceTransform(Type type)
        {
            Transform old = transform;
            Transform replacement = (Transform)Construct(type);
            replacement.CopyLocal(old);
            Transform parent = old.parentValue;
            int index = parent != null ? parent.children.IndexOf(old) : -1;
            replacement.parentValue = parent;
            if (index >= 0) parent.children[index] = replacement;
            foreach (Transform child in old.children)
            {
                child.parentValue = replacement;
                replacement.children.Add(child);
            }
            old.children.Clear();
            old.parentValue = null;
            components[0] = replacement;
            old.destroying = true;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T match) return match;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component)) return component;
            return null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        /// <summary>
        /// Searches this object and then its descendants depth first; inactive objects are skipped
        /// unless includeInactive.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> results = new List<T>();
            Collect(this, includeInactive, results, true);
            return results.Count > 0 ? results[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> results = new List<T>();
            Collect(this, includeInactive, results, false);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results, false);
        }

        private static bool Collect<T>(GameObject node, bool includeInactive, List<T> results, bool first)
        {
            if (!includeInactive && !node.activeInHierarchy) return false;
            foreach (Component component in node.components)
            {
                if (component is T match)
                {
                    results.Add(match);
                    if (first) return true;
                }
            }
            Transform transform = node.transform;
            if (transform == null) return false;
            foreach (Transform child in transform.children.ToArray())
                if (child.owner != null && Collect(child.owner, includeInactive, results, first)) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        /// <summary>
        /// Searches this object and then its ancestors; inactive objects are skipped unless
        /// includeInactive.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform node = transform; node != null; node = node.parentValue)
            {
                GameObject owner = node.owner;
                if (owner == null || (!includeInactive && !owner.activeInHierarchy)) continue;
                T match = owner.GetComponent<T>();
                if (match != null) return match;
            }
            return default;
        }

        /// <summary>
        /// This object and every descendant, parents before children.
        /// </summary>
        internal List<GameObject> Hierarchy()
        {
            List<GameObject> result = new List<GameObject>();
            AddHierarchy(this, result);
            return result;
        }

        private static void AddHierarchy(GameObject node, List<GameObject> result)
        {
            result.Add(node);
            Transform transform = node.transform;
            if (transform == null) return;
            foreach (Transform child in transform.children.ToArray())
                if (child.owner != null) AddHierarchy(child.owner, result);
        }

        internal void DestroyHierarchy()
        {
            List<GameObject> objects = Hierarchy();
            foreach (GameObject node in objects)
            {
                node.destroying = true;
                foreach (Component component in node.components) component.destroying = true;
            }
            foreach (GameObject node in objects)
                foreach (Component component in node.components.ToArray())
                    if (component is MonoBehaviour behaviour) Activation.Disable(behaviour);
            foreach (GameObject node in objects)
                foreach (Component component in node.components.ToArray())
                    if (component is MonoBehaviour behaviour && behaviour.awoken) Messages.Send(behaviour, "OnDestroy");
            transform?.AttachCore(null);
            foreach (GameObject node in objects)
            {
                foreach (Component component in node.components.ToArray()) component.MarkDestroyed();
                node.MarkDestroyed();
            }
        }

        /// <summary>
        /// Builds an inactive-free structural copy of a hierarchy (objects and components, no
        /// messages yet) and records every original-to-copy pair in map.
        /// </summary>
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(true);
            copy.name = source.name;
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.activeSelfValue = source.activeSelfValue;
            map[source] = copy;
            foreach (Component component in source.components)
            {
                Component duplicate = copy.Construct(component.GetType());
                copy.components.Add(duplicate);
                map[component] = duplicate;
            }
            foreach (Transform child in source.transform.children)
            {
                if (child.owner == null) continue;
                GameObject childCopy = CloneTree(child.owner, map);
                childCopy.transform.parentValue = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }
    }
}
