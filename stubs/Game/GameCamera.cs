// Stand-in for the game's GameCamera: a third-person camera behind the local player's look direction that captures the mouse.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;

    public Camera m_camera;
    public Camera m_skyCamera;
    public float m_fov = 65f;
    /// <summary>
    /// Distance from the player's eye to the camera.
    /// </summary>
    public float m_distance = 4f;
    public bool m_freeFly;

    public static GameCamera instance => m_instance;

    public static bool InFreeFly() => m_instance && m_instance.m_freeFly;

    private void Awake()
    {
        m_instance = this;
        if (!m_camera) m_camera = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    /// <summary>
    /// Places the camera m_distance behind the player's eye along the look yaw and pitch, and
    /// applies m_fov to the camera and the sky camera.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player || !m_camera) return;
        Vector3 look = player.GetLookDir();
        look.y = 0f;
        float yaw = look.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(look).eulerAngles.y : 0f;
        Quaternion rotation = Quaternion.Euler(player.m_lookPitch, yaw, 0f);
        transform.SetPositionAndRotation(player.GetHeadPoint() - rotation * Vector3.forward * m_distance, rotation);
        m_camera.fieldOfView = m_fov;
        if (m_skyCamera) m_skyCamera.fieldOfView = m_fov;
    }

    /// <summary>
    /// While the local player plays with no menu, console, chat, map, store or inventory open the
    /// cursor is locked and hidden; otherwise it is free and shown.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() &&
            !Minimap.IsOpen() && !StoreGui.IsVisible() && !InventoryGui.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus());
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
    }
}
