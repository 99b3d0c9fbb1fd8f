// Stand-ins for Unity UI's LayoutElement, ContentSizeFitter and RectMask2D: flags kept as set.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public class ContentSizeFitter : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }
}
