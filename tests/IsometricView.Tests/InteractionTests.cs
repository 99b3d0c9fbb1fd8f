/*
 * Checks how the cursor drives interaction under the view: a hover label beside the pointer, use
 * on click, greying and refusal out of reach, click and shift-click on a smelter, refusal of
 * content hidden by the room cutaway, clicks that the inventory panel takes, and Alt-shown ground
 * item labels. Tests place objects with Host.Add, point at them, step frames so the label updates,
 * then click and read the objects' state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace IsometricView.Tests;

public class InteractionTests
{
    private static Host Scene()
    {
        Host host = new();
        host.Frames(3);
        return host;
    }

    private static void Point(Host host, Vector3 world) => ZInput.pointerPosition = host.Camera.WorldToScreenPoint(world);

    /// <summary>
    /// This presses for one frame, then gives three frames after release so the use can complete
    /// before asserts.
    /// </summary>
    private static void Click(Host host)
    {
        ZInput.SetMouseButton(0, true);
        host.Frames();
        ZInput.SetMouseButton(0, false);
        host.Frames(3);
    }

    [Fact]
    public void HoverLabelSitsBesideCursorAndClickUsesTheObject()
    {
        using Host host = Scene();
        Door door = host.Add<Door>("door", new Vector3(2f, 0.5f, 0f));
        Point(host, door.transform.position);
        host.Frames(3);
        TextMeshProUGUI label = host.Plugin.Interactions.DisplayedLabel;
        Assert.NotNull(label);
        Assert.Contains("$piece_door", label.text);
        Assert.Contains("[<color=yellow><b>Left mouse button</b></color>]", label.text);
        // The label is anchored at the pointer's viewport position and offset 20 right and 20 down
        // from it.
        Assert.Equal(ScreenCoordinates.PointerViewport, label.rectTransform.anchorMin);
        Assert.Equal(new Vector2(20f, -20f), label.rectTransform.anchoredPosition);
        Click(host);
        Assert.True(door.m_open);
    }

    [Fact]
    public void ObjectOutOfReachIsGreyedAndNotUsed()
    {
        using Host host = Scene();
        // At 7 units the door is beyond reach, so it is labelled in the hover colour but a click
        // leaves it closed.
        Door door = host.Add<Door>("door", new Vector3(7f, 0.5f, 0f));
        Point(host, door.transform.position);
        host.Frames(3);
        Assert.Equal(PresentationTokens.Current.hoverColor, host.Plugin.Interactions.DisplayedLabel.color);
        Click(host);
        Assert.False(door.m_open);
    }

    [Fact]
    public void SmelterTakesOreOnClickAndFuelOnShiftClick()
    {
        using Host host = Scene();
        Smelter smelter = host.Add<Smelter>("smelter", new Vector3(2f, 0.5f, 0f));
        Point(host, smelter.transform.position);
        host.Frames(3);
        Assert.Contains("$item_copperore", host.Plugin.Interactions.DisplayedLabel.text);
        Assert.Contains("Left Shift + Left mouse button", host.Plugin.Interactions.DisplayedLabel.text);
        Click(host);
        // A plain click adds one ore. Shift-click adds one fuel and leaves the ore count
        // unchanged.
        Assert.Equal((1, 0), (smelter.m_ore, smelter.m_fuel));
        ZInput.SetKey(KeyCode.LeftShift, true);
        Click(host);
        Assert.Equal((1, 1), (smelter.m_ore, smelter.m_fuel));
    }

    [Fact]
    public void HiddenContentIsNeverInteracted()
    {
        using Host host = Scene();
        Door door = host.Add<Door>("door", new Vector3(2f, 0.5f, 0f));
        Piece piece = door.gameObject.AddComponent<Piece>();
        host.Frames(3);
        // The room cutaway's set of hidden storey contents, as when a storey cut hides the door.
        object occlusion = AccessTools.Field(typeof(IsometricCameraController), "visibility").GetValue(host.Plugin.CameraController);
        object room = AccessTools.Field(occlusion.GetType(), "room").GetValue(occlusion);
        ((HashSet<Piece>)AccessTools.Field(room.GetType(), "hiddenContents").GetValue(room)).Add(piece);
        Point(host, door.transform.position);
        host.Frames(3);
        Assert.Null(host.Plugin.Interactions.DisplayedLabel);
        Click(host);
        MethodInfo interact = AccessTools.Method(typeof(Player), "Interact");
        // A direct call to the game's Interact on the door must also return false, not only the
        // cursor path.
        Assert.False((bool)interact.Invoke(host.Player, new object[] { door.gameObject, false, false }));
        Assert.False(door.m_open);
    }

    [Fact]
    public void WorldClickClosesInventoryButClickOverInterfaceIsLeftToIt()
    {
        using Host host = Scene();
        Door door = host.Add<Door>("door", new Vector3(2f, 0.5f, 0f));
        // The 4000×4000 panel under the inventory covers the screen, so the first click lands on
        // interface and must neither close it nor open the door.
        Image panel = Hud.Element<Image>("panel", host.Inventory.transform);
        panel.rectTransform.sizeDelta = new Vector2(4000f, 4000f);
        host.Inventory.Show(null);
        Point(host, door.transform.position);
        host.Frames(3);
        Click(host);
        Assert.True(InventoryGui.IsVisible());
        Assert.False(door.m_open);
        panel.gameObject.SetActive(false);
        // With the panel hidden, the same click reaches the world. It closes the inventory and
        // uses the door.
        Click(host);
        Assert.False(InventoryGui.IsVisible());
        Assert.True(door.m_open);
    }

    [Fact]
    public void ClickOnGroundItemLabelPicksUpOnlyWithinReach()
    {
        using Host host = Scene();
        ItemDrop near = Item(host, "Berries", new Vector3(1f, 0.2f, -1f));
        ItemDrop far = Item(host, "Stone", new Vector3(-6f, 0.2f, 3f));
        ZInput.SetKey(KeyCode.LeftAlt, true);
        // The far item, about 6.7 units away, is tried before the near one, about 1.4 away.
        // Afterwards only Berries are in the inventory and the far drop still exists.
        foreach (ItemDrop item in new[] { far, near })
        {
            host.Frames(2);
            ZInput.pointerPosition = Center(Label(item.m_itemData.m_shared.m_name));
            host.Frames(2);
            Click(host);
        }
        Assert.Equal(new[] { "Berries" }, host.Player.m_inventory.Select(data => data.m_shared.m_name));
        Assert.True(far);
        Assert.False(near);
    }

    [Fact]
    public void AltShowsStackedGroundItemLabelsColouredByReach()
    {
        using Host host = Scene();
        Item(host, "Berries", new Vector3(1f, 0.2f, 1f));
        Item(host, "Stone", new Vector3(1.1f, 0.2f, 1.1f));
        Item(host, "Flint", new Vector3(7f, 0.2f, 0f));
        // The pointer sits near a screen corner away from the items, so only the Alt key can bring
        // their labels up.
        ZInput.pointerPosition = new Vector3(1900f, 1060f, 0f);
        host.Frames(2);
        Assert.Null(Label("Berries"));
        ZInput.SetKey(KeyCode.LeftAlt, true);
        host.Frames(2);
        RectTransform berries = Box("Berries"), stone = Box("Stone");
        // Berries and Stone lie only about 0.14 apart, so their labels must be stacked without
        // overlapping, with x offsets closer than one box width.
        Assert.False(Rect(berries).Overlaps(Rect(stone)));
        Assert.True(Mathf.Abs(berries.anchoredPosition.x - stone.anchoredPosition.x) < berries.sizeDelta.x);
        Assert.Equal(PresentationTokens.Current.textColor, Label("Berries").color);
        // Items within reach use the normal text colour. Flint, 7 units away, uses the idle loot
        // colour.
        Assert.Equal(PresentationTokens.Current.lootIdleText, Label("Flint").color);
        ZInput.SetKey(KeyCode.LeftAlt, false);
        host.Frames(2);
        Assert.Null(Label("Berries"));
    }

    private static ItemDrop Item(Host host, string name, Vector3 position)
    {
        ItemDrop item = host.Add<ItemDrop>(name, position, "item", new Vector3(0.3f, 0.3f, 0.3f));
        item.m_itemData.m_shared.m_name = name;
        return item;
    }

    /// <summary>
    /// This matches only active labels whose parent is a ground item label, so hidden ones count as
    /// absent.
    /// </summary>
    private static TextMeshProUGUI Label(string text) => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
        .FirstOrDefault(label => label.isActiveAndEnabled && label.name == "Name" && label.transform.parent.name == "Ground item label" && label.text == text);

    private static RectTransform Box(string text) => (RectTransform)Label(text).transform.parent;

    private static Rect Rect(RectTransform box) => new(box.anchoredPosition, box.sizeDelta);

    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 2 are
    /// opposite and their midpoint is the label's centre.
    /// </summary>
    private static Vector3 Center(TextMeshProUGUI label)
    {
        Vector3[] corners = new Vector3[4];
        label.rectTransform.GetWorldCorners(corners);
        return (corners[0] + corners[2]) / 2f;
    }
}
