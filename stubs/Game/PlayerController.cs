// Stand-ins for the game's PlayerController (whether the player takes input) and ZSyncAnimation (synced animator values).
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
    public void SetBool(string name, bool value)
    {
    }
}
