/*
 * Turns the home-screen and editor cameras on and off, and writes the scene's ViewShape meshes as
 * ASCII STL. SetCamera ignores null cameras and switches both the GameObject and the component.
 * Enabling the home cameras also turns off the editor cameras unless the caller keeps them.
 * SaveToDisk writes the world-space facets of every found ViewShape into one design file. For
 * gears designs it instead writes one file per shape in a zip subfolder and returns the folder.
 */
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Switches the home screen and editor cameras, and saves the open design's meshes to disk as STL.
/// </summary>
public static class EventManager
{
    public static Camera skateboard3DCamera;

    static void SetCamera(Camera cam, bool on)
    {
        // Null references are skipped, so any camera may be left unassigned.
        if (cam == null) return;
        cam.gameObject.SetActive(on);
        cam.enabled = on;
    }

    public static void EnableHomeScreenCameras(bool enable, bool showHero = false, bool keepEditorCameras = false, bool selectedItemShowing = false)
    {
        // ReferenceManagerStart may be absent, but ReferenceManagerSplash is used without a check.
        if (ReferenceManagerStart.Instance != null)
        {
            SetCamera(ReferenceManagerStart.Instance.homePageCamera, enable);
            // The home UI bar camera stays off while a selected item is showing.
            SetCamera(ReferenceManagerStart.Instance.uiBarsHomeScreenCamera, enable && !selectedItemShowing);
        }
        SetCamera(ReferenceManagerSplash.Instance.home3DSceneCamera, enable);
        // The hero's visibility is only set when enabling, so disabling leaves the hero as it was.
        if (ReferenceManagerSplash.Instance.editorHero != null && enable)
        {
            ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(showHero);
        }
        if (enable && !keepEditorCameras)
        {
            EnableEditorCameras(false);
        }
    }

    public static void EnableEditorCameras(bool enable)
    {
        SetCamera(ReferenceManagerSplash.Instance.editorShapesCamera, enable);
        SetCamera(ReferenceManagerSplash.Instance.manipulationControlsCamera, enable);
        if (ReferenceManagerStart.Instance != null)
        {
            SetCamera(ReferenceManagerStart.Instance.uiBarsEditorScreenCamera, enable);
        }
        if (!enable)
        {
            // The skateboard camera is only switched off here and never switched on.
            SetCamera(skateboard3DCamera, false);
        }
    }

    public static string SaveToDisk(string uid, string name, EnuDesignType designType, int copies = 1)
    {
        string folder = Path.Combine(MakerAssets.PATH_EXPORT, uid);
        // Example: a gears design with uid "abc" writes PATH_EXPORT/abc/zip/part0.stl, part1.stl
        // and so on.
        string meshFolder = designType == EnuDesignType.Gears ? Path.Combine(folder, "zip") : folder;
        Directory.CreateDirectory(meshFolder);
        StringBuilder all = new StringBuilder("solid design\n");
        int part = 0;
        // FindObjectsOfType without arguments finds only active objects, so inactive shapes are
        // not exported.
        foreach (ViewShape shape in Object.FindObjectsOfType<ViewShape>())
        {
            StringBuilder one = new StringBuilder("solid part\n");
            foreach (MeshFilter filter in shape.GetComponentsInChildren<MeshFilter>())
            {
                AppendFacets(filter, one);
                // Each facet goes to both builders: the per-shape text for gears and the
                // whole-design text otherwise.
                AppendFacets(filter, all);
            }
            if (designType == EnuDesignType.Gears)
            {
                File.WriteAllText(Path.Combine(meshFolder, "part" + part++ + ".stl"), one.Append("endsolid part\n").ToString());
            }
        }
        if (designType == EnuDesignType.Gears)
        {
            // Gears designs return the folder, and the combined text is not written.
            return folder;
        }
        string file = Path.Combine(folder, MakerAssets.Sanitise(name) + ".stl");
        File.WriteAllText(file, all.Append("endsolid design\n").ToString());
        return file;
    }

    static void AppendFacets(MeshFilter filter, StringBuilder stl)
    {
        Mesh mesh = filter.sharedMesh;
        if (mesh == null) return;
        Vector3[] vertices = mesh.vertices;
        int[] triangles = mesh.triangles;
        // The i + 2 bound stops a trailing incomplete triangle from indexing past the array.
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            // TransformPoint gives world-space vertices, so each part keeps its scene position and
            // scale in the file.
            Vector3 a = filter.transform.TransformPoint(vertices[triangles[i]]);
            Vector3 b = filter.transform.TransformPoint(vertices[triangles[i + 1]]);
            Vector3 c = filter.transform.TransformPoint(vertices[triangles[i + 2]]);
            // The normal follows the triangle's winding, and a degenerate triangle gets a zero
            // normal because normalizing a near-zero vector returns zero.
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            // The invariant culture keeps dot decimals regardless of the device locale.
            stl.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "facet normal {0} {1} {2}\nouter loop\nvertex {3} {4} {5}\nvertex {6} {7} {8}\nvertex {9} {10} {11}\nendloop\nendfacet\n",
                n.x, n.y, n.z, a.x, a.y, a.z, b.x, b.y, b.z, c.x, c.y, c.z);
        }
    }
}
