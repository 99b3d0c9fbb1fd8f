/*
 * Adjusts the game's native character HUD bars each frame. Other players' bars fade with distance.
 * The local player's bar is forced visible, moved above its head and can have health graphics or
 * name hidden. Every change records the original alpha, active state, enabled flag or position,
 * and Restore undoes them all. Prepare and Update both call Restore first, so changes last only
 * until the next call or Dispose.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace IsometricView;

internal sealed class RemotePlayerPresentation
{
    internal const float LocalLift = .25f;
    private readonly Dictionary<CanvasGroup, float> opacity = [];
    private readonly Dictionary<GameObject, bool> visibility = [];
    /// <summary>
    /// graphics is a scratch list reused for child lookups, and hiddenGraphics lists what Update
    /// disabled and must re-enable.
    /// </summary>
    private readonly List<Graphic> graphics = [], hiddenGraphics = [];
    private EnemyHud owner;
    private Player localPlayer;
    private RectTransform movedBar;
    private Vector3 previousPosition;

    internal void Prepare(EnemyHud hud, Player player)
    {
        Restore();
        // Switching to another HUD or player disposes the old pair first.
        if (owner != hud || localPlayer != player)
        {
            Dispose();
            owner = hud;
            localPlayer = player;
        }

        if (!player || player.IsDead() || Hud.IsUserHidden()) return;
        EnemyPresentation.EnsureLocalBar(hud, player);
    }

    /// <summary>
    /// Returns 0 for missing or dead players, a user-hidden HUD, or a centre off screen. It returns
    /// 1 for the local player and for players listed in ZNet with a public position. Other players
    /// get a fade by distance.
    /// </summary>
    internal static float Opacity(Camera camera, Player local, Player player)
    {
        if (!camera || !local || !player || player.IsDead() || Hud.IsUserHidden())
            return 0f;
        if (!camera.WorldToViewportPoint(player.GetCenterPoint()).ToNumerics()
                .InViewport()) return 0f;

        if (player == local) return 1f;
        if (ZNet.instance)
            foreach (var p in ZNet.instance.GetPlayerList())
                if (p.m_characterID == player.GetZDOID() && p.m_publicPosition) return 1f;
        return RemotePlayerVisibility.Opacity(
            Vector3.Distance(local.transform.position, player.transform.position),
            false, 10f, 30f);
    }

    internal RectTransform Update(
        Camera camera,
        Player local,
        IsometricConfig settings)
    {
        Restore();
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == local) continue;
            var bar = EnemyPresentation.NativeBar(player);
            if (!bar) continue;
            float amount = Opacity(camera, local, player);
            // Bars already at full fade or inactive are left untouched. The original alpha is
            // stored before scaling, so 1 × 0.4 gives 0.4.
            if (amount < 1f && bar.activeInHierarchy)
            {
                var barGroup = bar.GetComponent<CanvasGroup>();
                if (!barGroup) barGroup = bar.AddComponent<CanvasGroup>();
                opacity[barGroup] = barGroup.alpha;
                barGroup.alpha *= amount;
            }
        }

        var localBar = EnemyPresentation.NativeBar(local);
        if (!localBar || Opacity(camera, local, local) <= 0f) return null;
        if (localBar.transform is not RectTransform rect) return null;
        SetVisible(localBar, true);
        if (!localBar.activeInHierarchy) return null;
        var group = localBar.GetComponent<CanvasGroup>();
        // A faded local bar is raised to full alpha, and its old value is kept for Restore.
        if (group && group.alpha < 1f)
        {
            opacity[group] = group.alpha;
            group.alpha = 1f;
        }

        movedBar = rect;
        previousPosition = rect.anchoredPosition3D;
        // The bar is placed at the screen point 0.55 units above the head.
        var p = Utils.WorldToScreenPointScaled(camera,
            local.GetHeadPoint() + Vector3.up * .55f);
        rect.position = new Vector3(p.x, p.y, rect.position.z);
        if (!settings.PlayerHealthBar.Value)
        {
            var playerName = EnemyPresentation.NativeName(local);
            // Disables each enabled graphic except those under the name node, recording each for
            // Restore.
            rect.GetComponentsInChildren(true, graphics);
            foreach (var graphic in graphics)
            {
                if (!graphic.enabled ||
                    (playerName &&
                     graphic.transform.IsChildOf(playerName.transform))) continue;
                hiddenGraphics.Add(graphic);
                graphic.enabled = false;
            }
            graphics.Clear();
        }
        if (!settings.PlayerName.Value)
            SetVisible(EnemyPresentation.NativeName(local), false);
        return rect;
    }

    private void SetVisible(GameObject node, bool visible)
    {
        // Skipping nodes already recorded keeps the first, true original state.
        if (!node || node.activeSelf == visible || visibility.ContainsKey(node))
            return;
        visibility.Add(node, node.activeSelf);
        node.SetActive(visible);
    }

    private void Restore()
    {
        foreach (var graphic in hiddenGraphics)
            if (graphic) graphic.enabled = true;
        hiddenGraphics.Clear();
        // Destroyed objects fail the Unity checks and are skipped.
        if (movedBar) movedBar.anchoredPosition3D = previousPosition;
        movedBar = null;
        foreach (var pair in opacity)
            if (pair.Key) pair.Key.alpha = pair.Value;
        foreach (var pair in visibility)
            if (pair.Key) pair.Key.SetActive(pair.Value);
        opacity.Clear();
        visibility.Clear();
    }

    internal void Dispose()
    {
        Restore();
        // The local bar is removed only while this owner is still the current EnemyHud instance.
        if (owner && localPlayer && ReferenceEquals(owner, EnemyHud.instance))
            owner.RemoveCharacterHud(localPlayer);
        owner = null;
        localPlayer = null;
    }
}
