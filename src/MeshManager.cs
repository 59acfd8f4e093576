/*
 * Keeps a registry of mesh records keyed by unique id and turns records into Unity meshes. The
 * registry is filled from the default list, from local meshes loaded through MakerAssets, and by
 * callers of AddMeshData. Awake sets a singleton for other managers to use. GetMesh loads a
 * record's base data on demand and builds a Mesh, GenerateMesh puts that mesh on a MeshFilter, and
 * GenerateMeshData fills a record from a spline contour as an extruded prism.
 * CheckMeshSyncRequired compares a hash of the current user's mesh ids with the server's, and
 * requests mesh info at most once until ClearMeshes resets the latch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using DataModel;

/// <summary>
/// The meshes known to the app by unique id: the defaults shipped with it, the user's local
/// ones and those received from the server; builds display meshes and contour mesh data.
/// </summary>
public class MeshManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; if several instances wake, the last one wins, and it stays null until one
    /// does.
    /// </summary>
    public static MeshManager Instance;

    /// <summary>
    /// Keyed by uniqueID. AddMeshData overwrites an entry with the same id, so when ids are
    /// duplicated the last record added is kept.
    /// </summary>
    public Dictionary<string, DataModelMesh> Meshes = new Dictionary<string, DataModelMesh>();
    public List<DataModelMesh> defaultMeshes = new List<DataModelMesh>();
    public List<DataModelMesh> localMeshList = new List<DataModelMesh>();
    public List<string> initialHeroMeshUids = new List<string>();
    public float contourDepth = 1f;

    /// <summary>
    /// Latches once a sync has been requested so that repeated hash checks don't request again;
    /// only ClearMeshes resets it.
    /// </summary>
    bool _syncRequested;

    void Awake()
    {
        Instance = this;
    }

    public DataModelMesh GetMeshData(string uid)
    {
        DataModelMesh mesh;
        // The uid is checked for null first because Dictionary lookups throw on a null key;
        // unknown ids also return null.
        return uid != null && Meshes.TryGetValue(uid, out mesh) ? mesh : null;
    }

    public void AddMeshData(DataModelMesh mesh)
    {
        // Records without an id are dropped without notice, for the same null-key reason.
        if (mesh != null && mesh.uniqueID != null) Meshes[mesh.uniqueID] = mesh;
    }

    public void RemoveMesh(string uid)
    {
        if (uid != null) Meshes.Remove(uid);
    }

    public DataModelMesh GetDefaultMeshDataByName(string meshName)
    {
        // Returns the first default whose meshName matches, or null when none does.
        return defaultMeshes.Find(m => m.meshName == meshName);
    }

    public List<string> GetMeshIdsByType(MeshType type)
    {
        // The ids come out in the dictionary's enumeration order, so the list has no guaranteed
        // order.
        return Meshes.Values.Where(m => m.meshType == type).Select(m => m.uniqueID).ToList();
    }

    public void RemoveNonDefaultMeshes()
    {
        // Clearing and then re-adding restores the defaults even if a caller removed or replaced
        // one of them by id.
        Meshes.Clear();
        foreach (DataModelMesh mesh in defaultMeshes) AddMeshData(mesh);
    }

    public void ClearMeshes()
    {
        localMeshList.Clear();
        initialHeroMeshUids.Clear();
        _syncRequested = false;
        // The local lists and the sync latch are reset before the registry falls back to the
        // defaults, so the next hash check may request again.
        RemoveNonDefaultMeshes();
    }

    public void ClearMeshData()
    {
        foreach (DataModelMesh mesh in Meshes.Values)
        {
            // Base data is freed only for records that no live ViewShape still displays; with no
            // ShapeManager, every loaded record is freed. GetMesh reloads a freed record through
            // GetBaseData.
            if (mesh.isBaseDataLoaded && (ShapeManager.Instance == null || !ShapeManager.Instance.shapes.Exists(s => s != null && s.GetComponent<ViewShape>() != null && s.GetComponent<ViewShape>().dataModelMesh == mesh)))
                mesh.ClearBaseData();
        }
    }

    public IEnumerator LoadLocalMeshes()
    {
        // Waits for MakerAssets to fill localMeshList before registering its entries, and only
        // then clears MakerAssets' loading flag.
        yield return MakerAssets.Instance.StartCoroutine(MakerAssets.Instance.LoadLocalMeshes());
        foreach (DataModelMesh mesh in localMeshList) AddMeshData(mesh);
        MakerAssets.Instance.isLoadingLocalMeshes = false;
    }

    // The server's hash is the MD5 of the sorted uids of the user's own meshes, joined by commas.
    public void CheckMeshSyncRequired(string serverHash)
    {
        int me = SocialManager.Instance.m_nUserID;
        // The ordinal sort makes the joined string independent of culture and of dictionary order;
        // for example, ids b and a give "a,b".
        string ids = string.Join(",", Meshes.Values.Where(m => m.ownerID == me).Select(m => m.uniqueID).OrderBy(s => s, StringComparer.Ordinal));
        string hash;
        // Each byte is written as two lowercase hex digits, 32 characters in all.
        using (MD5 md5 = MD5.Create()) hash = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(ids)).Select(b => b.ToString("x2")));
        if (hash == serverHash || _syncRequested) return;
        _syncRequested = true;
        PlayerPrefs.SetString("LastMeshInfoUpdateForCurrentUser", string.Empty);
        SocialManager.Instance.GetMeshInfoOnLogin(HandleSocialEvents.Instance.gameObject);
    }

    public Mesh GetMesh(DataModelMesh data)
    {
        // Base data is loaded lazily, so a record freed by ClearMeshData is rebuilt here.
        if (!data.isBaseDataLoaded) data.GetBaseData();
        Mesh mesh = new Mesh();
        mesh.name = data.meshName;
        // Without vertices or triangles, the result is an empty mesh that carries only its name.
        if (data.vertices != null && data.triangles != null)
        {
            // Vertices are assigned before triangles because Unity checks triangle indices against
            // the vertex count.
            mesh.vertices = data.vertices;
            // UVs and normals are used only when they have one entry per vertex. Otherwise the UVs
            // are left unset and the normals are recalculated from the triangles.
            if (data.uv != null && data.uv.Length == data.vertices.Length) mesh.uv = data.uv;
            mesh.triangles = data.triangles;
            if (data.normals != null && data.normals.Length == data.vertices.Length) mesh.normals = data.normals;
            else mesh.RecalculateNormals();
        }
        mesh.RecalculateBounds();
        return mesh;
    }

    // The display mesh goes on the object's MeshFilter; without a real copy, the vertex arrays are shared with the data.
    public Mesh GenerateMesh(GameObject go, DataModelMesh data, bool createRealCopy)
    {
        Mesh mesh = GetMesh(createRealCopy ? data.Clone() : data);
        // Existing components are reused and missing ones added, so calling this again on the same
        // object only swaps the shared mesh.
        MeshFilter filter = go.GetComponent<MeshFilter>() ?? go.AddComponent<MeshFilter>();
        if (go.GetComponent<MeshRenderer>() == null) go.AddComponent<MeshRenderer>();
        filter.sharedMesh = mesh;
        return mesh;
    }

    // A contour becomes a prism: the curve's filled outline at the front and back, joined by side walls.
    public void GenerateMeshData(RageCurve curve, DataModelMesh data)
    {
        // A temporary RageSpline turns the curve into a filled outline; its vertices and cap
        // triangles are read before the object is destroyed.
        GameObject go = new GameObject("Contour");
        RageSpline spline = go.AddComponent<RageSpline>();
        spline.spline = curve;
        spline.RefreshMesh();
        Vector3[] outline = spline.rageMeshVerts;
        int[] cap = spline.rageMeshTris;
        DestroyImmediate(go);

        int n = outline.Length;
        // The prism spans z from -half to +half; for example, a depth of 1 gives -0.5 and 0.5.
        float half = contourDepth / 2f;
        // The x/y bounding box of the outline is used to scale the UVs.
        Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
        foreach (Vector3 p in outline)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        Vector3 size = max - min;
        // Four copies of the outline: 0..n-1 is the front cap, n..2n-1 the back cap, and 2n..3n-1
        // and 3n..4n-1 are the front and back rings of the side walls. Separate copies let caps
        // and walls get their own recalculated normals.
        Vector3[] verts = new Vector3[n * 4];
        Vector2[] uv = new Vector2[n * 4];
        List<int> tris = new List<int>();
        for (int i = 0; i < n; i++)
        {
            Vector3 p = outline[i];
            verts[i] = new Vector3(p.x, p.y, -half);
            verts[n + i] = new Vector3(p.x, p.y, half);
            verts[2 * n + i] = verts[i];
            verts[3 * n + i] = verts[n + i];
            // Planar UV from x and y, scaled into 0..1 over the bounding box; for example, min x
            // 2, width 4 and p.x 3 give 0.25. A flat extent gives 0 instead of dividing by zero.
            uv[i] = uv[n + i] = uv[2 * n + i] = uv[3 * n + i] = new Vector2(size.x > 0 ? (p.x - min.x) / size.x : 0, size.y > 0 ? (p.y - min.y) / size.y : 0);
            // Wraps around so the last point joins the first and the wall closes.
            int j = (i + 1) % n;
            // Two triangles per edge form the quad between points i and j on the front and back
            // rings.
            tris.AddRange(new[] { 2 * n + i, 2 * n + j, 3 * n + j, 2 * n + i, 3 * n + j, 3 * n + i });
        }
        for (int t = 0; t < cap.Length; t += 3)
        {
            tris.AddRange(new[] { cap[t], cap[t + 1], cap[t + 2] });
            // The back cap reuses the cap triangles offset by n, with the last two indices
            // swapped; this reverses the winding so the cap faces the other way.
            tris.AddRange(new[] { n + cap[t], n + cap[t + 2], n + cap[t + 1] });
        }
        data.vertices = verts;
        data.uv = uv;
        // Normals are cleared so that GetMesh recalculates them from the new triangles.
        data.normals = null;
        data.triangles = tris.ToArray();
        data.vertexCount = verts.Length;
        // Marked as loaded so that GetMesh doesn't call GetBaseData and overwrite this data.
        data.isBaseDataLoaded = true;
    }
}
