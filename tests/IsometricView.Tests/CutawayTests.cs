using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace IsometricView.Tests;

public class CutawayTests
{
    [Fact]
    public void BuildingThePlayerWalksIntoLosesItsRoofAndCameraSideWallsDownToCappedCutsWhileRendering()
    {
        using Host host = new();
        Renderer[] house = House(host);
        host.Player.transform.position = new Vector3(0f, 0f, -6f);
        Assert.All(During(host, 10, house), state => Assert.Equal("On", state));
        // Inside, only the roof over the player tells that there is a building to scan; the roof is
        // probed at most once a second after the scan outside.
        host.Player.transform.position = new Vector3(0f, .2f, 0f);
        // The south and west walls face the camera; they are cut at the floor (0.2) plus BuildingWallHeight and capped over their 4 x 0.2 footprint.
        Assert.Equal(new[] { "On", "ShadowsOnly 1.20 0.80", "ShadowsOnly 1.20 0.80", "On", "On", "ShadowsOnly" }, During(host, 60, house));
        Assert.All(house, part => Assert.Equal("On", State(part)));
    }

    [Fact]
    public void RoomModeCutsToWallCutHeightHideRoofsDecidesTheRoofAndNoModeCutsNothing()
    {
        using Host host = new();
        IsometricConfig settings = host.Plugin.Settings;
        settings.BuildingCutaway.Value = false;
        settings.HideRoofs.Value = false;
        Renderer[] house = House(host);
        // Cut at the floor (0.2) plus WallCutHeight; the roof stays while HideRoofs is off.
        Assert.Equal(new[] { "On", "ShadowsOnly 0.70 0.80", "ShadowsOnly 0.70 0.80", "On", "On", "On" }, During(host, 10, house));
        settings.HideRoofs.Value = true;
        Assert.Equal("ShadowsOnly", During(host, 2, house)[5]);
        settings.RoomCutaway.Value = false;
        Assert.All(During(host, 2, house), state => Assert.Equal("On", state));
    }

    [Fact]
    public void RemovingOrPlacingAPieceRescansTheBuilding()
    {
        using Host host = new();
        Renderer[] house = House(host);
        Assert.Equal("ShadowsOnly 1.20 0.80", During(host, 10, house[1])[0]);
        UnityEngine.Object.Destroy(house[5].gameObject);
        Assert.Equal("On", During(host, 30, house[1])[0]);
        Piece roof = Part("wood_roof", new Vector3(0f, 2.8f, 0f), new Vector3(4.4f, .2f, 4.4f));
        roof.gameObject.AddComponent<ZNetView>();
        roof.OnPlaced();
        Assert.Equal("ShadowsOnly 1.20 0.80", During(host, 30, house[1])[0]);
    }

    [Fact]
    public void WalkingOutOfTheBuildingRestoresItsWallsAndRoof()
    {
        using Host host = new();
        Renderer[] house = House(host);
        Assert.Equal("ShadowsOnly", During(host, 10, house)[5]);
        // Onto a separate slab at the same level, so only leaving the building's footprint counts.
        Part("wood_floor", new Vector3(0f, .1f, -8f), new Vector3(4f, .2f, 4f));
        host.Player.transform.position = new Vector3(0f, .2f, -8f);
        Assert.All(During(host, 30, house), state => Assert.Equal("On", state));
    }

    [Fact]
    public void HollowWallIsCappedAsARing()
    {
        using Host host = new();
        Renderer[] house = House(host);
        house[1].GetComponent<MeshFilter>().sharedMesh = Shell(new Vector3(2f, 1.25f, .1f), new Vector3(1.9f, 1.25f, .05f));
        // The cap covers the 4 x 0.2 footprint less the 3.8 x 0.1 hollow.
        Assert.Equal("ShadowsOnly 1.20 0.42", During(host, 10, house[1])[0]);
    }

    [Fact]
    public void StoppingTheViewRestoresTheSceneAndDropsTheRevealAndCutCopies()
    {
        using Host host = new();
        Renderer[] house = House(host);
        Assert.Equal("ShadowsOnly", During(host, 10, house)[5]);
        Assert.NotEqual(0, host.Camera.commandBufferCount);
        host.Tap(KeyCode.F8);
        Assert.All(During(host, 2, house), state => Assert.Equal("On", state));
        Assert.Equal(0, host.Camera.commandBufferCount);
        Assert.Equal(DepthTextureMode.None, host.Camera.depthTextureMode);
        Assert.All(house, part => Assert.Single(part.GetComponentsInChildren<MeshRenderer>()));
    }

