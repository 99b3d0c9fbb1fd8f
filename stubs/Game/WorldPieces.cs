// Stand-ins for the game's building pieces and the things a player hovers and uses: pieces, doors, beds, chests, stations, smelters, switches, dungeon rooms.
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>
/// Every live piece is kept in one list, which GetAllPiecesInRadius searches.
/// </summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public PieceCategory m_category;
    public int m_comfort;

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    /// <summary>
    /// Pieces on the ghost layer (placement previews) are left out.
    /// </summary>
    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        int ghost = LayerMask.NameToLayer("ghost");
        foreach (Piece piece in s_allPieces)
        {
            if (piece.gameObject.layer != ghost && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
        }
    }

    /// <summary>
    /// Called by the game once a player has built the piece.
    /// </summary>
    public void OnPlaced()
    {
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }
}

public class WearNTear : MonoBehaviour
{
    public bool m_supports = true;
}

/// <summary>
/// A chest: using it opens the inventory with its contents.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chest";

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_door";
    public bool m_open;

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_open ? "$piece_door_close" : "$piece_door_open");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        m_open = !m_open;
        return true;
    }
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_bed";

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep";

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold;
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chair";

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold;
}

/// <summary>
/// A workbench or similar: using it opens the inventory with the crafting panel.
/// </summary>
public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_workbench";

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !InventoryGui.instance) return false;
        InventoryGui.instance.Show(null);
        return true;
    }
}

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_portal";

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_tag";

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold;
}

/// <summary>
/// A hover-and-use point whose use runs m_onUse.
/// </summary>
public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);

    public string m_hoverText = "";
    public Callback m_onUse;

    public string GetHoverText() => m_hoverText;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
}

/// <summary>
/// A smelter takes ore through one switch and fuel through the other and counts what it was given.
/// </summary>
public class Smelter : MonoBehaviour
{
    internal Switch m_addOreSwitch;
    internal Switch m_addWoodSwitch;
    public int m_ore;
    public int m_fuel;

    /// <summary>
    /// Without switches set beforehand, two child switches are made: "add_ore" and "add_wood".
    /// </summary>
    private void Awake()
    {
        if (!m_addOreSwitch) m_addOreSwitch = Port("add_ore", "[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add $item_copperore");
        if (!m_addWoodSwitch) m_addWoodSwitch = Port("add_wood", "[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add $item_coal");
        m_addOreSwitch.m_onUse = OnAddOre;
        m_addWoodSwitch.m_onUse = OnAddFuel;
    }

    private Switch Port(string name, string hoverText)
    {
        GameObject node = new GameObject(name);
        node.transform.SetParent(transform, false);
        Switch port = node.AddComponent<Switch>();
        port.m_hoverText = hoverText;
        return port;
    }

    private bool OnAddOre(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        m_ore++;
        return true;
    }

    private bool OnAddFuel(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        m_fuel++;
        return true;
    }
}

/// <summary>
/// A room of a generated dungeon.
/// </summary>
public class Room : MonoBehaviour
{
}

/// <summary>
/// A world location; an interior one keeps its inside under m_interiorTransform.
/// </summary>
public class Location : MonoBehaviour
{
    public Transform m_interiorTransform;
}
