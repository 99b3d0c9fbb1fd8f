// Stand-ins for Unity's RectTransform and RectTransformUtility: anchors, pivot and size inside the parent rect.
namespace UnityEngine
{
    /// <summary>
    /// localPosition (kept by Transform) is the pivot's place in the parent; anchoredPosition is
    /// that place measured from the anchor reference point. Setting anchors, pivot, size or
    /// anchoredPosition moves the transform like Unity; moving the transform directly (position,
    /// localPosition) is read back into anchoredPosition on the next read.
    /// </summary>
    public class RectTransform : Transform
    {
        private static readonly Vector2 Half = new Vector2(0.5f, 0.5f);
        private Vector2 min = Half, max = Half, pivotValue = Half, size = new Vector2(100f, 100f);
        private Vector3 anchored;
        private Vector3 placed;
        private Transform placedParent;
        private bool driving;

        public Vector2 anchorMin
        {
            get => min;
            set
            {
                SyncTree();
                min = value;
                PlaceTree();
            }
        }

        public Vector2 anchorMax
        {
            set
            {
                SyncTree();
                max = value;
                PlaceTree();
            }
        }

        public Vector2 pivot
        {
            get => pivotValue;
            set
            {
                SyncTree();
                pivotValue = value;
                PlaceTree();
            }
        }

        public Vector2 sizeDelta
        {
            get => size;
            set
            {
                SyncTree();
                size = value;
                PlaceTree();
            }
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Sync();
                return new Vector2(anchored.x, anchored.y);
            }
            set
            {
                Sync();
                anchored = new Vector3(value.x, value.y, anchored.z);
                Place();
            }
        }

        public Vector3 anchoredPosition3D
        {
            get
            {
                Sync();
                return anchored;
            }
            set
            {
                Sync();
                anchored = value;
                Place();
            }
        }

        /// <summary>
        /// The rectangle in local space around the pivot: the anchored part of the parent rect
        /// plus sizeDelta.
        /// </summary>
        public Rect rect
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                if (canvas)
                    canvas.Drive();
                Rect area = parent is RectTransform owner ? owner.rect : default;
                Vector2 full = Vector2.Scale(area.size, max - min) + size;
                return new Rect(-pivotValue.x * full.x, -pivotValue.y * full.y, full.x, full.y);
            }
        }

        /// <summary>
        /// Bottom-left, top-left, top-right, bottom-right, in world space.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect area = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(area.xMin, area.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(area.xMin, area.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(area.xMax, area.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(area.xMax, area.yMin, 0f));
        }

        /// <summary>
        /// Lays a root canvas over a width x height screen at the given scale.
        /// </summary>
        internal void DriveScreen(float width, float height, float scale)
        {
            Vector2 screenSize = new Vector2(width / scale, height / scale);
            Vector3 centre = new Vector3(width * 0.5f, height * 0.5f, 0f);
            Vector3 scaling = new Vector3(scale, scale, scale);
            if (driving || (min == Vector2.zero && max == Vector2.zero && pivotValue == Half && size == screenSize
                && localPosition == centre && localScale == scaling))
                return;
            // The children read this rect while they are synced and placed, which must not
            // start another pass.
            driving = true;
            try
            {
                SyncTree();
                min = max = Vector2.zero;
                pivotValue = Half;
                size = screenSize;
                localScale = scaling;
                anchored = centre;
                PlaceTree();
            }
            finally
            {
                driving = false;
            }
        }

        private Vector2 Reference()
        {
            Rect area = parent is RectTransform owner ? owner.rect : default;
            Vector2 low = area.min + Vector2.Scale(area.size, min);
            Vector2 high = area.min + Vector2.Scale(area.size, max);
            return low + Vector2.Scale(high - low, pivotValue);
        }

        /// <summary>
        /// Reads a direct move of the transform back into anchoredPosition; a new parent with
        /// the transform untouched keeps anchoredPosition and places it in the new parent.
        /// </summary>
        private void Sync()
        {
            Vector3 local = localPosition;
            if (local != placed)
            {
                Vector2 reference = Reference();
                anchored = new Vector3(local.x - reference.x, local.y - reference.y, local.z);
                placed = local;
                placedParent = parent;
            }
            else if (!ReferenceEquals(placedParent, parent))
                Place();
        }

        private void Place()
        {
            Vector2 reference = Reference();
            localPosition = new Vector3(reference.x + anchored.x, reference.y + anchored.y, anchored.z);
            placed = localPosition;
            placedParent = parent;
        }

        private void SyncTree()
        {
            Sync();
            for (int i = 0; i < childCount; i++)
                if (GetChild(i) is RectTransform child)
                    child.SyncTree();
        }

        private void PlaceTree()
        {
            Place();
            for (int i = 0; i < childCount; i++)
                if (GetChild(i) is RectTransform child)
                    child.PlaceTree();
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Meets the screen point's ray with the rect's plane. With no camera (an overlay canvas)
        /// the ray runs straight along +z through the screen point, so the world point is the
        /// screen point at the rect's depth.
        /// </summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            if (canvas)
                canvas.rootCanvas.Drive();
            Ray ray = cam
                ? cam.ViewportPointToRay(new Vector3(screenPoint.x / cam.pixelWidth, screenPoint.y / cam.pixelHeight, 0f))
                : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), new Vector3(0f, 0f, 1f));
            Vector3 normal = rect.rotation * new Vector3(0f, 0f, -1f);
            float facing = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(facing) < 1e-6f)
                return false;
            float distance = Vector3.Dot(rect.position - ray.origin, normal) / facing;
            if (distance < 0f)
                return false;
            worldPoint = ray.origin + ray.direction * distance;
            return true;
        }
    }
}
