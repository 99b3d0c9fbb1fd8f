// Stand-ins for the game's Utils helpers and its Localization (which gives every text back as it is).
using UnityEngine;

public static class Utils
{
    /// <summary>
    /// Depth-first search below aParent for a transform named aName.
    /// </summary>
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found) return found;
        }
        return null;
    }

    /// <summary>
    /// The prefab's name from an instance's name: everything before the first '(' (as in
    /// "wood_wall(Clone)"), trimmed.
    /// </summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int index = name.IndexOf('(');
        return (index >= 0 ? name.Substring(0, index) : name).Trim();
    }

    /// <summary>
    /// Screen pixels of a world point: x and y across the screen, z the distance in front of the
    /// camera.
    /// </summary>
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 p)
    {
        Vector3 viewport = camera.WorldToViewportPoint(p);
        return new Vector3(viewport.x * Screen.width, viewport.y * Screen.height, viewport.z);
    }
}

public class Localization
{
    private static readonly Localization m_instance = new Localization();

    public static Localization instance => m_instance;

    public string Localize(string text) => text;
}
