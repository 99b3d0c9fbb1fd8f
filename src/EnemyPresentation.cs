/*
 * Draws ground rings and health bars for on-screen hostile characters, and adjusts the game's own
 * enemy HUD around them. Reflection reaches into EnemyHud's private per-character records to read
 * each bar object and name label, reset hover timers and create the local player's bar. Update
 * runs each frame: it keeps one Entry per visible enemy, shows its own health widget only where
 * the native bar is inactive, and disposes entries whose character is gone or out of view.
 * UpdateNativeVisibility collects CanvasGroups to fade out and hands them to an opacity lease,
 * which Dispose ends.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace IsometricView
{
    /// <summary>
    /// Empty component used only as a tag; DungeonCutaway.IsShell skips renderers that carry it.
    /// </summary>
    internal sealed class FadeProxyMarker : MonoBehaviour
    {
    }

    internal sealed class EnemyPresentation
    {
        /// <summary>
        /// Private record map, read through the non-generic IDictionary interface with Character
        /// keys and HudData values.
        /// </summary>
        private static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static readonly System.Type Data = AccessTools.Inner(typeof(EnemyHud), "HudData");
        private static readonly FieldInfo Timer = AccessTools.Field(Data, "m_hoverTimer");
        private static readonly FieldInfo Gui = AccessTools.Field(Data, "m_gui");
        private static readonly FieldInfo Name = AccessTools.Field(Data, "m_name");
        private static readonly FieldInfo HudRoot = AccessTools.Field(typeof(EnemyHud), "m_hudRoot");
        private static readonly MethodInfo Show = AccessTools.Method(typeof(EnemyHud), "ShowHud");

        /// <summary>
        /// Per-character visuals. The ring exists from the start; the health widget is made only
        /// once the native bar is found inactive.
        /// </summary>
        private sealed class Entry
        {
            internal HealthWidget Health;
            internal readonly SurfaceRing Ring = new SurfaceRing(false);

            internal void Dispose()
            {
                Ring.Dispose();
                Health?.Dispose();
            }
        }

        private readonly Dictionary<Character, Entry> entries = new Dictionary<Character, Entry>();
        private readonly List<Character> characters = new List<Character>();
        private readonly List<Character> removed = new List<Character>();
        private readonly HashSet<Character> visible = new HashSet<Character>();
        private readonly List<CanvasGroup> hiddenNative = new List<CanvasGroup>();
        /// <summary>
        /// Keys on the group itself, records its alpha, sets the alpha to zero while leased, and
        /// writes the recorded alpha back on release.
        /// </summary>
        private readonly StateLease<CanvasGroup, float> nativeOpacity = new StateLease<CanvasGroup, float>(
            group => group, group => group.alpha, (group, _) => group.alpha = 0f, (group, alpha) => group.alpha = alpha);

        /// <summary>
        /// Requires a live camera, player and character. It excludes players, the dead and
        /// HUD-suppressed characters, keeps only those hostile to the player, and tests the
        /// viewport position of the centre point.
        /// </summary>
        internal static bool Visible(Camera camera, Player player, Character character) =>
            camera && player && character && character != player && !character.IsPlayer() && !character.IsDead() && !character.m_hideHud
            && BaseAI.IsEnemy(player, character)
            && ScreenSpaceMath.InViewport(CameraRelativeMovement.ToNumerics(camera.WorldToViewportPoint(character.GetCenterPoint())));

        /// <summary>
        /// Runs only while the isometric camera is active and allowed. It zeroes the hover timer of
        /// each native record for a visible enemy, or for a player whose bar the combat HUD wants
        /// shown.
        /// </summary>
        internal static void KeepNativeBars(EnemyHud hud)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || !plugin.CameraController.Active || !plugin.Guard.IsCameraViewAllowed()) return;
            if (Huds.GetValue(hud) is not IDictionary data) return;
            foreach (DictionaryEntry entry in data)
                if (Visible(plugin.CameraController.Camera, Player.m_localPlayer, entry.Key as Character)
                    || (entry.Key is Player other && plugin.CombatHud.ShowPlayerBar(other)))
                    Timer.SetValue(entry.Value, 0f);
        }

        /// <summary>
        /// The non-generic indexer returns null for a missing key, so this yields null when the
        /// character has no native record.
        /// </summary>
        private static object NativeData(Character character) =>
            character && EnemyHud.instance && Huds.GetValue(EnemyHud.instance) is IDictionary data ? data[character] : null;

        /// <summary>
        /// When the player has a record but its GUI object is missing or destroyed, that stale
        /// record is removed before ShowHud is invoked for the player with false as its second
        /// argument.
        /// </summary>
        internal static void EnsureLocalBar(EnemyHud hud, Player player)
        {
            if (NativeBar(player)) return;
            if (NativeData(player) != null) hud.RemoveCharacterHud(player);
            Show.Invoke(hud, new object[] { player, false });
        }

        internal static GameObject NativeBar(Character character)
        {
            object data = NativeData(character);
            return data == null ? null : Gui.GetValue(data) as GameObject;
        }

        internal static GameObject NativeName(Player player)
        {
            object data = NativeData(player);
            // Null when there is no record, when the name field is not a TMP_Text, or when the
            // label has been destroyed.
            return data == null || Name.GetValue(data) is not TMP_Text label || !label ? null : label.gameObject;
        }

        /// <summary>
        /// Bosses are reported as not visible here, so Update gives visible bosses this class's own
        /// widget.
        /// </summary>
        private static bool NativeBarVisible(Character character)
        {
            if (character.IsBoss()) return false;
            GameObject bar = NativeBar(character);
            return bar && bar.activeInHierarchy;
        }

        /// <summary>
        /// Returns the native bar when it is active, otherwise this class's widget root if one was
        /// made, otherwise null.
        /// </summary>
        internal GameObject OverheadBar(Character character) =>
            NativeBarVisible(character) ? NativeBar(character)
                : entries.TryGetValue(character, out Entry entry) && entry.Health != null ? entry.Health.Root.gameObject : null;

        /// <summary>
        /// hiddenNative is rebuilt on every call. With a window open, the whole native HUD root is
        /// hidden; otherwise only active boss bars that TargetPicker.Retain does not keep are
        /// hidden.
        /// </summary>
        internal void UpdateNativeVisibility(IsometricCameraController controller, Player player, bool windowOpen)
        {
            hiddenNative.Clear();
            EnemyHud hud = EnemyHud.instance;
            if (hud && windowOpen) HideNative(HudRoot.GetValue(hud) as GameObject);
            else if (hud && Huds.GetValue(hud) is IDictionary data)
                foreach (DictionaryEntry entry in data)
                {
                    if (entry.Key is not Character character || !character || !character.IsBoss()) continue;
                    GameObject bar = Gui.GetValue(entry.Value) as GameObject;
                    if (bar && bar.activeInHierarchy && !TargetPicker.Retain(character, player, controller)) HideNative(bar);
                }
            nativeOpacity.Begin(hiddenNative);
        }

        /// <summary>
        /// Adds a CanvasGroup when the node lacks one, so its alpha can be driven by the lease.
        /// </summary>
        private void HideNative(GameObject node)
        {
            if (!node) return;
            CanvasGroup group = node.GetComponent<CanvasGroup>();
            hiddenNative.Add(group ? group : node.AddComponent<CanvasGroup>());
        }

        internal void Update(Camera camera, Player player, Hud hud, RectTransform root, bool groundRings)
        {
            visible.Clear();
            characters.Clear();
            // With the HUD hidden by the user the list stays empty, so every entry is disposed
            // below.
            if (!Hud.IsUserHidden()) characters.AddRange(Character.GetAllCharacters());
            // Sorting by instance ID gives a fixed processing order across frames.
            characters.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            foreach (Character character in characters)
            {
                if (!Visible(camera, player, character)) continue;
                visible.Add(character);
                if (!entries.TryGetValue(character, out Entry entry))
                {
                    entry = new Entry();
                    entries.Add(character, entry);
                }
                if (groundRings) entry.Ring.Update(character);
                else entry.Ring.Hide();
                // Where the native bar shows, this class's widget is deactivated rather than
                // disposed, so it can be reused later.
                if (NativeBarVisible(character))
                    entry.Health?.Root.gameObject.SetActive(false);
                else
                {
                    if (entry.Health == null)
                    {
                        // Created lazily with a bottom-centre pivot, so its lower edge sits at the
                        // point placed above the head.
                        entry.Health = new HealthWidget(hud, root, PresentationTokens.Current.playerWidth, true);
                        entry.Health.Root.pivot = new Vector2(.5f, 0f);
                    }
                    entry.Health.Update(character, true);
                    ScreenCoordinates.PlaceAbove(entry.Health.Root, camera, character.GetTopPoint() + Vector3.up * PresentationTokens.Current.headOffset, true);
                }
            }
            // Keys are collected first because a Dictionary cannot be modified while it is
            // enumerated. Destroyed characters and those not visible this frame are dropped.
            removed.Clear();
            foreach (KeyValuePair<Character, Entry> entry in entries)
                if (!entry.Key || !visible.Contains(entry.Key)) removed.Add(entry.Key);
            foreach (Character character in removed) { entries[character].Dispose(); entries.Remove(character); }
        }

        /// <summary>
        /// Ends the opacity lease before releasing every entry's ring and widget.
        /// </summary>
        internal void Dispose()
        {
            nativeOpacity.End();
            hiddenNative.Clear();
            foreach (Entry entry in entries.Values) entry.Dispose();
            entries.Clear(); visible.Clear(); characters.Clear(); removed.Clear();
        }
    }
}
