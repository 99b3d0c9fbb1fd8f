// Stand-in for Unity's Transform: parent/child hierarchy with local and world position, rotation and scale, matrices and point/vector conversions.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Vector3 localPositionValue = Vector3.zero;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = Vector3.one;
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        protected Transform()
        {
        }

        public Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Quaternion localRotation
        {
            get => localRotationValue;
            set => localRotationValue = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => localScaleValue;
            set => localScaleValue = value;
        }

        public Vector3 position
        {
            get => parentValue != null ? parentValue.localToWorldMatrix.MultiplyPoint3x4(localPositionValue) : localPositionValue;
            set => localPositionValue = parentValue != null ? parentValue.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => parentValue != null ? parentValue.rotation * localRotationValue : localRotationValue;
            set => localRotation = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// World scale from the parent chain, ignoring the skew rotated parents would add.
        /// </summary>
        public Vector3 lossyScale => parentValue != null ? Vector3.Scale(parentValue.lossyScale, localScaleValue) : localScaleValue;

        public Vector3 right
        {
            get => rotation * Vector3.right;
            set => rotation = Quaternion.FromToRotation(Vector3.right, value);
        }

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentValue != null ? parentValue.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        /// <summary>
        /// An out-of-range index throws the list's ArgumentOutOfRangeException here, not the
        /// UnityException that Unity throws for a child index out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// With worldPositionStays the world position, rotation and scale are kept; otherwise the
        /// local values are kept.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentValue)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make '" + name + "' a child of its own descendant '" + parent.name + "'.");
                return;
            }
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            AttachCore(parent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent != null ? Divide(scale, parent.lossyScale) : scale;
            }
            if (owner != null) Activation.Refresh(owner);
        }

        /// <summary>
        /// Moves this transform to the end of the new parent's children without any messages.
        /// </summary>
        internal void AttachCore(Transform parent)
        {
            parentValue?.children.Remove(this);
            parentValue = parent;
            parent?.children.Add(this);
        }

        internal static Vector3 Divide(Vector3 value, Vector3 by) =>
            new Vector3(by.x != 0f ? value.x / by.x : 0f, by.y != 0f ? value.y / by.y : 0f, by.z != 0f ? value.z / by.z : 0f);

        internal void CopyLocal(Transform source)
        {
            localPositionValue = source.localPositionValue;
            localRotationValue = source.localRotationValue;
            localScaleValue = source.localScaleValue;
        }

        /// <summary>
        /// A transform with no parent always reports 0 here, whereas Unity gives a root transform
        /// its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentValue != null ? parentValue.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            // A transform with no parent is left where it is, whereas Unity moves a root transform
            // among the scene's root objects.
            if (parentValue == null) return;
            List<Transform> siblings = parentValue.children;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        /// <summary>
        /// True for this transform itself and for any descendant of parent.
        /// </summary>
        public bool IsChildOf(Transform parent)
        {
            if (ReferenceEquals(parent, null)) return false;
            for (Transform node = this; node != null; node = node.parentValue)
                if (ReferenceEquals(node, parent)) return true;
            return false;
        }

        /// <summary>
        /// Finds a descendant by a slash-separated path of child names, one level per segment.
        /// </summary>
        public Transform Find(string n)
        {
            Transform node = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in node.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                node = next;
            }
            return node;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }
}
