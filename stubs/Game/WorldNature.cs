// Stand-ins for the game's natural scenery, creatures' allegiance and skill kinds: pickables, trees, logs, rocks, destructibles, archery targets, BaseAI, Skills.
using UnityEngine;

/// <summary>
/// Can be picked once.
/// </summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$item_raspberries";
    public bool m_picked;

    public string GetHoverText() => m_picked ? "" : m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup";

    public bool CanBePicked() => !m_picked;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_picked) return false;
        m_picked = true;
        return true;
    }
}

public class TreeBase : MonoBehaviour, Hoverable
{
    public string m_name = "$prop_beech";

    public string GetHoverText() => m_name;
}

public class TreeLog : MonoBehaviour, Hoverable
{
    public string m_name = "$prop_treelog";

    public string GetHoverText() => m_name;
}

public class MineRock : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_deposit_copper";

    public string GetHoverText() => m_name;
}

public class MineRock5 : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_deposit_copper";

    public string GetHoverText() => m_name;
}

public class Destructible : MonoBehaviour
{
}

public class ArcheryTarget : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    /// <summary>
    /// Characters of different factions are enemies, except players and what players spawned.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction first = a.GetFaction(), second = b.GetFaction();
        if (first == second) return false;
        return !(first == Character.Faction.Players && second == Character.Faction.PlayerSpawned ||
            first == Character.Faction.PlayerSpawned && second == Character.Faction.Players);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Bows,
        Crossbows
    }
}
