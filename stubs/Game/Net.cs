// Stand-ins for the game's network layer: ZNet with its player list, ZNetScene's prefabs, ZNetView ownership and ZDOID.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Identifies a networked object.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public ZDOID m_characterID;
        /// <summary>
        /// True when the player shares their position on the map.
        /// </summary>
        public bool m_publicPosition;
    }

    private static ZNet m_instance;
    public static bool s_passwordDialogShowing;

    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public static ZNet instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsPasswordDialogShowing() => s_passwordDialogShowing;

    public List<PlayerInfo> GetPlayerList() => m_players;
}

public class ZNetScene : MonoBehaviour
{
    private static ZNetScene m_instance;

    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject prefab in m_prefabs)
            if (prefab && prefab.name == name) return prefab;
        return null;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// False once the networked object is gone.
    /// </summary>
    public bool m_valid = true;
    /// <summary>
    /// True when this peer owns the object.
    /// </summary>
    public bool m_owner = true;

    public bool IsValid() => m_valid;

    public bool IsOwner() => m_owner;
}
