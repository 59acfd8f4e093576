using System.Collections.Generic;
using System.Linq;
using DataModel;
using UnityEngine;

/// <summary>
/// Editor of one drawn shape: while enabled it owns the canvas input; its changes are kept on an
/// undo list until saved through the dialog or discarded.
/// </summary>
public class ShapeEditor : MonoBehaviour
{
    public static ShapeEditor Instance;
    public static bool IsShapeEditorEnabled;

    public bool drawShape;
    public GameObject saveDialog;
    public Bounds shapeBounds;
    public DataModelMesh editedMesh;

    readonly List<Vector3[]> _undo = new List<Vector3[]>();
    readonly List<Vector3[]> _redo = new List<Vector3[]>();
    bool _stroking;

    void Awake()
    {
        Instance = this;
        IT_Gesture.onMouse1DownE += pos => AddPoint(pos, true);
        IT_Gesture.onDraggingE += drag => AddPoint(drag.pos, false);
    }

    // A press on the canvas starts a stroke and a drag carries it on: each pointer position, on the
    // canvas plane (z = 0), becomes the contour's next point. The undo list keeps one step a stroke.
    void AddPoint(Vector2 pos, bool newStroke)
    {
        Transform hit;
        Vector3 onCanvas;
        float distance = 0f;
        Ray ray = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(pos);
        bool drawing = IsShapeEditorEnabled && drawShape && ShapeManager.Instance.IsMouseOverCanvas(pos, out hit, out onCanvas)
            && new Plane(Vector3.forward, Vector3.zero).Raycast(ray, out distance);
        if (newStroke) _stroking = drawing;
        if (!drawing || !_stroking) return;
        if (editedMesh == null)
        {
            editedMesh = new DataModelMesh { uniqueID = SocialManager.Instance.GenerateGUID(), meshName = "Drawn", meshType = MeshType.Contour, isFilled = true };
            editedMesh.points = editedMesh.attachmentPoints = editedMesh.attachmentRotations = new Vector3[0];
            MeshManager.Instance.AddMeshData(editedMesh);
        }
        if (newStroke)
        {
            _undo.Add(editedMesh.points);
            _redo.Clear();
        }
        SetPoints(editedMesh.points.Concat(new[] { ray.GetPoint(distance) }).ToArray());
    }

    // The contour through the points, straight from one to the next, made into the mesh (its longest
    // side 1); shapeBounds is where it was drawn on the canvas.
    void SetPoints(Vector3[] points)
    {
        editedMesh.points = points;
        editedMesh.controls = new Vector3[points.Length * 2];
        editedMesh.natural = new bool[points.Length];
        MeshManager.Instance.GenerateMeshData(new RageCurve(points, editedMesh.controls, editedMesh.natural, Enumerable.Repeat(1f, points.Length).ToArray()), editedMesh);
        shapeBounds = RuntimeEditor.UVGeneratingAndMeshShrink(ref editedMesh.vertices, ref editedMesh.uv, false, true);
        editedMesh.OnMeshChanged();
    }

    public void UndoRedo(bool undo)
    {
        List<Vector3[]> from = undo ? _undo : _redo;
        if (from.Count == 0 || editedMesh == null) return;
        (undo ? _redo : _undo).Add(editedMesh.points);
        SetPoints(from[from.Count - 1]);
        from.RemoveAt(from.Count - 1);
    }

    public void ShowSaveDialog()
    {
        if (saveDialog != null) saveDialog.SetActive(true);
    }

    // The save dialog's save: the drawn shape goes to the capture screen, which adds it to the drawer and the canvas.
    public void SaveChanges()
    {
        DataModelMesh drawn = editedMesh;
        // Closed as a discard closes it, with the strokes and the drawn mesh kept.
        _undo.Clear();
        editedMesh = null;
        DiscardChanges();
        ShapePanelManager.Instance.drawButton.ChangeSelection(false);
        ShapePanelManager.Instance.OnDrawButtonClicked(false);
        if (drawn != null) ShapeCapture.Instance.OpenCaptureProcess(EnuDesignType.Shaper, drawn);
    }

    public void DiscardChanges()
    {
        while (_undo.Count > 0) UndoRedo(true);
        _redo.Clear();
        if (editedMesh != null) MeshManager.Instance.RemoveMesh(editedMesh.uniqueID);
        editedMesh = null;
        IsShapeEditorEnabled = false;
        if (saveDialog != null) saveDialog.SetActive(false);
    }
}
