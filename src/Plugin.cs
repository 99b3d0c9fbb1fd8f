/*
 * Adds an isometric, cursor-driven camera and control scheme to the game as a BepInEx plugin.
 * Awake looks up seventeen game methods and patches each with the hook of the same index in
 * RuntimePatches, then runs the extra installers. Any exception in an install, a frame or a hook
 * goes to Fail, which switches the plugin off, restores vanilla state and removes every patch this
 * instance made. Update handles hotkeys and reports foreign patches every five seconds, and
 * Present runs before the controlled camera culls. The static hooks read Plugin.Instance and run
 * the vanilla code when it is null. PresentationTokens loads its presentation values from an
 * embedded JSON resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace IsometricView
{
    /// <summary>
    /// Soft dependencies only affect load order: when those plugins are installed this one loads
    /// after them, and without them it still loads.
    /// </summary>
    [BepInPlugin(Guid, "IsometricView", PluginVersion)]
    [BepInDependency("mironia.valheim.vanillachestitemcategory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("prirazo.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fenlaren.valheim.enemyhudrework", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "mironia.valheim.isometricview";
        public const string PluginVersion = "0.2.0";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object; every
        /// static hook treats null as "run vanilla".
        /// </summary>
        internal static Plugin Instance;
        internal IsometricConfig Settings;
        internal InputContextGuard Guard;
        internal readonly IsometricCameraController CameraController = new IsometricCameraController();
        internal readonly CursorFacingController Facing = new CursorFacingController();
        internal readonly CursorDrawIndicator ChargeIndicator = new CursorDrawIndicator();
        /// <summary>
        /// Three separate CenterCrosshairVisibility instances handle the center crosshair, the bow
        /// crosshair while UI is open, and the hover name text; each Hide is undone by Restore on
        /// the same instance.
        /// </summary>
        internal readonly CenterCrosshairVisibility CenterCrosshair = new CenterCrosshairVisibility();
        internal readonly CenterCrosshairVisibility InventoryBowCrosshair = new CenterCrosshairVisibility();
        internal readonly KeyHintVisibility KeyHintsVisibility = new KeyHintVisibility();
        internal readonly IsometricHudController CombatHud = new IsometricHudController();
        internal readonly CursorInteractionController Interactions = new CursorInteractionController();
        internal readonly CenterCrosshairVisibility HoverTextVisibility = new CenterCrosshairVisibility();
        /// <summary>
        /// The bow fields are used only by BowInput: bowPlayer detects a change of player, and
        /// bowManaged keeps the gate running until the button is released.
        /// </summary>
        private readonly BowReleaseGate bowGate = new BowReleaseGate();
        private bool bowManaged;
        private Player bowPlayer;
        private Harmony harmony;
        /// <summary>
        /// Turns true only after every required install succeeds, and false again in Fail or
        /// OnDestroy; Update, Present and the Guard's enabled predicate all read it.
        /// </summary>
        private bool available;
        /// <summary>
        /// Starts at zero, so the first Update after install already runs a conflict check.
        /// </summary>
        private float nextConflictCheck;
        /// <summary>
        /// Index-aligned with RuntimePatches.Names: targets[i] is patched with the hook named
        /// Names[i], and the patch kind is picked by that same index.
        /// </summary>
        private MethodBase[] targets;
        private readonly HashSet<string> reportedCompatiblePatches = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> reportedOverlaps = new HashSet<string>(StringComparer.Ordinal);

        private void Awake()
        {
            Instance = this;
            Settings = new IsometricConfig(Config);
            // The Guard receives a lambda, so every check sees the current value of available and
            // of the component's enabled state.
            Guard = new InputContextGuard(Settings, () => available && isActiveAndEnabled, NativeInputGate.IsAllowed);
            try
            {
                // Reordering or inserting entries shifts the pairing with Names and the index
                // tests in the loop below.
                targets = new MethodBase[]
                {
                    AccessTools.Method(typeof(GameCamera), "UpdateCamera", new Type[] { typeof(float) }),
                    AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture", Type.EmptyTypes),
                    AccessTools.Method(typeof(Player), "SetMouseLook", new Type[] { typeof(Vector2) }),
                    AccessTools.Method(typeof(Player), "SetControls"),
                    AccessTools.Method(typeof(Attack), "GetProjectileSpawnPoint", new Type[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType() }),
                    AccessTools.Method(typeof(Player), "UpdateAttackBowDraw", new Type[] { typeof(ItemDrop.ItemData), typeof(float) }),
                    AccessTools.Method(typeof(Player), "AlwaysRotateCamera", Type.EmptyTypes),
                    AccessTools.Method(typeof(Hud), "UpdateCrosshair", new Type[] { typeof(Player), typeof(float) }),
                    AccessTools.Method(typeof(KeyHints), "UpdateHints", Type.EmptyTypes),
                    AccessTools.Method(typeof(Player), "PieceRayTest"),
                    AccessTools.Method(typeof(Player), "FindHoverObject"),
                    AccessTools.Method(typeof(Attack), "FireProjectileBurst"),
                    AccessTools.Method(typeof(EnemyHud), "TestShow", new Type[] { typeof(Character), typeof(bool) }),
                    AccessTools.Method(typeof(EnemyHud), "LateUpdate", Type.EmptyTypes),
                    AccessTools.Method(typeof(Player), "Interact", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) }),
                    AccessTools.Method(typeof(Player), "UpdateWearNTearHover", Type.EmptyTypes),
                    AccessTools.Method(typeof(Player), "CopyPiece", Type.EmptyTypes)
                };
                // A single missing method stops the install before anything is patched; Fail then
                // runs with harmony still null, so there is nothing to unpatch.
                if (targets.Any(method => method == null)) throw new MissingMethodException("A required Valheim camera/input contract is missing.");
                harmony = new Harmony(Guid);
                // Runs before this plugin's own patches are added, so patches other plugins
                // already made are logged at startup.
                ReportOverlaps();
                for (int index = 0; index < targets.Length; index++)
                {
                    HarmonyMethod method = new HarmonyMethod(typeof(RuntimePatches), RuntimePatches.Names[index]);
                    // Camera update, mouse capture and enemy visibility (indices 0, 1, 12) get
                    // Priority.Last, so they are ordered after other plugins' patches of the same
                    // kind on those methods.
                    if (index == 0 || index == 1 || index == 12) method.priority = Priority.Last;
                    // Indices 9, 10, 11, 15 and 16 are transpilers, 4, 6, 7, 8 and 12 are
                    // postfixes, and 0, 1, 2, 3, 5, 13 and 14 are prefixes.
                    if (index >= 9 && index <= 11 || index == 15 || index == 16) harmony.Patch(targets[index], transpiler: method);
                    else if (index == 4 || index == 6 || index == 7 || index == 8 || index == 12) harmony.Patch(targets[index], postfix: method);
                    else harmony.Patch(targets[index], prefix: method);
                }
                // These three installers have no catch of their own, so a failure reaches the
                // outer catch and Fail removes all patches, including the ones just applied.
                RoomTopology.Install(harmony);
                CombatTextRange.Install(harmony);
                ChestFilterTooltip.Install(harmony);
                // Optional installers: a failure is only logged as a warning and the main hooks
                // stay in place.
                try { GrassCameraLod.Install(harmony); }
                catch (Exception exception) { Warn("Isometric grass distance unavailable: " + exception.Message); }
                try { WiresAllyHud.Install(harmony); }
                catch (Exception exception) { Warn("Wire's own nameplate compatibility unavailable: " + exception.Message); }
                try { PathOfValheiman.Install(harmony); }
                catch (Exception exception) { Warn("Path of Valheiman experience HUD compatibility unavailable: " + exception.Message); }
                available = true;
                // onPreCull fires for every camera; Present filters for the controlled one.
                Camera.onPreCull += Present;
                Logger.LogInfo("IsometricView " + PluginVersion + ": local camera/input hooks installed. Camera defaults require in-game validation.");
            }
            catch (Exception exception) { Fail(exception); }
        }

        private void Update()
        {
            if (!available) return;
            try
            {
                // KeyCode.None turns the hotkey off.
                KeyCode toggle = Settings.ViewToggleKey.Value;
                // The key is ignored while the configuration window, console, text input or
                // focused chat could be receiving it.
                if (toggle != KeyCode.None && ZInput.GetKeyDown(toggle) && Player.m_localPlayer &&
                    !InputContextGuard.ConfigurationWindowOpen() && !Console.IsVisible() &&
                    !TextInput.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()))
                {
                    // The check against the toggle key stops a Ctrl toggle from acting as its own
                    // modifier: with the toggle set to LeftControl, pressing it alone counts only
                    // if RightControl is also held, so a bare press flips Enabled.
                    bool cutawayRequested = toggle != KeyCode.LeftControl && ZInput.GetKey(KeyCode.LeftControl) ||
                        toggle != KeyCode.RightControl && ZInput.GetKey(KeyCode.RightControl);
                    if (cutawayRequested)
                    {
                        // Ctrl plus the toggle key never falls through to the enable toggle; if
                        // the camera is inactive or cursor input is blocked, nothing happens.
                        if (CameraController.Active && Guard.IsCursorInputAllowed())
                        {
                            Settings.BuildingCutaway.Value = !Settings.BuildingCutaway.Value;
                            Config.Save();
                            Logger.LogInfo("Building cutaway " + (Settings.BuildingCutaway.Value ? "enabled" : "disabled") + " with Ctrl+" + toggle + ".");
                        }
                    }
                    else
                    {
                        Settings.Enabled.Value = !Settings.Enabled.Value;
                        Config.Save();
                        // Suspending after either flip returns everything to vanilla state at
                        // once; the camera is driven again through the CameraUpdate prefix.
                        SuspendControl();
                        Logger.LogInfo("IsometricView " + (Settings.Enabled.Value ? "enabled" : "disabled") + " with " + toggle + ".");
                    }
                }
                // Alt+arrow turning is ignored while the orbit input is held.
                if (CameraController.Active && Guard.IsCursorInputAllowed() && !CameraController.IsOrbitHeld(Guard, Settings))
                {
                    bool alt = ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);
                    bool left = ZInput.GetKeyDown(KeyCode.LeftArrow), right = ZInput.GetKeyDown(KeyCode.RightArrow);
                    // left != right means exactly one arrow went down this frame; both or neither
                    // gives no turn.
                    if (alt && left != right) CameraController.Turn(CameraMath.ArrowTurn(left, right));
                }
                if (Time.unscaledTime >= nextConflictCheck)
                {
                    // Unscaled time keeps the five-second interval running when the game's time
                    // scale is zero.
                    nextConflictCheck = Time.unscaledTime + 5;
                    ReportOverlaps();
                }
                Interactions.Tick(this);
                // A blocked camera view suspends everything; a view that is allowed but without
                // cursor input keeps the camera and only restores facing and the charge indicator.
                if (!Guard.IsCameraViewAllowed()) SuspendControl();
                else if (!Guard.IsCursorInputAllowed()) { Facing.Restore(); ChargeIndicator.Restore(); }
            }
            catch (Exception exception) { Fail(exception); }
        }

        private void Present(Camera camera)
        {
            // Skips cameras other than the controlled one, so the work below happens once per
            // frame.
            if (!available || !CameraController.Active || camera != CameraController.Camera) return;
            try
            {
                CameraController.Present(Guard);
                // The HUD counts as covered by UI when a modal is open, or when the inventory GUI
                // is visible but the interaction controller reports its inventory panel as not
                // visible.
                bool hudUi = Guard.IsModalUiOpen() || (InventoryGui.IsVisible() && !CursorInteractionController.InventoryPanelVisible());
                CombatHud.Update(CameraController, Player.m_localPlayer, Guard.IsGameplayInputAllowed(),
                    Guard.IsModeAllowed() && !Guard.IsUiOpen(), hudUi, Settings);
                Interactions.Update(this);
            }
            catch (Exception exception) { Fail(exception); }
        }

        /// <summary>
        /// Collects, for each target, the owners of patches PatchCompatibility does not recognise,
        /// and warns once per method and owner; it never removes or reapplies anything.
        /// </summary>
        private void ReportOverlaps()
        {
            foreach (MethodBase target in targets)
            {
                Patches owners = Harmony.GetPatchInfo(target);
                // GetPatchInfo returns null for a method nobody has patched.
                if (owners == null) continue;
                HashSet<string> unexpected = new HashSet<string>(StringComparer.Ordinal);
                InspectPatches(target, owners.Prefixes, "prefix", unexpected);
                InspectPatches(target, owners.Postfixes, "postfix", unexpected);
                InspectPatches(target, owners.Transpilers, "transpiler", unexpected);
                InspectPatches(target, owners.Finalizers, "finalizer", unexpected);
                if (unexpected.Count == 0) continue;
                // Sorting by ordinal owner name gives a stable warning order between checks.
                string[] blocked = unexpected.OrderBy(owner => owner, StringComparer.Ordinal).ToArray();
                foreach (string owner in blocked)
                {
                    // The key uses the declaring type's full name, so methods with the same name
                    // on different types are reported separately.
                    string key = target.DeclaringType?.FullName + "." + target.Name + ":" + owner;
                    if (reportedOverlaps.Add(key)) Logger.LogWarning("Camera/input overlap: " + target.DeclaringType?.Name + "." + target.Name +
                        " is also patched by " + owner + ". Isometric control remains available; test the combined behavior. Use F8 to return to vanilla if needed. No re-patching will be attempted.");
                }
            }
        }

        /// <summary>
        /// Own patches are skipped by owner id; any other patch is looked up by target, owner,
        /// patch kind, patch method and its assembly version, and is either added to the blocked
        /// set or logged once as compatible.
        /// </summary>
        private void InspectPatches(MethodBase target, IEnumerable<Patch> patches, string kind, HashSet<string> blocked)
        {
            foreach (Patch patch in patches)
            {
                if (patch.owner == Guid) continue;
                MethodInfo method = patch.PatchMethod;
                bool compatible = PatchCompatibility.IsKnownCompatible(
                    target.DeclaringType?.FullName, target.Name, patch.owner, kind, method?.DeclaringType?.FullName,
                    method?.Name, method?.DeclaringType?.Assembly.GetName().Version.ToString());
                if (!compatible) { blocked.Add(patch.owner); continue; }
                string key = patch.owner + ":" + target.Name + ":" + kind + ":" + method.Name;
                if (reportedCompatiblePatches.Add(key)) Logger.LogInfo("Compatible camera hook: " + patch.owner + " " + method.DeclaringType?.FullName + "." + method.Name +
                    ". Isometric control remains available and yields to building/UI contexts.");
            }
        }

        /// <summary>
        /// Clearing available first stops Update and Present; the hooks that call this then return
        /// true, so the vanilla method still runs for the call that failed.
        /// </summary>
        internal void Fail(Exception error)
        {
            // UnpatchSelf removes only patches owned by this Harmony instance's id.
            available = false; SuspendControl(); harmony?.UnpatchSelf();
            Logger.LogError("IsometricView disabled; vanilla control restored after an error: " + error);
        }
        internal void LogMaterial(string message) { Logger.LogInfo(message); }
        internal void LogVisibility(string message) { Logger.LogInfo(message); }
        internal void Warn(string message) { Logger.LogWarning(message); }

        /// <summary>
        /// Restores every controller to vanilla; it is called on toggle, failure, disable, destroy,
        /// and from the camera hook and Update whenever the view is not allowed.
        /// </summary>
        internal void SuspendControl()
        {
            CameraController.Suspend(); Facing.Restore(); ChargeIndicator.Restore(); CenterCrosshair.Restore();
            InventoryBowCrosshair.Restore(); KeyHintsVisibility.Restore(); CombatHud.Suspend();
            HoverTextVisibility.Restore(); Interactions.Suspend();
        }
        /// <summary>
        /// Runs before the game's bow draw update. Once a ranged draw starts under isometric
        /// aiming, bowManaged keeps the gate active after aiming stops, until the mouse button is
        /// also released.
        /// </summary>
        internal void BowInput(Player player, ItemDrop.ItemData weapon, ref float drawTime, ref bool attackHold, ZSyncAnimation animation)
        {
            if (!Guard.IsLocal(player)) return;
            // Switching to another player resets management so earlier state does not carry over.
            if (bowPlayer != player) { bowPlayer = player; bowManaged = false; }
            bool aiming = Guard.IsGameplayInputAllowed() && CameraController.Active && MouseAimController.IsRanged(weapon);
            if (aiming) bowManaged = true;
            if (!bowManaged) return;
            bool held = ZInput.GetMouseButton(0);
            // When the gate fires, the draw is cancelled: draw time goes to -1, the hold flag is
            // cleared and the weapon's draw animation bool is reset.
            if (bowGate.Step(aiming, held))
            {
                drawTime = -1f; attackHold = false;
                string animationState = weapon?.m_shared?.m_attack?.m_drawAnimationState;
                if (animation && !string.IsNullOrEmpty(animationState)) animation.SetBool(animationState, false);
            }
            if (!aiming && !held) bowManaged = false;
        }

        private void OnDisable() { SuspendControl(); }
        /// <summary>
        /// Unsubscribes the pre-cull handler and removes the patches before clearing Instance, and
        /// clears it only if no newer instance replaced it.
        /// </summary>
        private void OnDestroy() { available = false; Camera.onPreCull -= Present; SuspendControl(); harmony?.UnpatchSelf(); if (Instance == this) Instance = null; }
    }

    internal static class RuntimePatches
    {
        /// <summary>
        /// Index-aligned with Plugin.targets; HammerRay appears twice because both of the last two
        /// targets use the same transpiler.
        /// </summary>
        internal static readonly string[] Names =
        {
            "CameraUpdate", "MouseCapture", "MouseLook", "Controls", "ProjectileDirection", "BowDraw",
            "FaceCursor", "DrawIndicator", "HideKeyHints", "BuildingRay", "HoverRay", "PreciseShot",
            "VisibleEnemy", "EnemyTimers", "Interaction", "HammerRay", "HammerRay"
        };

        /// <summary>
        /// Prefix on Player.Interact: returning false skips the game's interaction. Vanilla runs
        /// for a non-local player, an inactive camera, or after an error; otherwise hidden content,
        /// or a refusal from the interaction controller, blocks it.
        /// </summary>
        internal static bool Interaction(Player __instance, GameObject __0)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || !plugin.Guard.IsLocal(__instance) || !plugin.CameraController.Active) return true;
            try { return !plugin.CameraController.IsHiddenContent(__0) && plugin.Interactions.AllowNativeInteraction(plugin, __instance); }
            catch (Exception exception) { plugin.Fail(exception); return true; }
        }

        /// <summary>
        /// All three cursor-ray transpilers share CursorTranspilers.CursorRay and differ only in
        /// the two flags: the first is set for building and hammer, the second only for hammer.
        /// </summary>
        internal static IEnumerable<CodeInstruction> BuildingRay(IEnumerable<CodeInstruction> source)
            => CursorTranspilers.CursorRay(source, true, false);
        internal static IEnumerable<CodeInstruction> HammerRay(IEnumerable<CodeInstruction> source)
            => CursorTranspilers.CursorRay(source, true, true);
        internal static IEnumerable<CodeInstruction> HoverRay(IEnumerable<CodeInstruction> source)
            => CursorTranspilers.CursorRay(source, false, false);
        internal static IEnumerable<CodeInstruction> PreciseShot(IEnumerable<CodeInstruction> source)
            => CursorTranspilers.PrecisionSpread(source);

        /// <summary>
        /// Postfix on EnemyHud.TestShow with Priority.Last. For players the result is replaced by
        /// ShowPlayerBar, which may also hide a bar; other characters are only ever forced visible,
        /// never hidden.
        /// </summary>
        internal static void VisibleEnemy(Character __0, ref bool __result)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            try
            {
                if (plugin.CameraController.Active && plugin.Guard.IsCameraViewAllowed() && __0 is Player peer)
                    __result = plugin.CombatHud.ShowPlayerBar(peer);
                else if (plugin.CameraController.Active && plugin.Guard.IsCameraViewAllowed() &&
                    EnemyPresentation.Visible(plugin.CameraController.Camera, Player.m_localPlayer, __0)) __result = true;
            }
            catch (Exception exception) { plugin.Fail(exception); }
        }

        /// <summary>
        /// Void prefix, so the game's LateUpdate always runs afterwards. KeepNativeBars runs even
        /// when the plugin is inactive or missing, and the catch uses Instance?. because plugin is
        /// declared inside the try.
        /// </summary>
        internal static void EnemyTimers(EnemyHud __instance)
        {
            try
            {
                Plugin plugin = Plugin.Instance;
                if (plugin != null && plugin.CameraController.Active && plugin.Guard.IsCameraViewAllowed())
                    plugin.CombatHud.PreparePlayerBars(__instance, Player.m_localPlayer);
                EnemyPresentation.KeepNativeBars(__instance);
            }
            catch (Exception exception) { Plugin.Instance?.Fail(exception); }
        }

        /// <summary>
        /// Prefix on GameCamera.UpdateCamera: returning false replaces the vanilla camera update
        /// for the frame. When the view is blocked or the camera is missing, control is suspended
        /// and vanilla runs.
        /// </summary>
        internal static bool CameraUpdate(GameCamera __instance, float dt, Camera ___m_camera, float ___m_fov)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return true;
            try
            {
                if (!plugin.Guard.IsCameraViewAllowed() || !___m_camera) { plugin.SuspendControl(); return true; }
                plugin.CameraController.Update(__instance, ___m_camera, __instance.m_skyCamera, ___m_fov, dt, plugin.Guard, plugin.Settings);
                // Facing is applied here and again in MouseLook, both times skipped while the
                // orbit owns the middle button.
                if (plugin.Guard.IsCursorInputAllowed() && !plugin.CameraController.OrbitOwnsMiddle(plugin.Guard, plugin.Settings))
                {
                    Player player = Player.m_localPlayer;
                    if (plugin.Facing.ShouldFace(player)) plugin.Facing.Apply(player, ___m_camera);
                }
                return false;
            }
            catch (Exception exception) { plugin.Fail(exception); return true; }
        }

        /// <summary>
        /// Returning false skips the vanilla capture once the controller has handled the cursor
        /// itself; when capture is not allowed the cursor is released and vanilla runs.
        /// </summary>
        internal static bool MouseCapture()
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return true;
            try
            {
                if (!plugin.Guard.IsPointerCaptureAllowed()) { plugin.CameraController.ReleaseCursor(); return true; }
                plugin.CameraController.CaptureCursor();
                return false;
            }
            catch (Exception exception) { plugin.Fail(exception); return true; }
        }

        /// <summary>
        /// Zeroing the look delta keeps mouse movement from turning the view under cursor control.
        /// Without cursor input, facing is restored but the delta is still zeroed while the camera
        /// is active and pointer capture is allowed.
        /// </summary>
        internal static void MouseLook(Player __instance, ref Vector2 __0)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            try
            {
                if (!plugin.Guard.IsLocal(__instance)) return;
                if (plugin.Guard.IsCursorInputAllowed() && plugin.CameraController.Active && plugin.CameraController.Camera)
                {
                    if (!plugin.CameraController.OrbitOwnsMiddle(plugin.Guard, plugin.Settings) && plugin.Facing.ShouldFace(__instance))
                        plugin.Facing.Apply(__instance, plugin.CameraController.Camera);
                    __0 = Vector2.zero;
                }
                else { plugin.Facing.Restore(); if (plugin.CameraController.Active && plugin.Guard.IsPointerCaptureAllowed()) __0 = Vector2.zero; }
            }
            catch (Exception exception) { plugin.Fail(exception); }
        }

        /// <summary>
        /// Prefix on Player.SetControls that edits the movement vector and four flags by reference.
        /// The steps are ordered: seat and click handling first, then the movement-override check,
        /// then facing, with the movement vector rebased last.
        /// </summary>
        internal static void Controls(Player __instance, ref Vector3 __0, ref bool __1, ref bool __2, ref bool __3, ref bool __4)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            try
            {
                if (!plugin.Guard.IsLocal(__instance) || !plugin.CameraController.Active) return;
                bool orbit = plugin.CameraController.OrbitOwnsMiddle(plugin.Guard, plugin.Settings);
                // While the orbit owns the middle button, the third and fourth flags are cleared.
                if (orbit) { __3 = false; __4 = false; }
                if (__instance.IsSitting() && plugin.Guard.IsWorldPointerContext() &&
                    (plugin.Interactions.ConsumeClick(plugin, __instance) || plugin.Guard.IsUiOpen()))
                { __1 = false; __2 = false; }
                if (plugin.Interactions.BlockSeatingAttack(__instance))
                {
                    __1 = false; __2 = false;
                    // A pending seating transition returns before movement is touched.
                    if (plugin.Interactions.SeatingTransitionPending(__instance)) return;
                }
                if (!plugin.Guard.IsMovementOverrideAllowed()) return;
                // Swimming only rebases movement; no facing is applied.
                if (__instance.IsSwimming()) { __0 = CameraRelativeMovement.Rebase(__0, plugin.CameraController.Forward, __instance.GetLookDir()); return; }
                bool interactionClick = plugin.Interactions.ConsumeClick(plugin, __instance);
                if (interactionClick) { __1 = false; __2 = false; }
                if (__instance.IsAttached() || __instance.IsSitting()) return;
                if (!plugin.Guard.IsCursorInputAllowed())
                {
                    __1 = false;
                    __2 = false;
                    // A squared length of 0.0001 means any input longer than 0.01 turns the player
                    // toward the camera-relative movement direction.
                    if (__0.sqrMagnitude > 0.0001f)
                        plugin.Facing.ApplyMovement(__instance, CameraRelativeMovement.ToUnity(ControlMath.Movement(
                            CameraRelativeMovement.ToNumerics(__0), CameraRelativeMovement.ToNumerics(plugin.CameraController.Forward))));
                    __0 = CameraRelativeMovement.Rebase(__0, plugin.CameraController.Forward, __instance.GetLookDir());
                    return;
                }
                // Cursor facing is checked with the movement size and a held left button (ignored
                // when this frame's click was consumed by an interaction) or a held middle button;
                // otherwise the player faces the movement direction.
                bool cursorFacing = !orbit && InteractionMath.FaceCursor(__0.sqrMagnitude, !interactionClick && ZInput.GetMouseButton(0) || ZInput.GetMouseButton(2));
                if (cursorFacing) plugin.Facing.Apply(__instance, plugin.CameraController.Camera);
                else plugin.Facing.ApplyMovement(__instance, CameraRelativeMovement.ToUnity(ControlMath.Movement(
                    CameraRelativeMovement.ToNumerics(__0), CameraRelativeMovement.ToNumerics(plugin.CameraController.Forward))));
                __0 = CameraRelativeMovement.Rebase(__0, plugin.CameraController.Forward, __instance.GetLookDir());
            }
            catch (Exception exception) { plugin.Fail(exception); }
        }

        /// <summary>
        /// Postfix on Attack.GetProjectileSpawnPoint: after the game fills the spawn point and aim
        /// direction, the direction is replaced for a local player with a ranged weapon under
        /// isometric control.
        /// </summary>
        internal static void ProjectileDirection(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, Vector3 __0, ref Vector3 __1)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            try
            {
                Player player = ___m_character as Player;
                if (!(plugin.Guard.IsLocal(player) && plugin.Guard.IsGameplayInputAllowed() && plugin.CameraController.Active && plugin.CameraController.Camera) ||
                    !MouseAimController.IsRanged(___m_weapon)) return;
                ProjectileAim.Parameters(player, __instance, ProjectileAim.Ammo(__instance), ProjectileAim.Draw(__instance), out Projectile projectile, out float fallback);
                Vector3 direction = ProjectileAim.Direction(plugin.CameraController.Camera, player, __0, projectile, fallback);
                // Rotating about up × direction by -m_launchAngle pitches the shot upward: a flat
                // forward aim with a 5° launch angle leaves 5° above horizontal.
                __1 = Quaternion.AngleAxis(-__instance.m_launchAngle, Vector3.Cross(Vector3.up, direction)) * direction;
            }
            catch (Exception exception) { plugin.Fail(exception); }
        }

        /// <summary>
        /// Void prefix, so the game's bow draw still runs after BowInput has edited the draw time
        /// and hold flag.
        /// </summary>
        internal static void BowDraw(Player __instance, ItemDrop.ItemData weapon, ref float ___m_attackDrawTime, ref bool ___m_attackHold, ZSyncAnimation ___m_zanim)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            try { plugin.BowInput(__instance, weapon, ref ___m_attackDrawTime, ref ___m_attackHold, ___m_zanim); }
            catch (Exception exception) { plugin.Fail(exception); }
        }

        /// <summary>
        /// Postfix on Player.AlwaysRotateCamera: under cursor control the result follows cursor
        /// facing, and it is false while the orbit owns the middle button.
        /// </summary>
        internal static void FaceCursor(Player __instance, ref bool __result)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            try
            {
                if (plugin.Guard.IsLocal(__instance) && plugin.Guard.IsCursorInputAllowed() && plugin.CameraController.Active)
                    __result = !plugin.CameraController.OrbitOwnsMiddle(plugin.Guard, plugin.Settings) && plugin.Facing.ShouldFace(__instance);
            }
            catch (Exception exception) { plugin.Fail(exception); }
        }

        /// <summary>
        /// Postfix on Hud.UpdateCrosshair, so it runs after vanilla has set the crosshair state: it
        /// hides the center crosshair and hover name, hides the bow crosshair while UI is open, and
        /// drives the charge indicator only during a bow draw.
        /// </summary>
        internal static void DrawIndicator(Hud __instance, Player __0)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            try
            {
                bool controlling = plugin.Guard.IsLocal(__0) && plugin.Guard.IsCameraViewAllowed() && plugin.CameraController.Active;
                if (controlling)
                {
                    plugin.CenterCrosshair.Hide(__instance.m_crosshair);
                    plugin.HoverTextVisibility.Hide(__instance.m_hoverName);
                }
                else { plugin.CenterCrosshair.Restore(); plugin.HoverTextVisibility.Restore(); }
                if (controlling && plugin.Guard.IsUiOpen()) plugin.InventoryBowCrosshair.Hide(__instance.m_crosshairBow);
                else plugin.InventoryBowCrosshair.Restore();
                if (plugin.Guard.IsLocal(__0) && plugin.Guard.IsGameplayInputAllowed() && plugin.CameraController.Active && __0.IsDrawingBow()) plugin.ChargeIndicator.Update(__instance.m_crosshairBow);
                else plugin.ChargeIndicator.Restore();
            }
            catch (Exception exception) { plugin.Fail(exception); }
        }

        /// <summary>
        /// Postfix on KeyHints.UpdateHints: hints are hidden only with the camera active, the view
        /// allowed and no UI open, and restored otherwise.
        /// </summary>
        internal static void HideKeyHints(KeyHints __instance)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null) return;
            try
            {
                if (plugin.CameraController.Active && plugin.Guard.IsCameraViewAllowed() && !plugin.Guard.IsUiOpen()) plugin.KeyHintsVisibility.Hide(__instance);
                else plugin.KeyHintsVisibility.Restore();
            }
            catch (Exception exception) { plugin.Fail(exception); }
        }
    }

    /// <summary>
    /// JsonUtility fills only these public fields, matching JSON keys by name; fields missing from
    /// the JSON keep their defaults.
    /// </summary>
    [Serializable] internal sealed class PresentationTokens
    {
        public float playerWidth, targetWidth, healthHeight, nameHeight, nameSize, healthTextSize,
            targetTopOffset, headOffset, ringWidth, ringOffset, outlineWidth, hoverOutlineWidth,
            tooltipWidth, tooltipHeight, tooltipFontSize, tooltipOffset, cameraTurnDuration,
            bushTintStrength, occluderVisibility, haloFadeDuration, blockedRevealScale, stealthGap;
        public Color threatColor, playerRingColor, healthColor;
        public Color surfaceColor, textColor, hoverColor;
        public Color lootBackground, lootIdleText; public float lootPaddingX, lootPaddingY, lootHoverAlpha;
        /// <summary>
        /// Loaded once, when the type is first used; a missing resource throws inside the static
        /// initializer and so surfaces as a TypeInitializationException at that first use.
        /// </summary>
        internal static readonly PresentationTokens Current = Load();
        private static PresentationTokens Load()
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IsometricView.presentation.json")
                ?? throw new InvalidOperationException("Missing presentation tokens.");
            using StreamReader reader = new StreamReader(stream);
            return JsonUtility.FromJson<PresentationTokens>(reader.ReadToEnd());
        }
    }
}
