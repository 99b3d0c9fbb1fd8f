// Stand-ins for Unity's Canvas and CanvasGroup; a root screen-space canvas lays its RectTransform over the screen.
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        WorldSpace = 2
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
    }

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        private RenderMode mode = RenderMode.ScreenSpaceOverlay;
        private float scale = 1f;

        /// <summary>
        /// Raised by ForceUpdateCanvases, which the frame loop should call once per frame like
        /// Unity does before drawing the UI.
        /// </summary>
        public static event WillRenderCanvases willRenderCanvases;

        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }

        public RenderMode renderMode
        {
            get => mode;
            set
            {
                mode = value;
                Drive();
            }
        }

        public float scaleFactor
        {
            get => scale;
            set
            {
                scale = value;
                Drive();
            }
        }

        /// <summary>
        /// The top-most canvas among this one and its ancestors.
        /// </summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform node = transform.parent; node; node = node.parent)
                {
                    Canvas canvas = node.GetComponent<Canvas>();
                    if (canvas)
                        root = canvas;
                }
                root.Drive();
                return root;
            }
        }

        public bool isRootCanvas
        {
            get
            {
                for (Transform node = transform.parent; node; node = node.parent)
                    if (node.GetComponent<Canvas>())
                        return false;
                return true;
            }
        }

        public static void ForceUpdateCanvases()
        {
            foreach (Canvas canvas in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                canvas.Drive();
            willRenderCanvases?.Invoke();
        }

        /// <summary>
        /// A root canvas that is not in world space covers the screen: its rect is the screen
        /// size divided by scaleFactor, centred on the screen, scaled by scaleFactor, so world
        /// units are screen pixels.
        /// </summary>
        internal void Drive()
        {
            if (mode != RenderMode.WorldSpace && transform is RectTransform rect && isRootCanvas)
                rect.DriveScreen(Screen.width, Screen.height, scale);
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
