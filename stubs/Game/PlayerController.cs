// Stand-ins for the game's PlayerController (whether the player takes input) and ZSyncAnimation (synced animator values).
using System.Collections.Generic;
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Input goes to the player unless the free-fly camera, chat, console, a text field, the menu,
    /// map text entry or the store has it.
    /// </summary>
    private bool TakeInput(bool look)
    {
        return !GameCamera.InFreeFly() && (!Chat.instance || !Chat.instance.HasFocus()) && !Menu.IsVisible() &&
            !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput() && !StoreGui.IsVisible();
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public void SetBool(string name, bool value)
    {
        m_bools[name] = value;
    }

    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool value) && value;
}
