// The host's part, and no more: a small scene on the game stand-in, IsometricView loaded through
// the chainloader as BepInEx loads it, and a few seconds of the engine loop.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "isometricview-example");
GameObject ground = new GameObject("ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
ground.GetComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
ground.transform.position = new Vector3(0f, -0.5f, 0f);
Player player = new GameObject("Player", typeof(CapsuleCollider)) { layer = LayerMask.NameToLayer("character") }.AddComponent<Player>();
Player.m_localPlayer = player;
GameObject view = new GameObject("Main Camera") { tag = "MainCamera" };
Camera camera = view.AddComponent<Camera>();
view.AddComponent<GameCamera>();
GameObject canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
new GameObject("hud", typeof(RectTransform)).AddComponent<Hud>().transform.SetParent(canvas.transform, false);
new GameObject("EnemyHud", typeof(RectTransform)).AddComponent<EnemyHud>().transform.SetParent(canvas.transform, false);

Chainloader.Load(typeof(IsometricView.Plugin));
for (int frame = 1; frame <= 180; frame++)
{
    EngineLoop.Frame();
    if (frame % 60 == 0)
        System.Console.WriteLine($"frame {frame}: player {player.transform.position}, camera {camera.transform.position} " +
            $"rotation {camera.transform.eulerAngles}, fov {camera.fieldOfView:0.##}");
}
