/*
 * Captures a shape object's transform, its ID and its serialized data model when constructed.
 * ExtractInformation later rebuilds a model from those bytes and re-evaluates the shape at the
 * shape manager's current time.
 */
using UnityEngine;

public class UndoRedoState
{
    public GameObject UnDoObject;
    public Transform _transform;
    public string uniqueID;
    public byte[] bufferDataModelShape;

    public UndoRedoState(GameObject undoObject)
    {
        UnDoObject = undoObject;
        _transform = undoObject.transform;
        ViewShape viewShape = undoObject.GetComponent<ViewShape>();
        uniqueID = viewShape.uniqueId;
        // Only the bytes are kept; GetDataModelShape builds a fresh model from them on each call.
        bufferDataModelShape = viewShape.dataModelShape.DoSerialize();
    }

    public DataModelShape GetDataModelShape()
    {
        DataModelShape shape = new DataModelShape();
        shape.DoDeserialize(bufferDataModelShape);
        return shape;
    }

    public void ExtractInformation()
    {
        if (UnDoObject == null) return;
        ViewShape viewShape = UnDoObject.GetComponent<ViewShape>();
        // Only modelBase is taken from the rebuilt model; the live model's other fields stay as
        // they are.
        viewShape.dataModelShape.modelBase = GetDataModelShape().modelBase;
        viewShape.EvaluateShape(ShapeManager.Instance.CurrentTime, true);
    }
}
