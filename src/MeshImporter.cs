/*
 * Builds and shows user meshes in an import panel. StartMeshUpload reads a file, and ImportMesh
 * turns STL or OBJ data into a centred, scaled DataModelMesh with planar UVs, which is then
 * registered, saved, shown and uploaded for validation. EditMesh shows a mesh already known to
 * MeshManager, or records its uid and asks the server; IsWaitingOnMesh tells whether a uid is the
 * one asked for, and OnMeshDataReceived clears that wait and builds the panel object. The
 * remaining methods update labels, apply snapped rotations and track upload progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using DataModel;

/// <summary>
/// The import panel: reads an STL or OBJ file into a DataModelMesh, shows it on the panel's
/// model camera, sends it for validation and keeps it as the user's mesh.
/// </summary>
public class MeshImporter : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it refers to the most recently awakened importer.
    /// </summary>
    public static MeshImporter Instance;

    public GameObject panel;
    public Camera modelCamera;
    public UploadProgressBar loadingProgressBar;
    public UILabel nameLabel;
    public UILabel ownerLabel;
    public UILabel snapLabel;
    public float importSize = 1f;
    public int rotationSnapIncrement = 15;
    /// <summary>
    /// Rotation drag state; OnMeshDataReceived zeroes the two numbers and sets AcceptingRotation to
    /// true.
    /// </summary>
    public float currentRotationDrag;
    public int previousAngleIncrement;
    public bool AcceptingRotation;

    public DataModelMesh CurrentMesh;
    GameObject _currentObject;
    /// <summary>
    /// The uid EditMesh requested from the server; OnMeshDataReceived clears it.
    /// </summary>
    string _waitingUid;

    public GameObject CurrentObject
    {
        get { return _currentObject; }
    }

    void Awake()
    {
        Instance = this;
        if (modelCamera.GetComponent<CameraOrbit>() == null) modelCamera.gameObject.AddComponent<CameraOrbit>();
    }

    public bool IsWaitingOnMesh(string uid)
    {
        // A null uid never matches, even when no request is pending.
        return uid != null && uid == _waitingUid;
    }

    // Opens an existing mesh in the panel; its data is asked from the server when not loaded.
    public void EditMesh(string uid)
    {
        panel.SetActive(true);
        CurrentMesh = MeshManager.Instance.GetMeshData(uid);
        // GetBaseData is tried only when base data isn't already loaded; success shows the mesh at
        // once.
        if (CurrentMesh != null && (CurrentMesh.isBaseDataLoaded || CurrentMesh.GetBaseData()))
        {
            ShowMeshMetaData();
            OnMeshDataReceived();
            return;
        }
        // The panel is already open while the server request is outstanding.
        _waitingUid = uid;
        SocialManager.Instance.GetMeshData(uid, HandleSocialEvents.Instance.gameObject);
    }

    public IEnumerator StartMeshUpload(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) yield break;
        byte[] data = File.ReadAllBytes(path);
        // Waits one frame after the file read before parsing.
        yield return null;
        // The extension is compared in lowercase; anything other than .obj is read as STL.
        DataModelMesh mesh = ImportMesh(Path.GetFileNameWithoutExtension(path), data, Path.GetExtension(path).ToLowerInvariant() == ".obj");
        // Nothing is opened, saved or uploaded when parsing yields no vertices or no triangles.
        if (mesh == null) yield break;
        panel.SetActive(true);
        CurrentMesh = mesh;
        MeshManager.Instance.AddMeshData(mesh);
        mesh.Save(true, true, true);
        ShowMeshMetaData();
        OnMeshDataReceived();
        // The original file bytes are uploaded, not the centred and scaled mesh.
        SocialManager.Instance.UploadMeshForValidation(Path.GetFileName(path), data, HandleSocialEvents.Instance.gameObject);
    }

    public DataModelMesh ImportMesh(string meshName, byte[] data, bool isObj)
    {
        List<Vector3> verts = new List<Vector3>();
        List<int> tris = new List<int>();
        if (isObj)
        {
            ReadObj(data, verts, tris);
        }
        else
        {
            foreach (Mesh m in STL.ImportMeshesFromData(data))
            {
                // Each STL sub-mesh's indices are shifted by the vertices already collected so
                // they index the merged list.
                int offset = verts.Count;
                verts.AddRange(m.vertices);
                foreach (int t in m.triangles) tris.Add(t + offset);
            }
        }
        if (verts.Count == 0 || tris.Count == 0) return null;

        // Centred on its bounds and scaled so its largest side is importSize.
        Bounds b = new Bounds(verts[0], Vector3.zero);
        foreach (Vector3 v in verts) b.Encapsulate(v);
        // Bounds of 4 by 2 by 1 with importSize 1 give a scale of 0.25; the 1e-6 floor avoids
        // dividing by zero for a single point.
        float scale = importSize / Mathf.Max(b.size.x, b.size.y, b.size.z, 1e-6f);
        Vector3[] vertices = new Vector3[verts.Count];
        Vector2[] uv = new Vector2[verts.Count];
        for (int i = 0; i < vertices.Length; i++)
        {
            vertices[i] = (verts[i] - b.center) * scale;
            // UVs project unscaled positions onto the XY plane, running 0 to 1 across the bounds;
            // a flat axis gets 0.
            uv[i] = new Vector2(b.size.x > 0 ? (verts[i].x - b.min.x) / b.size.x : 0, b.size.y > 0 ? (verts[i].y - b.min.y) / b.size.y : 0);
        }
        DataModelMesh mesh = new DataModelMesh();
        // A fresh random id for each import, written as 32 hex digits without hyphens.
        mesh.uniqueID = Guid.NewGuid().ToString("N");
        mesh.meshName = meshName;
        mesh.localisedName = meshName;
        mesh.meshType = MeshType.User;
        mesh.ownerID = SocialManager.Instance != null ? SocialManager.Instance.m_nUserID : 0;
        mesh.modificationDate = DateTime.Now;
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.triangles = tris.ToArray();
        mesh.attachmentPoints = mesh.attachmentRotations = new Vector3[0];
        mesh.vertexCount = vertices.Length;
        mesh.isBaseDataLoaded = true;
        mesh.newShape = true;
        return mesh;
    }

    // OBJ: 'v x y z' and 'f a b c ...' lines (faces fanned into triangles, negative indices from the end).
    static void ReadObj(byte[] data, List<Vector3> verts, List<int> tris)
    {
        // Splits on '\n' only; the Trim below removes a trailing '\r'.
        foreach (string raw in new StreamReader(new MemoryStream(data)).ReadToEnd().Split('\n'))
        {
            string[] p = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Other keywords, such as vt or vn, and lines with too few fields are skipped.
            if (p.Length >= 4 && p[0] == "v")
            {
                verts.Add(new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture)));
            }
            else if (p.Length >= 4 && p[0] == "f")
            {
                int[] idx = new int[p.Length - 1];
                for (int i = 1; i < p.Length; i++)
                {
                    // Only the vertex index before the first '/' is used.
                    int n = int.Parse(p[i].Split('/')[0], CultureInfo.InvariantCulture);
                    // OBJ indices are 1-based; a negative index counts back from the vertices read
                    // so far, so with 10 vertices, -1 becomes 9 and 3 becomes 2.
                    idx[i - 1] = n < 0 ? verts.Count + n : n - 1;
                }
                // A face "1 2 3 4" fans into (0, 1, 2) and (0, 2, 3).
                for (int i = 1; i + 1 < idx.Length; i++) tris.AddRange(new[] { idx[0], idx[i], idx[i + 1] });
            }
        }
    }

    public DataModelMesh DataModelMeshFromData(string uid, Dictionary<string, object> aData)
    {
        DataModelMesh mesh = new DataModelMesh();
        mesh.uniqueID = uid;
        mesh.meshName = aData.ContainsKey("DisplayName") ? (string)aData["DisplayName"] : uid;
        mesh.localisedName = mesh.meshName;
        // Values arrive as strings and go through int.Parse; a missing type falls back to User.
        mesh.meshType = (MeshType)(aData.ContainsKey("type") ? int.Parse((string)aData["type"]) : (int)MeshType.User);
        mesh.ownerID = aData.ContainsKey("OwnerUID") ? int.Parse((string)aData["OwnerUID"]) : 0;
        mesh.ownerName = aData.ContainsKey("OwnerName") ? (string)aData["OwnerName"] : string.Empty;
        mesh.category = aData.ContainsKey("category") ? (string)aData["category"] : null;
        // Registered and made current but not displayed here.
        MeshManager.Instance.AddMeshData(mesh);
        CurrentMesh = mesh;
        return mesh;
    }

    public void OnMeshDataReceived()
    {
        _waitingUid = null;
        if (CurrentMesh == null) return;
        if (_currentObject == null)
        {
            _currentObject = new GameObject("ImportedMesh");
            // Created once under the panel and reused for later meshes.
            _currentObject.transform.SetParent(panel.transform, false);
        }
        MeshManager.Instance.GenerateMesh(_currentObject, CurrentMesh, false);
        currentRotationDrag = 0;
        previousAngleIncrement = 0;
        AcceptingRotation = true;
    }

    public void ShowMeshMetaData()
    {
        if (CurrentMesh == null) return;
        if (nameLabel != null) nameLabel.text = CurrentMesh.localisedName ?? CurrentMesh.meshName;
        if (ownerLabel != null) ownerLabel.text = CurrentMesh.ownerName;
    }

    public void MeshEdited(string uid)
    {
        if (CurrentMesh != null && CurrentMesh.uniqueID == uid) ShowMeshMetaData();
    }

    public void ShowSnapRotation(Vector3 axes, int angle)
    {
        // The label shows only this step's angle while Rotate adds it to the object's current
        // rotation.
        if (snapLabel != null) snapLabel.text = angle + "°";
        if (_currentObject != null) _currentObject.transform.Rotate(axes, angle, Space.World);
    }

    public void StartUploadProgress(WWW www)
    {
        StartCoroutine(UploadProgress(www));
    }

    IEnumerator UploadProgress(WWW www)
    {
        // Polls each frame; the bar is set to 1 once done, or at once if www is null.
        while (www != null && !www.isDone)
        {
            if (loadingProgressBar != null) loadingProgressBar.sliderValue = www.uploadProgress;
            yield return null;
        }
        if (loadingProgressBar != null) loadingProgressBar.sliderValue = 1f;
    }
}
