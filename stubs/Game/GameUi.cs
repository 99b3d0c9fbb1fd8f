// Stand-ins for the game's windows that take the keyboard or mouse: console, text input, chat, menu, map and store.
using UnityEngine;

public class Console : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Chat : MonoBehaviour
{
    private static Chat m_instance;

    /// <summary>
    /// True while the chat's input field is being typed in.
    /// </summary>
    public bool m_focused;

    public static Chat instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public bool HasFocus() => m_focused;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;
    /// <summary>
    /// True while any menu dialog (settings, quit confirmation, ...) is up.
    /// </summary>
    public static bool s_active;

    public static bool IsVisible() => s_visible;

    public static bool IsActive() => s_active;
}

public class Minimap : MonoBehaviour
{
    public static bool s_open;
    /// <summary>
    /// True while a map pin name is being typed.
    /// </summary>
    public static bool s_textInput;

    public static bool IsOpen() => s_open;

    public static bool InTextInput() => s_textInput;
}

public class StoreGui : MonoBehaviour
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}
