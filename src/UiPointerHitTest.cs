using UnityEngine;
using UnityEngine.UI;

namespace IsometricView;

/// <summary>
/// Tells whether the pointer is over interactive interface, so world clicks leave it to the UI.
/// </summary>
internal sealed class UiPointerHitTest
{
    /// <summary>
    /// True when the pointer lies inside the screen rect of an active, enabled Graphic that is a
    /// raycast target, drawn by enabled canvases and not under a CanvasGroup that lets raycasts
    /// through.
    /// </summary>
    internal bool OverInterface(Vector3 pointer)
    {
        Vector2 point = new Vector2(pointer.x, pointer.y);
        foreach (Graphic graphic in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
        {
            if (!graphic || !graphic.isActiveAndEnabled || !graphic.raycastTarget) continue;
            if (!Blocks(graphic.transform, out Canvas canvas)) continue;
            // Overlay canvases map screen points without a camera.
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            // The pointer is carried onto the graphic's plane and tested against its local rect.
            RectTransform rect = graphic.rectTransform;
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(rect, point, camera, out Vector3 world)
                && rect.rect.Contains((Vector2)rect.InverseTransformPoint(world))) return true;
        }
        return false;
    }

    /// <summary>
    /// Walks up to the root: every canvas on the way must be enabled and no CanvasGroup may turn
    /// raycasts off. The nearest canvas is the one that draws the graphic; without one nothing is
    /// drawn.
    /// </summary>
    private static bool Blocks(Transform node, out Canvas canvas)
    {
        canvas = null;
        for (Transform current = node; current; current = current.parent)
        {
            Canvas found = current.GetComponent<Canvas>();
            if (found)
            {
                if (!found.enabled) return false;
                if (!canvas) canvas = found;
            }
            CanvasGroup group = current.GetComponent<CanvasGroup>();
            if (group && group.enabled && !group.blocksRaycasts) return false;
        }
        return canvas;
    }
}
