// Stand-ins for the game's environment and grass: the current weather objects, fog and mist emitters, grass patches drawn with distance LOD.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds the current environment's object and its particle systems (rain, snow, ...).
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    internal GameObject m_currentEnvObject;
    internal GameObject[] m_currentPSystems;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class DistantFogEmitter : MonoBehaviour
{
}

public class MistEmitter : MonoBehaviour
{
}

/// <summary>
/// Grass grows in square patches of m_grassPatchSize under m_grassRoot, kept within m_distance of
/// the local player (or the camera without one). Every frame each patch is told its distance from
/// the camera for its LOD.
/// </summary>
public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }

    internal float m_distance = 40f;
    internal float m_grassPatchSize = 10f;
    internal GameObject m_grassRoot;
    internal readonly Dictionary<(int x, int y), InstanceRenderer> m_patches = new Dictionary<(int x, int y), InstanceRenderer>();

    private void Awake()
    {
        instance = this;
        m_grassRoot = new GameObject("grassroot");
        m_grassRoot.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        Camera camera = Camera.main;
        if (!camera) return;
        Vector3 eye = camera.transform.position;
        Player player = Player.m_localPlayer;
        GeneratePatches(player ? player.transform.position : eye);
        foreach (InstanceRenderer patch in m_patches.Values) patch.CustomUpdate(Vector3.Distance(eye, patch.transform.position), m_distance);
    }

    /// <summary>
    /// Generates the missing patches around center and removes those left more than a patch
    /// beyond the distance.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void GeneratePatches(Vector3 center)
    {
        int cx = Mathf.FloorToInt(center.x / m_grassPatchSize);
        int cy = Mathf.FloorToInt(center.z / m_grassPatchSize);
        int cells = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        for (int y = cy - cells; y <= cy + cells; y++)
        {
            for (int x = cx - cells; x <= cx + cells; x++)
            {
                if (!m_patches.ContainsKey((x, y))) GeneratePatch(center, x, y);
            }
        }
        float limit = m_distance + m_grassPatchSize;
        List<(int x, int y)> removed = new List<(int x, int y)>();
        foreach (KeyValuePair<(int x, int y), InstanceRenderer> patch in m_patches)
        {
            Vector3 offset = patch.Value.transform.position - center;
            offset.y = 0f;
            if (offset.magnitude > limit) removed.Add(patch.Key);
        }
        foreach ((int x, int y) cell in removed)
        {
            Destroy(m_patches[cell].gameObject);
            m_patches.Remove(cell);
        }
    }

    /// <summary>
    /// Generates the patch of cell (x, y) when its centre lies within the distance of center.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void GeneratePatch(Vector3 center, int x, int y)
    {
        Vector3 position = new Vector3((x + 0.5f) * m_grassPatchSize, center.y, (y + 0.5f) * m_grassPatchSize);
        Vector3 offset = position - center;
        offset.y = 0f;
        if (offset.magnitude > m_distance) return;
        GameObject patch = new GameObject("patch " + x + "," + y);
        patch.transform.SetParent(m_grassRoot.transform, false);
        patch.transform.position = position;
        m_patches.Add((x, y), patch.AddComponent<InstanceRenderer>());
    }
}

/// <summary>
/// Draws m_instanceCount grass instances; with m_useLod, fewer of them from half the LOD distance
/// on and none beyond it.
/// </summary>
public class InstanceRenderer : MonoBehaviour
{
    internal bool m_useLod = true;
    public int m_instanceCount = 64;
    public int m_drawCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void CustomUpdate(float distance, float lodDistance)
    {
        float share = 1f;
        if (m_useLod) share = 1f - Mathf.InverseLerp(lodDistance * 0.5f, lodDistance, distance);
        m_drawCount = Mathf.CeilToInt(m_instanceCount * share);
    }
}
