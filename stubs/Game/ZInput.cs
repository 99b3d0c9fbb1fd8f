// Stand-in for the game's ZInput: keyboard, mouse and gamepad state, set by tests and read by the game and the plug-in.
using System.Collections.Generic;
using UnityEngine;

public static class ZInput
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    /// <summary>
    /// The frame in which each key's press shows: the frame after the press.
    /// </summary>
    private static readonly Dictionary<KeyCode, int> s_pressFrame = new Dictionary<KeyCode, int>();
    private static Dictionary<string, string> s_keyLocalizationMap = new Dictionary<string, string>
    {
        { "MouseLeft", "Left mouse button" },
        { "LeftShift", "Left Shift" }
    };
    private static Vector2 s_mouseDelta;
    private static float s_scrollWheel;
    private static bool s_gamepadActive;

    /// <summary>
    /// Pointer position in screen pixels.
    /// </summary>
    public static Vector3 pointerPosition { get; set; }

    /// <summary>
    /// Presses or releases a key. A press shows in GetKeyDown during the next frame.
    /// </summary>
    public static void SetKey(KeyCode key, bool down)
    {
        if (down && s_held.Add(key)) s_pressFrame[key] = Time.frameCount + 1;
        // A press already shown is forgotten on release; one not shown yet still shows once.
        else if (!down && s_held.Remove(key) && s_pressFrame.TryGetValue(key, out int frame) && frame <= Time.frameCount) s_pressFrame.Remove(key);
    }

    /// <summary>
    /// Mouse buttons are the keys Mouse0, Mouse1 and so on.
    /// </summary>
    public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

    /// <summary>
    /// Kept until changed, so it applies in every following frame.
    /// </summary>
    public static void SetMouseDelta(Vector2 delta) => s_mouseDelta = delta;

    public static void SetMouseScrollWheel(float value) => s_scrollWheel = value;

    /// <summary>
    /// Releases everything and clears pointer, delta, wheel and gamepad state.
    /// </summary>
    public static void Reset()
    {
        s_held.Clear();
        s_pressFrame.Clear();
        s_mouseDelta = Vector2.zero;
        s_scrollWheel = 0f;
        s_gamepadActive = false;
        pointerPosition = Vector3.zero;
    }

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) =>
        s_pressFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;

    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

    public static Vector2 GetMouseDelta() => s_mouseDelta;

    public static float GetMouseScrollWheel() => s_scrollWheel;

    public static bool IsGamepadActive() => s_gamepadActive;
}
