using System.Collections.Generic;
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

    void Awake()
    {
        Instance = this;
    }

    public void UndoRedo(bool undo)
    {
        List<Vector3[]> from = undo ? _undo : _redo;
        if (from.Count == 0 || editedMesh == null) return;
        (undo ? _redo : _undo).Add(editedMesh.vertices);
        editedMesh.vertices = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        editedMesh.OnMeshChanged();
    }

    public void ShowSaveDialog()
    {
        if (saveDialog != null) saveDialog.SetActive(true);
    }

    public void DiscardChanges()
    {
        while (_undo.Count > 0) UndoRedo(true);
        _redo.Clear();
        editedMesh = null;
        IsShapeEditorEnabled = false;
        if (saveDialog != null) saveDialog.SetActive(false);
    }
}
