// Test fixture: builds the host's scene on the stand-ins (ground, local player, game camera, Hud,
// EnemyHud, key hints, inventory) and loads IsometricView through the chainloader as BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IsometricView.Tests;

/// <summary>
/// Holds one test's scene and the global state it changes. It must be disposed, since the
/// constructor subscribes to a static log event and Dispose resets the engine loop, chainloader and
/// input. Test parallelisation is switched off for the whole assembly for the same reason.
/// </summary>
internal sealed class Host : IDisposable
{
    /// <summary>
    /// This list gathers every message from any ManualLogSource while the host is alive, not only
    /// messages from the plug-in.
    /// </summary>
    internal readonly List<(LogLevel Level, string Text)> Log = new();
    /// <summary>
    /// Each host gets its own temporary folder, so no configuration file carries over between
    /// tests.
    /// </summary>
    internal readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "isometricview-" + Guid.NewGuid().ToString("N"));
    internal GameObject Ground;
    internal Player Player;
    internal GameCamera GameCamera;
    internal Camera Camera;
    internal Hud Hud;
    internal EnemyHud EnemyHud;
    internal KeyHints KeyHints;
    internal InventoryGui Inventory;

    /// <summary>
    /// A clean scene; the plug-in is handed to the chainloader ahead of the given other plug-ins unless load is false.
    /// configText, when given, is the plug-in's .cfg file before it loads.
    /// </summary>
    internal Host(bool load = true, string configText = null, params Type[] otherPlugins)
    {
        // Static engine, input and menu state is cleared first so nothing from an earlier test's
        // scene or key presses leaks in.
        EngineLoop.Reset(); Chainloader.Reset(); ZInput.Reset();
        Console.s_visible = TextInput.s_visible = Menu.s_visible = Menu.s_active = false;
        Minimap.s_open = Minimap.s_textInput = StoreGui.s_visible = ZNet.s_passwordDialogShowing = false;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        // The guard's private static cache field is put back to -1 so a value cached under an
        // earlier host does not carry over.
        typeof(InputContextGuard).GetField("cachedPluginCount", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, -1);
        Directory.CreateDirectory(ConfigFolder);
        Paths.ConfigPath = ConfigFolder;
        // Writing the file before loading means the plug-in reads it at start-up instead of
        // creating defaults.
        if (configText != null) File.WriteAllText(ConfigPath, configText);
        ManualLogSource.Logged += Collect;
        // The 400×1×400 box is centred at y -0.5, so its top face is at y 0, the plane the tests
        // intersect cursor rays with.
        Ground = new GameObject("ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        Ground.GetComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        Ground.transform.position = new Vector3(0f, -0.5f, 0f);
        Player = new GameObject("Player", typeof(CapsuleCollider)) { layer = LayerMask.NameToLayer("character") }.AddComponent<Player>();
        CapsuleCollider body = Player.GetComponent<CapsuleCollider>();
        // The capsule is 1.8 tall with its centre at 0.9, so its bottom is at the player's feet at
        // y 0.
        body.height = 1.8f; body.radius = 0.4f; body.center = new Vector3(0f, 0.9f, 0f);
        Player.gameObject.AddComponent<PlayerController>();
        Player.m_localPlayer = Player;
        // The MainCamera tag lets Camera.main find this camera.
        GameObject view = new GameObject("Main Camera") { tag = "MainCamera" };
        Camera = view.AddComponent<Camera>();
        GameCamera = view.AddComponent<GameCamera>();
        GameObject canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        Hud = new GameObject("hud", typeof(RectTransform)).AddComponent<Hud>();
        // Each HUD object is parented under one canvas with worldPositionStays false, so it keeps
        // its local layout.
        Hud.transform.SetParent(canvas.transform, false);
        EnemyHud = new GameObject("EnemyHud", typeof(RectTransform)).AddComponent<EnemyHud>();
        EnemyHud.transform.SetParent(canvas.transform, false);
        KeyHints = new GameObject("KeyHints", typeof(RectTransform)).AddComponent<KeyHints>();
        KeyHints.transform.SetParent(canvas.transform, false);
        Inventory = new GameObject("Inventory", typeof(RectTransform)).AddComponent<InventoryGui>();
        Inventory.transform.SetParent(canvas.transform, false);
        // Passing load false lets a test add more to the scene, or write files, before calling
        // Load itself.
        if (load) Load(otherPlugins);
    }

    internal string ConfigPath => Path.Combine(ConfigFolder, Plugin.Guid + ".cfg");
    internal Plugin Plugin => Plugin.Instance;

    internal void Load(params Type[] otherPlugins)
    {
        // The view's plug-in always comes first in the list handed to the chainloader.
        List<Type> types = new() { typeof(Plugin) };
        types.AddRange(otherPlugins);
        Chainloader.Load(types.ToArray());
    }

    internal void Frames(int count = 1, float deltaTime = 1f / 60f)
    {
        // Every frame advances by the same delta, 1/60 s unless a test asks for longer steps.
        for (int index = 0; index < count; index++) EngineLoop.Frame(deltaTime);
    }

    /// <summary>Presses a key for one frame, then releases it.</summary>
    internal void Tap(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) ZInput.SetKey(key, true);
        Frames();
        foreach (KeyCode key in keys) ZInput.SetKey(key, false);
    }

    internal bool Logged(LogLevel level, string text) => Log.Exists(line => line.Level == level && line.Text.Contains(text));

    internal T Add<T>(string name, Vector3 position, string layer = "Default", Vector3? size = null) where T : Component
    {
        GameObject item = new GameObject(name, typeof(BoxCollider)) { layer = LayerMask.NameToLayer(layer) };
        item.GetComponent<BoxCollider>().size = size ?? Vector3.one;
        item.transform.position = position;
        // The component is added last so its Awake, which Unity runs inside AddComponent, sees the
        // final layer, collider size and position.
        return item.AddComponent<T>();
    }

    private void Collect(ManualLogSource source, LogLevel level, string text) => Log.Add((level, text));

    public void Dispose()
    {
        // Unsubscribing first stops later tests' messages from landing in this host's list.
        ManualLogSource.Logged -= Collect;
        EngineLoop.Reset(); Chainloader.Reset(); ZInput.Reset();
        // An IO failure while deleting the temporary folder is ignored, so Dispose does not throw.
        try { Directory.Delete(ConfigFolder, true); } catch (IOException) { }
    }
}
