/*
 * Hides one crosshair graphic and remembers whether it was enabled. Passing a different graphic
 * first restores the previous one, and Restore writes back the saved state and forgets the
 * graphic.
 */
using UnityEngine;
using UnityEngine.UI;

namespace IsometricView;

internal sealed class CenterCrosshairVisibility
{
    private Graphic image;
    private bool originalEnabled;

    internal void Hide(Graphic nativeImage)
    {
        if (image != nativeImage)
        {
            Restore();
            image = nativeImage;
            if (image)
                originalEnabled = image.enabled;
        }
        if (image)
            image.enabled = false;
    }

    internal void Restore()
    {
        if (image)
            image.enabled = originalEnabled;
        image = null;
    }
}