    [Fact]
    public void DungeonShellIsCutOnTheCameraSideAndItsCeilingHiddenWhileRendering()
    {
        using Host host = new();
        // Interiors lie above 3000 m in the game.
        Transform crypt = new GameObject("crypt", typeof(Room)).transform;
        crypt.position = new Vector3(0f, 3010f, 0f);
        Face(crypt, "floor", Vector3.zero, new Vector3(3f, 0f, 0f), new Vector3(0f, 0f, 3f)).gameObject.AddComponent<BoxCollider>().size = new Vector3(6f, .2f, 6f);
        Renderer[] shell =
        {
            Face(crypt, "wall", new Vector3(0f, 1.25f, -2f), new Vector3(2f, 0f, 0f), new Vector3(0f, 1.25f, 0f)),
            Face(crypt, "wall", new Vector3(0f, 1.25f, 2f), new Vector3(2f, 0f, 0f), new Vector3(0f, 1.25f, 0f)),
            Face(crypt, "ceiling", new Vector3(0f, 3f, 0f), new Vector3(2f, 0f, 0f), new Vector3(0f, 0f, 2f))
        };
        host.Player.transform.position = crypt.position;
        // The south wall faces the camera and is cut at the floor plus BuildingWallHeight; the north one keeps its height.
        Assert.Equal(new[] { "ShadowsOnly 3011.00 0.00", "ShadowsOnly 3012.50 0.00", "ShadowsOnly" }, During(host, 10, shell));
        Assert.All(shell, part => Assert.Equal("On", State(part)));
    }

    internal static void Render(Host host, int frames, Camera.CameraCallback probe)
    {
        Camera.onPreRender += probe;
        try { host.Frames(frames); }
        finally { Camera.onPreRender -= probe; }
    }

    /// <summary>Each renderer's State during the last render of the game camera.</summary>
    private static string[] During(Host host, int frames, params Renderer[] renderers)
    {
        string[] seen = null;
        Render(host, frames, camera => { if (camera == host.Camera) seen = renderers.Select(State).ToArray(); });
        return seen;
    }

    /// <summary>The shadow mode, then the top and the cap area of the cut copy shown in the renderer's place.</summary>
    private static string State(Renderer source)
    {
        MeshRenderer copy = source.GetComponentsInChildren<MeshRenderer>().FirstOrDefault(item => item != source && item.enabled);
        if (!copy) return source.shadowCastingMode.ToString();
        Vector3[] points = copy.GetComponent<MeshFilter>().sharedMesh.vertices.Select(copy.transform.TransformPoint).ToArray();
        int[] triangles = copy.GetComponent<MeshFilter>().sharedMesh.triangles;
        float top = points.Max(point => point.y), cap = 0f;
        for (int index = 0; index < triangles.Length; index += 3)
        {
            Vector3 a = points[triangles[index]], b = points[triangles[index + 1]], c = points[triangles[index + 2]];
            if (Mathf.Max(top - a.y, top - b.y, top - c.y) < .001f) cap += Vector3.Cross(b - a, c - a).magnitude / 2f;
        }
        return FormattableString.Invariant($"{source.shadowCastingMode} {top:0.00} {cap:0.00}");
    }

    /// <summary>A 4 m square hut around the player: floor top at 0.2, walls (south, west, north, east) up to 2.7, roof above.</summary>
    internal static Renderer[] House(Host host)
    {
        host.Player.transform.position = new Vector3(0f, .2f, 0f);
        return new[]
        {
            Part("wood_floor", new Vector3(0f, .1f, 0f), new Vector3(4f, .2f, 4f)),
            Part("wood_wall", new Vector3(0f, 1.45f, -2f), new Vector3(4f, 2.5f, .2f)),
            Part("wood_wall", new Vector3(-2f, 1.45f, 0f), new Vector3(.2f, 2.5f, 4f)),
            Part("wood_wall", new Vector3(0f, 1.45f, 2f), new Vector3(4f, 2.5f, .2f)),
            Part("wood_wall", new Vector3(2f, 1.45f, 0f), new Vector3(.2f, 2.5f, 4f)),
            Part("wood_roof", new Vector3(0f, 2.8f, 0f), new Vector3(4.4f, .2f, 4.4f))
        }.Select(piece => piece.GetComponent<Renderer>()).ToArray();
    }

    internal static Piece Part(string name, Vector3 at, Vector3 size)
    {
        GameObject item = new GameObject(name, typeof(BoxCollider), typeof(MeshFilter), typeof(MeshRenderer)) { layer = LayerMask.NameToLayer("piece") };
        item.transform.position = at;
        item.GetComponent<BoxCollider>().size = size;
        item.GetComponent<MeshFilter>().sharedMesh = Shell(size * .5f);
        return item.AddComponent<Piece>();
    }

    private static readonly int[][] Sides = { new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 } };

    /// <summary>The four outward-facing sides of a box of the given half size, and inward-facing ones around a hollow.</summary>
    private static Mesh Shell(Vector3 half, Vector3? hollow = null)
    {
        List<Vector3> points = new();
        List<int> triangles = new();
        foreach (Vector3 extent in hollow == null ? new[] { half } : new[] { half, hollow.Value })
        {
            int start = points.Count;
            for (int corner = 0; corner < 8; corner++)
                points.Add(Vector3.Scale(extent, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
            foreach (int[] side in Sides)
            {
                int[] quad = start == 0 ? side : side.Reverse().ToArray();
                triangles.AddRange(new[] { quad[0], quad[1], quad[2], quad[0], quad[2], quad[3] }.Select(corner => start + corner));
            }
        }
        return new Mesh { vertices = points.ToArray(), triangles = triangles.ToArray() };
    }

    private static MeshRenderer Face(Transform room, string name, Vector3 at, Vector3 u, Vector3 v)
    {
        GameObject item = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        item.transform.SetParent(room, false);
        item.transform.localPosition = at;
        item.GetComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { -u - v, u - v, u + v, v - u }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        return item.GetComponent<MeshRenderer>();
    }
}
