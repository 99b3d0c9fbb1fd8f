/*
 * Tracks one mouse press with a frame-based latch and an optional deferred completion. Begin
 * reports a new press once per frame and latches it until the button is fully released. Defer
 * opens a one-second window. Complete closes that window on expiry, when the action is not
 * allowed, or when reopened, and succeeds once the inventory is no longer visible.
 */
namespace IsometricView;

internal sealed class WorldClickState
{
    private bool pressLatched;
    private int lastPress = -1;
    private float expires;

    internal bool Consumed { get; private set; }
    internal bool Pending { get; private set; }

    internal bool Begin(bool held, bool down, int frame)
    {
        // A full release also clears Consumed, so a consumed press stays consumed until the button
        // is let go.
        if (!held && !down)
        {
            Consumed = false;
            pressLatched = false;
            return false;
        }
        if (!down || pressLatched || lastPress == frame)
            return false;
        pressLatched = true;
        lastPress = frame;
        return true;
    }

    internal void Consume()
    {
        Consumed = true;
    }

    internal void Defer(float now)
    {
        Pending = true;
        expires = now + 1f;
    }

    internal bool Complete(
        float now,
        bool allowed,
        bool inventoryVisible,
        bool reopened)
    {
        if (!Pending)
            return false;
        if (!allowed || reopened || now >= expires)
        {
            Pending = false;
            return false;
        }
        if (inventoryVisible)
            return false;
        Pending = false;
        return true;
    }

    internal void Reset()
    {
        Consumed = false;
        Pending = false;
        pressLatched = false;
        lastPress = -1;
    }
}
