// Stand-in for the game's ItemDrop: an item lying in the world, hoverable and picked up by interacting, with its item data.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
    }

    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public Skills.SkillType m_skillType;
        public Attack m_attack = new Attack();
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    /// <summary>
    /// True for an item placed as a building piece rather than dropped.
    /// </summary>
    public bool m_piece;

    private void Awake()
    {
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public bool IsPiece() => m_piece;

    /// <summary>
    /// Height above the item's position where its label sits.
    /// </summary>
    public float GetHoverOffset() => 0.2f;

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public string GetHoverText() => m_itemData.m_shared.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        return !repeat && character.Pickup(gameObject);
    }
}
