/*
 * Pins a HUD image to the mouse pointer. On each update the image's rect gets a centered pivot, no
 * rotation and the pointer's position on its parent rectangle. The first update on a rect saves
 * its position, pivot and rotation. Restore writes them back when the image turns inactive, when a
 * different image is passed, or when the caller calls it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IsometricView;

internal sealed class CursorDrawIndicator
{
    private RectTransform rect;
    private Vector3 originalPosition;
    private Vector2 originalPivot;
    private Quaternion originalRotation;

    internal void Update(Image image)
    {
        if (!image || !image.gameObject.activeInHierarchy)
        {
            Restore();
            return;
        }
        if (rect != image.rectTransform)
        {
            Restore();
            rect = image.rectTransform;
            originalPosition = rect.localPosition;
            originalPivot = rect.pivot;
            originalRotation = rect.localRotation;
        }
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.localRotation = Quaternion.identity;
        RectTransform parent = rect.parent as RectTransform;
        Canvas canvas = image.GetComponentInParent<Canvas>();
        if (!parent || !canvas)
            return;
        // Overlay canvases map screen points without a camera, so null is passed for them; other
        // render modes use the canvas camera.
        Camera worldCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : canvas.worldCamera;
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
                parent,
                ZInput.pointerPosition,
                worldCamera,
                out Vector3 world))
            rect.position = world;
    }

    internal void Restore()
    {
        if (rect)
        {
            rect.pivot = originalPivot;
            rect.localRotation = originalRotation;
            rect.localPosition = originalPosition;
        }
        rect = null;
    }
}
