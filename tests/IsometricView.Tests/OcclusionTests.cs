/*
 * Builds small scenes of box-collider objects placed relative to the player and camera. It renders
 * frames through CutawayTests.Render with a callback that runs once per camera, treating the game
 * camera as the main view and any other camera as the reveal view. State captured inside the
 * callbacks is compared with state read after rendering. This shows that occlusion reveal, hover
 * tint, fog thinning and rain hiding apply only while a view renders. It also shows that the
 * reveal texture scales with OcclusionRadius.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace IsometricView.Tests;

public class OcclusionTests
{
    [Fact]
    public void ObstaclesOnTheSightLineAreRevealedAndTheHoveredBushTintedOnlyWhileRendering()
    {
        using Host host = Scene(out Renderer crate, out Renderer tree, out Renderer bush);
        Vector3 center = host.Player.GetCenterPoint(), camera = host.Camera.transform.position;
        // A tree behind the camera, and one beside the sight line whose crown over the line is only shown once the tree has been inspected.
        Renderer behind = Thing("Oak", camera + (camera - center).normalized * 6f, new Vector3(1.5f, 8f, 1.5f), typeof(TreeBase));
        // Crossing up with the view direction gives a horizontal sideways offset, so the birch
        // sits 12 units off the sight line.
        Renderer side = Thing("Birch", center + Vector3.Cross(Vector3.up, camera - center).normalized * 12f, Vector3.one, typeof(TreeBase));
        // A fifth of the way from the player toward the camera, so the crown lies on the sight
        // line while its tree does not.
        Renderer crown = Thing("crown", center + (camera - center) * .2f, Vector3.one * 2f);
        // Without its own collider the crown cannot be hit by physics queries. Parenting with
        // worldPositionStays true keeps it at its world position on the sight line.
        UnityEngine.Object.Destroy(crown.GetComponent<BoxCollider>());
        crown.transform.SetParent(side.transform, true);
        crown.gameObject.SetActive(false);
        // The crown stays inactive through these 70 warm-up frames and is only switched on right
        // before the measured render.
        host.Frames(70);
        crown.gameObject.SetActive(true);
        string crop = null, main = null;
        CutawayTests.Render(host, 80, view =>
        {
            string state = $"{crate.shadowCastingMode} {tree.forceRenderingOff} {behind.shadowCastingMode} {crown.shadowCastingMode} {Tint(bush)}";
            // Every callback overwrites its string, so each one holds the state from the last
            // frame in which that camera rendered.
            if (view == host.Camera) main = state; else crop = state;
        });
        // The reveal renders the background without the crate and the crown (shadows only) and the shadowless tree (off), but with the tree behind the camera, and blends it in on the game camera.
        Assert.Equal("ShadowsOnly True On ShadowsOnly RGBA(0.500, 0.500, 0.500, 1.000)", crop);
        Assert.Equal("On False On On RGBA(0.500, 0.500, 0.500, 1.000)", main);
        // A single command buffer before image effects carries the blend of the reveal into the
        // game camera.
        Assert.NotEmpty(host.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffects).Single().Commands);
        // After rendering, the crate and tree are back to normal and the bush's property block is
        // empty, so the changes live only inside the render callbacks.
        Assert.Equal("On False none", $"{crate.shadowCastingMode} {tree.forceRenderingOff} {Tint(bush)}");
    }

    [Fact]
    public void RevealedAreaGrowsWithOcclusionRadius()
    {
        using Host host = Scene(out _, out _, out _);
        int height = 0;
        // The reveal camera's target height is the measure of how large an area is revealed.
        Camera.CameraCallback crop = camera => { if (camera != host.Camera) height = camera.targetTexture.height; };
        host.Plugin.Settings.OcclusionRadius.Value = 2f;
        CutawayTests.Render(host, 20, crop);
        int small = height;
        host.Plugin.Settings.OcclusionRadius.Value = 4f;
        // Doubling the radius from 2 to 4 should double the height; the 1.9 to 2.1 band allows for
        // rounding to whole pixels.
        CutawayTests.Render(host, 2, crop);
        Assert.InRange(height / (float)small, 1.9f, 2.1f);
    }

    [Fact]
    public void FogIsThinnedAndRainUnderRoofsOrBeforeTheCutRoomHiddenOnlyWhileRendering()
    {
        using Host host = new();
        CutawayTests.House(host);
        // A roof slab at height 3 above the first raindrop at (8, 1.5, 0).
        CutawayTests.Part("wood_roof", new Vector3(8f, 3f, 0f), new Vector3(3f, .2f, 3f));
        host.Frames(2);
        // Drops under the open shelter, in front of the cut room's floor as the camera sees it, and in the open.
        Vector3 floor = new Vector3(.5f, .25f, .5f), front = floor + (host.Camera.transform.position - floor).normalized * 6f;
        ParticleSystem rain = Rain(new Vector3(8f, 1.5f, 0f), front, new Vector3(6f, 1f, -6f));
        float fog = RenderSettings.fogDensity, during = 0f;
        string drops = null;
        CutawayTests.Render(host, 10, camera => { if (camera == host.Camera) { during = RenderSettings.fogDensity; drops = Drops(rain); } });
        // While the game camera renders, fog density must fall to between 1% and 50% of the
        // scene's value.
        Assert.InRange(during, fog * .01f, fog * .5f);
        // Each entry is alpha and size; the drops under the roof and in front of the cut room drop
        // to 0 and 0.0, while the open one keeps 200 and 0.1.
        Assert.Equal("0 0.0, 0 0.0, 200 0.1", drops);
        Assert.Equal(fog, RenderSettings.fogDensity);
        // All drops get their original alpha and size back once rendering ends.
        Assert.Equal("200 0.1, 200 0.1, 200 0.1", Drops(rain));
    }

    [Fact]
    public void FogThinsMoreTheFartherTheCameraInEitherFogMode()
    {
        using Host host = new();
        float fog = RenderSettings.fogDensity, end = RenderSettings.fogEndDistance, far = 0f, near = 0f, linear = 0f;
        CutawayTests.Render(host, 5, camera => far = RenderSettings.fogDensity);
        host.Plugin.Settings.CameraDistance.Value = 3f;
        CutawayTests.Render(host, 5, camera => near = RenderSettings.fogDensity);
        // far comes from the configured default distance and near from distance 3, so far < near
        // means a larger distance thins the fog more.
        Assert.True(far < near && near < fog, $"{far} {near} {fog}");
        RenderSettings.fogMode = FogMode.Linear;
        // In linear mode thinning shows up as a longer fogEndDistance, not a lower density.
        try { CutawayTests.Render(host, 2, camera => linear = RenderSettings.fogEndDistance); }
        finally { RenderSettings.fogMode = FogMode.ExponentialSquared; }
        Assert.True(linear > end && RenderSettings.fogEndDistance == end, $"{linear} {end}");
    }

    /// <summary>A crate and a shadowless tree on the line from the player to the camera, and a bush beside the player under the pointer.</summary>
    private static Host Scene(out Renderer crate, out Renderer tree, out Renderer bush)
    {
        Host host = new();
        host.Frames(2);
        Vector3 center = host.Player.GetCenterPoint(), toward = (host.Camera.transform.position - center).normalized;
        crate = Thing("crate", center + toward * 3f, Vector3.one);
        tree = Thing("Beech", center + toward * 6f, new Vector3(1.5f, 8f, 1.5f), typeof(TreeBase));
        tree.shadowCastingMode = ShadowCastingMode.Off;
        bush = Thing("RaspberryBush", new Vector3(1.5f, .5f, 0f), Vector3.one, typeof(Pickable));
        bush.sharedMaterial = new Material(Shader.Find("Standard"));
        bush.sharedMaterial.SetColor("_Color", Color.white);
        // Pointing at the bush's screen position makes it the hovered object.
        ZInput.pointerPosition = host.Camera.WorldToScreenPoint(bush.transform.position);
        return host;
    }

    private static Renderer Thing(string name, Vector3 at, Vector3 size, params Type[] kinds)
    {
        GameObject item = new GameObject(name, new[] { typeof(BoxCollider), typeof(MeshFilter), typeof(MeshRenderer) }.Concat(kinds).ToArray());
        item.transform.position = at;
        item.GetComponent<BoxCollider>().size = size;
        // Two vertices and no triangles give the mesh bounds spanning the given size while drawing
        // nothing.
        item.GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { size * -.5f, size * .5f }, triangles = new int[0] };
        return item.GetComponent<MeshRenderer>();
    }

    private static string Tint(Renderer renderer)
    {
        MaterialPropertyBlock block = new();
        renderer.GetPropertyBlock(block, 0);
        // An empty block for material slot 0 means no tint is applied, reported as "none".
        return block.isEmpty ? "none" : block.GetColor("_Color").ToString();
    }

    private static ParticleSystem Rain(params Vector3[] drops)
    {
        ParticleSystem rain = new GameObject("Rain", typeof(ParticleSystem), typeof(ParticleSystemRenderer)).GetComponent<ParticleSystem>();
        // The EnvMan's current particle systems list the rain, so that this system is the one
        // treated as weather.
        new GameObject("environment", typeof(EnvMan)).GetComponent<EnvMan>().m_currentPSystems = new[] { rain.gameObject };
        // Every drop starts with alpha 200 and size 0.1, the values the rain test expects back
        // after rendering.
        rain.SetParticles(drops.Select(at => new ParticleSystem.Particle { position = at, startColor = new Color32(255, 255, 255, 200), startSize = .1f }).ToArray(), drops.Length);
        return rain;
    }

    private static string Drops(ParticleSystem rain)
    {
        ParticleSystem.Particle[] drops = new ParticleSystem.Particle[rain.particleCount];
        rain.GetParticles(drops);
        // Invariant formatting keeps "0.1" independent of the machine's culture.
        return string.Join(", ", drops.Select(drop => FormattableString.Invariant($"{drop.startColor.a} {drop.startSize:0.0}")));
    }
}
