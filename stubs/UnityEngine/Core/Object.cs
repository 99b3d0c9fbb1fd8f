// Stand-in for UnityEngine.Object: names, unique instance ids, a registry of live objects, Destroy (immediate), Instantiate and Unity's destroyed-equals-null rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public class Object
    {
        private static int nextInstanceId;
        private static readonly List<Object> live = new List<Object>();
        private static bool liveDirty;
        private int instanceId;
        private string objectName = "";
        internal bool destroyed;
        internal bool destroying;

        public Object()
        {
            instanceId = ++nextInstanceId;
            live.Add(this);
        }

        public string name
        {
            get => this is Component component && component.owner != null ? component.owner.name : objectName;
            set
            {
                if (this is Component component && component.owner != null) component.owner.name = value;
                else objectName = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other)
        {
            if (other is Object unityObject) return this == unityObject;
            return other == null && destroyed;
        }

        public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        /// <summary>
        /// A destroyed object compares equal to null and to every other destroyed object.
        /// </summary>
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>
        /// The live objects in creation order (which is also instance id order).
        /// </summary>
        internal static List<Object> LiveObjects()
        {
            if (liveDirty)
            {
                live.RemoveAll(item => item.destroyed);
                liveDirty = false;
            }
            return new List<Object>(live);
        }

        /// <summary>
        /// Called once when the object stops existing; subclasses drop their own registrations.
        /// </summary>
        internal virtual void MarkDestroyed()
        {
            destroyed = true;
            liveDirty = true;
        }

        /// <summary>
        /// Destruction is immediate: behaviours get OnDisable and OnDestroy, a GameObject takes its
        /// components and children with it, and a component is removed from its GameObject.
        /// </summary>
        public static void Destroy(Object obj) => DestroyNow(obj);

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        /// <summary>
        /// Unity's Destroy only marks the object and removes it after the current frame's updates,
        /// so code can still use it until then. In this stub, Destroy and DestroyImmediate both
        /// finish before returning, and the object already compares equal to null on the next line.
        /// </summary>
        private static void DestroyNow(Object obj)
        {
            if (IsNull(obj) || obj.destroying) return;
            if (obj is GameObject gameObject) gameObject.DestroyHierarchy();
            else if (obj is Component component) component.DestroyComponent();
            else
            {
                obj.destroying = true;
                obj.MarkDestroyed();
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object item in LiveObjects())
                if (item is T match && !item.destroyed && !DontSave(item) && (findObjectsInactive == FindObjectsInactive.Include || IsActive(item))) found.Add(match);
            // With FindObjectsSortMode.None the array keeps creation order, which Unity does not
            // promise.
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID);

        /// <summary>
        /// Unity's finds skip objects flagged DontSave (such as HideAndDontSave helpers).
        /// </summary>
        private static bool DontSave(Object item) =>
            (item.hideFlags & HideFlags.DontSave) == HideFlags.DontSave ||
            item is Component component && component.owner != null && (component.owner.hideFlags & HideFlags.DontSave) == HideFlags.DontSave;

        private static bool IsActive(Object item)
        {
            if (item is Component component) return component.owner != null && component.owner.activeInHierarchy;
            if (item is GameObject gameObject) return gameObject.activeInHierarchy;
            return true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, false, true, position, rotation);

        /// <summary>
        /// Copies a GameObject hierarchy (or the one a component lives on) with all components.
        /// References into the copied hierarchy are pointed at the copies, as Unity does; other
        /// objects are copied field by field.
        /// </summary>
        private static Object Clone(Object original, Transform parent, bool worldPositionStays, bool placed, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("Object to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.owner;
            if (sourceRoot == null)
            {
                // MemberwiseClone carries over every field, and CopyFields then overwrites only
                // the serialized ones of a script type. A private non-serialized field therefore
                // keeps the original's value in the copy, whereas Unity's Instantiate leaves such
                // fields as a freshly constructed instance would have them.
                Object copy = (Object)original.MemberwiseClone();
                copy.instanceId = ++nextInstanceId;
                copy.destroyed = copy.destroying = false;
                live.Add(copy);
                Dictionary<Object, Object> none = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
                CopyFields(original, copy, none);
                copy.name = original.name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject cloneRoot = GameObject.CloneTree(sourceRoot, map);
            foreach (KeyValuePair<Object, Object> pair in map) CopyFields(pair.Key, pair.Value, map);
            cloneRoot.name = sourceRoot.name + "(Clone)";
            Transform source = sourceRoot.transform, target = cloneRoot.transform;
            if (placed)
            {
                target.AttachCore(parent);
                target.position = position;
                target.rotation = rotation;
            }
            else if (parent == null)
            {
                target.position = source.position;
                target.rotation = source.rotation;
            }
            else if (worldPositionStays)
            {
                Vector3 worldPosition = source.position, scale = source.lossyScale;
                Quaternion worldRotation = source.rotation;
                target.AttachCore(parent);
                target.position = worldPosition;
                target.rotation = worldRotation;
                target.localScale = Transform.Divide(scale, parent.lossyScale);
            }
            else target.AttachCore(parent);
            Activation.Refresh(cloneRoot);
            return original is GameObject ? cloneRoot : map[original];
        }

        /// <summary>
        /// Engine types (UnityEngine, TMPro) copy every field; script types copy serialized fields
        /// only (public or [SerializeField], not [NonSerialized]), as Instantiate does.
        /// </summary>
        private static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            target.hideFlags = source.hideFlags;
            if (source is Behaviour sourceBehaviour && target is Behaviour targetBehaviour) targetBehaviour.SetEnabledSilently(sourceBehaviour.enabled);
            if (source is Transform sourceTransform && target is Transform targetTransform) targetTransform.CopyLocal(sourceTransform);
            for (Type type = source.GetType(); type != null && !IsCoreType(type); type = type.BaseType)
            {
                string space = type.Namespace ?? "";
                bool engine = type.Assembly == typeof(Object).Assembly && (space.StartsWith("UnityEngine", StringComparison.Ordinal) || space.StartsWith("TMPro", StringComparison.Ordinal));
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly && !engine) continue;
                    if (!engine && ((!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) || field.IsDefined(typeof(NonSerializedAttribute), false))) continue;
                    field.SetValue(target, Remap(field.GetValue(source), map));
                }
            }
        }

        private static bool IsCoreType(Type type) =>
            type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour) ||
            type == typeof(Transform) || type == typeof(GameObject) || type == typeof(object);

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object unityObject) return map.TryGetValue(unityObject, out Object mapped) ? mapped : value;
            if (value is Array array && array.Rank == 1)
            {
                Array copy = (Array)array.Clone();
                for (int index = 0; index < copy.Length; index++)
                    if (copy.GetValue(index) is Object element && map.TryGetValue(element, out Object mapped)) copy.SetValue(mapped, index);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object element in list) copy.Add(element is Object item && map.TryGetValue(item, out Object mapped) ? mapped : element);
                return copy;
            }
            // Any other value is copied by reference. A field holding a plain serializable class
            // instance, or such an instance inside a copied array or list, is shared between
            // original and clone, whereas Unity's Instantiate serializes these fields and gives
            // the clone its own instances.
            return value;
        }
    }
}
