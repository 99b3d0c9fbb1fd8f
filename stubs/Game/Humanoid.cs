// Stand-in for the game's Humanoid: a character that carries items, draws bows and starts attacks with its weapon.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_ammoItem;
    /// <summary>
    /// Items picked up from the ground.
    /// </summary>
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    /// <summary>
    /// The attack started last; a copy of the weapon's attack.
    /// </summary>
    public Attack m_currentAttack;
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public bool m_blocking;
    /// <summary>
    /// Seconds the bow has been drawn; negative while a cancelled draw waits for the button's
    /// release.
    /// </summary>
    public float m_attackDrawTime;

    public virtual GameObject GetHoverObject() => null;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public float GetAttackDrawPercentage()
    {
        Attack attack = GetCurrentWeapon()?.m_shared?.m_attack;
        if (attack == null || !attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return attack.m_drawDurationMin > 0f ? Mathf.Clamp01(m_attackDrawTime / attack.m_drawDurationMin) : 1f;
    }

    /// <summary>
    /// Starts a copy of the weapon's attack, which fires at once.
    /// </summary>
    public bool StartAttack(ItemDrop.ItemData weapon, float drawPercentage)
    {
        if (weapon?.m_shared?.m_attack == null) return false;
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        m_currentAttack.Start(this, weapon, drawPercentage);
        return true;
    }

    /// <summary>
    /// Takes the ground item into the inventory and removes it from the world.
    /// </summary>
    public bool Pickup(GameObject go)
    {
        ItemDrop item = go ? go.GetComponent<ItemDrop>() : null;
        if (!item) return false;
        m_inventory.Add(item.m_itemData);
        Object.Destroy(go);
        return true;
    }
}
