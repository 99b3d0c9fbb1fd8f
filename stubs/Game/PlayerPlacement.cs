// Stand-in for the game's Player building and hover rays: each is cast from the game camera's position along its forward.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player
{
    /// <summary>
    /// True while a building tool is equipped.
    /// </summary>
    public bool m_placeMode;
    public GameObject m_placementGhost;
    public float m_maxPlaceDistance = 8f;
    public int m_placeRayMask;
    public int m_removeRayMask;
    /// <summary>
    /// The piece the hammer points at, for repair and removal.
    /// </summary>
    public Piece m_hoveringPiece;
    /// <summary>
    /// The piece taken by the last successful CopyPiece.
    /// </summary>
    public Piece m_copiedPiece;

    public bool InPlaceMode() => m_placeMode;

    /// <summary>
    /// In place mode the ghost follows the placement ray, the hammer target is refreshed, and the
    /// middle mouse button copies the piece under the ray.
    /// </summary>
    private void UpdatePlacement()
    {
        bool found = PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece);
        if (m_placementGhost)
        {
            m_placementGhost.SetActive(found);
            if (found) m_placementGhost.transform.position = point;
        }
        UpdateWearNTearHover();
        if (ZInput.GetMouseButtonDown(2)) CopyPiece();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece)
    {
        if (Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 50f, m_placeRayMask)
            && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            return true;
        }
        point = Vector3.zero;
        normal = Vector3.zero;
        piece = null;
        return false;
    }

    /// <summary>
    /// The nearest hit decides: its creature is reported at any range, and its hoverable object
    /// (or the collider's own object) only within interaction reach of the eye.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        RaycastHit[] hits = Physics.RaycastAll(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, 50f,
            m_interactMask, QueryTriggerInteraction.Collide);
        RaycastHit nearest = default;
        float best = float.PositiveInfinity;
        foreach (RaycastHit hit in hits)
        {
            if (!hit.collider || hit.collider.transform.IsChildOf(transform) || hit.distance >= best) continue;
            best = hit.distance;
            nearest = hit;
        }
        if (float.IsPositiveInfinity(best)) return;
        hoverCreature = nearest.collider.GetComponentInParent<Character>();
        if (Vector3.Distance(m_eye.position, nearest.point) >= m_maxInteractDistance) return;
        Hoverable hoverable = nearest.collider.GetComponentInParent<Hoverable>();
        hover = hoverable is Component component ? component.gameObject : nearest.collider.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWearNTearHover()
    {
        m_hoveringPiece = null;
        if (Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 50f, m_removeRayMask)
            && Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CopyPiece()
    {
        if (!Physics.Raycast(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, out RaycastHit hit, 50f, m_removeRayMask)
            || Vector3.Distance(m_eye.position, hit.point) >= m_maxPlaceDistance) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (!piece) return false;
        m_copiedPiece = piece;
        return true;
    }
}
