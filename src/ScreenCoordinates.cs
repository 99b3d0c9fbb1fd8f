/*
 * Converts the pointer position to viewport coordinates through ScreenSpaceMath, builds camera
 * rays from it, and pins UI widgets over world points.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IsometricView
{
    internal static class ScreenCoordinates
    {
        internal static Vector2 PointerViewport
        {
            get
            {
                Vector3 pointer = ZInput.pointerPosition;
                System.Numerics.Vector2 value = ScreenSpaceMath.Viewport(new System.Numerics.Vector2(pointer.x, pointer.y), Screen.width, Screen.height);
                return new Vector2(value.X, value.Y);
            }
        }

        internal static Ray PointerRay(Camera camera) => PointerRayAt(camera, ZInput.pointerPosition);

        /// <summary>
        /// Same as PointerRay, but for an explicit pixel position.
        /// </summary>
        internal static Ray PointerRayAt(Camera camera, Vector3 pointer)
        {
            System.Numerics.Vector2 value = ScreenSpaceMath.Viewport(new System.Numerics.Vector2(pointer.x, pointer.y), Screen.width, Screen.height);
            return camera.ViewportPointToRay(new Vector2(value.X, value.Y));
        }

        /// <summary>
        /// Anchoring both corners at the viewport fraction with zero offset puts the widget's pivot
        /// over the point; off-viewport points hide the widget and return false, while show false
        /// hides it but still places it and returns the visibility.
        /// </summary>
        internal static bool PlaceAbove(RectTransform widget, Camera camera, Vector3 world, bool show = true)
        {
            Vector3 viewport = camera.WorldToViewportPoint(world);
            bool visible = ScreenSpaceMath.InViewport(CameraRelativeMovement.ToNumerics(viewport));
            widget.gameObject.SetActive(visible && show);
            if (visible)
            {
                widget.anchorMax = widget.anchorMin = new Vector2(viewport.x, viewport.y);
                widget.anchoredPosition = Vector2.zero;
            }
            return visible;
        }
    }
}
