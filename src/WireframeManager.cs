using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The wireframe meshes built for shapes' display meshes, so each is freed with its source.
/// </summary>
public static class WireframeManager
{
    public static Dictionary<Mesh, Mesh> wireMeshes = new Dictionary<Mesh, Mesh>();

    public static void DestroyWireMesh(Mesh source)
    {
        Mesh wire;
        if (source == null || !wireMeshes.TryGetValue(source, out wire)) return;
        wireMeshes.Remove(source);
        if (wire != null) Object.Destroy(wire);
    }
}
