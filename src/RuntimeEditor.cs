using UnityEngine;

/// <summary>
/// Helpers of the runtime shape editor: range mapping and the UVs and size of drawn meshes.
/// </summary>
public static class RuntimeEditor
{
    public static float ConvertRange(float originalStart, float originalEnd, float newStart, float newEnd, float value)
    {
        float scale = (newEnd - newStart) / (originalEnd - originalStart);
        return newStart + (value - originalStart) * scale;
    }

    // Centres the mesh and shrinks it so its largest X/Y side is 1 (Z only when extruded); UVs map X/Y onto 0..1.
    // With getBounds the original bounds are returned, otherwise the new ones.
    public static Bounds UVGeneratingAndMeshShrink(ref Vector3[] vertices, ref Vector2[] uv, bool extruded, bool getBounds = false)
    {
        if (vertices == null || vertices.Length == 0) return new Bounds();
        Bounds b = new Bounds(vertices[0], Vector3.zero);
        foreach (Vector3 v in vertices) b.Encapsulate(v);
        float size = Mathf.Max(b.size.x, b.size.y, extruded ? b.size.z : 0f, 1e-6f);
        Vector3 centre = extruded ? b.center : new Vector3(b.center.x, b.center.y, 0f);
        uv = new Vector2[vertices.Length];
        Bounds shrunk = new Bounds();
        for (int i = 0; i < vertices.Length; i++)
        {
            uv[i] = new Vector2(b.size.x > 0 ? (vertices[i].x - b.min.x) / b.size.x : 0, b.size.y > 0 ? (vertices[i].y - b.min.y) / b.size.y : 0);
            vertices[i] = (vertices[i] - centre) / size;
            if (i == 0) shrunk = new Bounds(vertices[0], Vector3.zero);
            else shrunk.Encapsulate(vertices[i]);
        }
        return getBounds ? b : shrunk;
    }
}
