/*
 * Edits the current frame of a PicaVoxel volume from pointer input and from panel commands.
 * MouseActivity reads the selected tool buttons and picks a cell by marching the pointer ray
 * through the grid. It then adds, removes, box-fills or flood-paints voxels, or, with the select
 * tool, gathers picked cells into _selectedPoints, which the transform commands lift out and write
 * back. Each edit first pushes a snapshot of the frame's serialized voxels onto a bounded undo
 * list. Changed rebuilds chunks, saves the design and refreshes the undo, redo and clear buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PicaVoxel;
using UnityEngine;

/// <summary>
/// The voxel editor's tools on its volume: add, remove and paint voxels with the pointer,
/// select them, and move, raise, extrude, scale, rotate, flip, duplicate, delete or capture the
/// selection; every change can be undone.
/// </summary>
public class ModifyTerrain : MonoBehaviour
{
    public enum Tool
    {
        Add,
        Remove,
        Paint,
        Select
    }

    public Volume voxelObject;
    public Color32 currentColour = new Color32(255, 255, 255, 255);
    /// <summary>
    /// Holds cells, not voxels. Entries are kept unique by the Contains checks before each add, and
    /// the list is shown as the brush through VoxelPersistance.SetBrush.
    /// </summary>
    public List<PicaVoxelPoint> _selectedPoints = new List<PicaVoxelPoint>();
    /// <summary>
    /// True from a press that changed the volume until release, a pinch or a pan; drag events keep
    /// editing only while it is set.
    /// </summary>
    public bool mouseDownWithAction;
    /// <summary>
    /// The oldest snapshot is dropped once the undo list grows past this; for example, 30 keeps the
    /// last 30 edits.
    /// </summary>
    public int maxUndoSteps = 30;

    /// <summary>
    /// Serialized voxel arrays of the whole frame; the last entry is the most recent.
    /// </summary>
    readonly List<byte[]> _undo = new List<byte[]>();
    readonly List<byte[]> _redo = new List<byte[]>();
    /// <summary>
    /// Last colour recorded for each palette button, so an edit of that button can find voxels that
    /// still have its previous colour.
    /// </summary>
    readonly Dictionary<Transform, Color32> _paletteColours = new Dictionary<Transform, Color32>();
    /// <summary>
    /// The selection as it was at the start of a drag. It is null when no drag is under way, and
    /// that null is what makes BeginDrag take a snapshot.
    /// </summary>
    Dictionary<PicaVoxelPoint, Voxel> _original;
    /// <summary>
    /// The cell under the pointer when a box tool was pressed.
    /// </summary>
    PicaVoxelPoint _boxStart;
    /// <summary>
    /// Accumulated drag movement in voxel units, in the frame's local space.
    /// </summary>
    Vector3 _dragTotal;

    Frame CurrentFrame
    {
        get { return voxelObject.GetCurrentFrame(); }
    }

    bool Inside(PicaVoxelPoint p)
    {
        Frame f = CurrentFrame;
        // The bounds are exclusive at the frame sizes.
        return p.X >= 0 && p.Y >= 0 && p.Z >= 0 && p.X < f.XSize && p.Y < f.YSize && p.Z < f.ZSize;
    }

    bool IsActive(PicaVoxelPoint p)
    {
        Voxel? v = CurrentFrame.GetVoxelAtArrayPosition(p.X, p.Y, p.Z);
        // A null voxel counts as empty.
        return v.HasValue && v.Value.Active;
    }

    Ray PointerRay(Vector2 screen, out Vector3 origin, out Vector3 direction)
    {
        Ray ray = ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(screen);
        Transform t = CurrentFrame.transform;
        // The origin is divided by the voxel size so that each grid cell is one unit; the
        // direction is normalized so that Pick's step length is measured in cells.
        origin = t.InverseTransformPoint(ray.origin) / voxelObject.VoxelSize;
        direction = t.InverseTransformDirection(ray.direction).normalized;
        return ray;
    }

    // Walks the grid along the pointer's ray: the first active voxel and the empty cell before it,
    // or, with nothing hit, the cell where the ray meets the floor (z = 0).
    bool Pick(Vector2 screen, out PicaVoxelPoint hit, out PicaVoxelPoint before)
    {
        Vector3 o, d;
        PointerRay(screen, out o, out d);
        Frame f = CurrentFrame;
        hit = before = new PicaVoxelPoint(-1, -1, -1);
        // The march length covers the grid several times over, plus the origin's distance, so a
        // ray that starts outside the grid still reaches it.
        float maxT = (f.XSize + f.YSize + f.ZSize) * 4f + o.magnitude;
        PicaVoxelPoint last = new PicaVoxelPoint(-1, -1, -1);
        for (float t = 0f; t < maxT; t += 0.25f)
        {
            Vector3 p = o + d * t;
            PicaVoxelPoint c = new PicaVoxelPoint(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z));
            // Samples that fall in the same cell as the previous one are skipped.
            if (c.X == last.X && c.Y == last.Y && c.Z == last.Z) continue;
            if (Inside(c) && IsActive(c))
            {
                hit = c;
                // The cell on the face the ray enters by (a step across an edge would skip that face).
                Bounds cell = new Bounds(new Vector3(c.X, c.Y, c.Z) + Vector3.one * 0.5f, Vector3.one);
                float enter;
                cell.IntersectRay(new Ray(o, d), out enter);
                Vector3 n = o + d * enter - cell.center;
                // Picks the axis with the largest offset from the cell centre, preferring z and
                // then y on ties; the neighbour across that face is the empty cell before the hit.
                // For example, an entry offset of (0.5, 0.1, 0.2) selects x and gives before = hit
                // + (1, 0, 0).
                int a = Mathf.Abs(n.z) >= Mathf.Max(Mathf.Abs(n.x), Mathf.Abs(n.y)) ? 2 : Mathf.Abs(n.y) >= Mathf.Abs(n.x) ? 1 : 0;
                before = Offset(c, a == 0 ? (int)Mathf.Sign(n.x) : 0, a == 1 ? (int)Mathf.Sign(n.y) : 0, a == 2 ? (int)Mathf.Sign(n.z) : 0);
                return true;
            }
            last = c;
        }
        // A ray parallel to the floor never meets z = 0, so before stays at (-1, -1, -1) and
        // callers' Inside checks reject it.
        if (Mathf.Abs(d.z) < 1e-5f) return false;
        // Solves o.z + d.z·t = 0 to find the floor point.
        Vector3 floor = o + d * (-o.z / d.z);
        before = new PicaVoxelPoint(Mathf.FloorToInt(floor.x), Mathf.FloorToInt(floor.y), 0);
        return false;
    }

    public bool IsMouseClickOnBox(Vector2 screen)
    {
        Vector3 o, d;
        Ray ray = PointerRay(screen, out o, out d);
        Frame f = CurrentFrame;
        Bounds box = new Bounds();
        box.SetMinMax(Vector3.zero, new Vector3(f.XSize, f.YSize, f.ZSize));
        // Tests the ray against the volume's whole box in grid units, whether or not any voxel is
        // there.
        return box.IntersectRay(new Ray(o, d));
    }

    // The tool is the one chosen on the editor's voxel tool buttons.
    Tool CurrentTool
    {
        get
        {
            ReferenceManagerStart r = ReferenceManagerStart.Instance;
            // The remove and paint buttons are checked before the select ones, and Add is the
            // fallback when none of them is selected.
            if (r.selectableSubtract.isSelected || r.selectableBoxSubtract.isSelected) return Tool.Remove;
            if (r.selectablePaint.isSelected || r.selectableBoxPaint.isSelected || r.selectableFillPaint.isSelected) return Tool.Paint;
            if (r.selectableFace.isSelected || r.selectableCamera.isSelected) return Tool.Select;
            return Tool.Add;
        }
    }

    bool BoxMode
    {
        get
        {
            ReferenceManagerStart r = ReferenceManagerStart.Instance;
            // Box mode changes only how add, remove and paint spread over cells.
            return r.selectableBoxAdd.isSelected || r.selectableBoxSubtract.isSelected || r.selectableBoxPaint.isSelected;
        }
    }

    // Down starts the tool's action, a drag goes on with it (a box tool fills the box from where it
    // started), up ends it; with the select or camera tool, up selects the voxel under the pointer.
    public void MouseActivity(Vector2 position, bool mouseDown, bool mouseUp, bool mouseDrag, Vector2 previousPosition)
    {
        Tool tool = CurrentTool;
        if (mouseUp)
        {
            // Select acts only on release, adding the picked voxel once. A miss leaves the
            // selection unchanged, but the brush is still refreshed.
            if (tool == Tool.Select)
            {
                PicaVoxelPoint hit, before;
                if (Pick(position, out hit, out before) && !_selectedPoints.Contains(hit)) _selectedPoints.Add(hit);
                VoxelPersistance.SetBrush(voxelObject, _selectedPoints);
            }
            // A finished stroke or selection drag is saved. The drag's original is then dropped so
            // the next drag starts from a fresh snapshot.
            if (mouseDownWithAction || _original != null) Changed();
            mouseDownWithAction = false;
            _original = null;
            return;
        }
        ReferenceManagerStart r = ReferenceManagerStart.Instance;
        // Maze markers take priority over the voxel tools while a game is active and a marker
        // button is selected.
        if (GameMaker.Instance.activeGame != null && (r.addStartPointButton.isSelected || r.addEndPointButton.isSelected))
        {
            // With the maze's start or end button selected, a press puts that marker on the floor of the cell where it
            // lands, and the button lets go (the next press is the voxel tool's).
            UIButtonSelectable button = r.addStartPointButton.isSelected ? r.addStartPointButton : r.addEndPointButton;
            PicaVoxelPoint hit, before;
            Pick(position, out hit, out before);
            if (mouseDown && Inside(before))
            {
                ((MazeMaker)GameMaker.Instance.activeGame).SetItem(button == r.addStartPointButton ? "start" : "end", CurrentFrame.transform.TransformPoint(new Vector3(before.X + 0.5f, before.Y + 0.5f, before.Z) * voxelObject.VoxelSize));
                button.ChangeSelection(false);
            }
            return;
        }
        // Drags continue only after a press that changed something; select does nothing here
        // because it acted on release.
        if (tool == Tool.Select || !(mouseDown || (mouseDrag && mouseDownWithAction))) return;
        PicaVoxelPoint h, b;
        bool onVoxel = Pick(position, out h, out b);
        // Add targets the empty cell before the hit (or the floor cell); the other tools target
        // the voxel that was hit.
        PicaVoxelPoint cell = tool == Tool.Add ? b : h;
        // Remove and paint need a real hit, and cells outside the volume are ignored.
        if (!Inside(cell) || (tool != Tool.Add && !onVoxel)) return;
        if (mouseDown)
        {
            mouseDownWithAction = true;
            _boxStart = cell;
            // One snapshot per press, taken before the first change, so the whole stroke undoes in
            // one step.
            PushUndo();
        }
        // A default Voxel is the empty voxel used for removal.
        Voxel v = tool == Tool.Remove ? new Voxel() : new Voxel { State = VoxelState.Active, Color = currentColour };
        // Fill runs only on the press, starting from the hit voxel; later drag events fall through
        // to single-cell painting.
        if (mouseDown && ReferenceManagerStart.Instance.selectableFillPaint.isSelected)
        {
            FloodPaint(h);
        }
        else if (BoxMode)
        {
            // Restores the snapshot taken at the press before refilling, so shrinking the box
            // during a drag clears the cells it no longer covers.
            CurrentFrame.bserializedVoxels = _undo[_undo.Count - 1];
            CurrentFrame.OnAfterDeserialize();
            // The box is inclusive between the press cell and the current cell, in either
            // direction; for example, (2,0,0) and (0,1,0) give 3×2×1 cells. Remove and paint touch
            // only active cells, while add fills every cell.
            for (int x = Mathf.Min(_boxStart.X, cell.X); x <= Mathf.Max(_boxStart.X, cell.X); x++)
                for (int y = Mathf.Min(_boxStart.Y, cell.Y); y <= Mathf.Max(_boxStart.Y, cell.Y); y++)
                    for (int z = Mathf.Min(_boxStart.Z, cell.Z); z <= Mathf.Max(_boxStart.Z, cell.Z); z++)
                        if (tool == Tool.Add || IsActive(new PicaVoxelPoint(x, y, z))) Set(new PicaVoxelPoint(x, y, z), v);
        }
        else
        {
            Set(cell, v);
        }
        // Chunks are rebuilt on each event so the stroke shows live; saving waits for release.
        CurrentFrame.UpdateChunks();
    }

    // The voxels joined to the start that have its colour take the current colour.
    void FloodPaint(PicaVoxelPoint start)
    {
        // Colours are matched on r, g and b only; alpha is ignored.
        Color32 from = CurrentFrame.GetVoxelAtArrayPosition(start.X, start.Y, start.Z).Value.Color;
        Stack<PicaVoxelPoint> open = new Stack<PicaVoxelPoint>();
        // Marking cells as seen when they are pushed keeps each cell from being queued twice, and
        // this also ends the fill when the current colour equals the start colour.
        HashSet<PicaVoxelPoint> seen = new HashSet<PicaVoxelPoint> { start };
        open.Push(start);
        while (open.Count > 0)
        {
            PicaVoxelPoint p = open.Pop();
            Set(p, new Voxel { State = VoxelState.Active, Color = currentColour });
            // Only the six face neighbours are checked, so voxels touching only at edges or
            // corners are not joined.
            foreach (PicaVoxelPoint n in new[] { Offset(p, 1, 0, 0), Offset(p, -1, 0, 0), Offset(p, 0, 1, 0), Offset(p, 0, -1, 0), Offset(p, 0, 0, 1), Offset(p, 0, 0, -1) })
            {
                if (!Inside(n) || !IsActive(n) || seen.Contains(n)) continue;
                Color32 c = CurrentFrame.GetVoxelAtArrayPosition(n.X, n.Y, n.Z).Value.Color;
                if (c.r != from.r || c.g != from.g || c.b != from.b) continue;
                seen.Add(n);
                open.Push(n);
            }
        }
    }

    void Set(PicaVoxelPoint p, Voxel v)
    {
        CurrentFrame.SetVoxelAtArrayPosition(p, v);
    }

    void Changed()
    {
        // Called once an action is complete.
        CurrentFrame.UpdateChunks();
        World.Instance.SaveToDesign();
        RefreshUndoRedoClearButtons();
    }

    public void ClearSelection()
    {
        _selectedPoints.Clear();
        _original = null;
        VoxelPersistance.SetBrush(voxelObject, _selectedPoints);
    }

    // The selected voxels are lifted out and written back where the map puts them (outside the volume they are lost).
    void PlaceSelection(IEnumerable<KeyValuePair<PicaVoxelPoint, Voxel>> placed)
    {
        // All old cells are emptied first, so a placement that overlaps the old position isn't
        // erased afterwards.
        foreach (PicaVoxelPoint p in _selectedPoints) Set(p, new Voxel());
        _selectedPoints.Clear();
        foreach (KeyValuePair<PicaVoxelPoint, Voxel> kv in placed)
        {
            // Points outside the volume are dropped from both the volume and the new selection.
            if (!Inside(kv.Key)) continue;
            Set(kv.Key, kv.Value);
            // When two voxels map to one cell, the later one is kept there and the selection holds
            // that cell once.
            if (!_selectedPoints.Contains(kv.Key)) _selectedPoints.Add(kv.Key);
        }
        CurrentFrame.UpdateChunks();
        VoxelPersistance.SetBrush(voxelObject, _selectedPoints);
    }

    Dictionary<PicaVoxelPoint, Voxel> SelectedVoxels()
    {
        // Missing voxels read as empty.
        return _selectedPoints.ToDictionary(p => p, p => CurrentFrame.GetVoxelAtArrayPosition(p.X, p.Y, p.Z) ?? new Voxel());
    }

    // A drag keeps the selection as it was at its start and re-places it from that each time.
    bool BeginDrag(Vector3 current, Vector3 previous)
    {
        // Returns false when nothing is selected, and no snapshot is taken.
        if (_selectedPoints.Count == 0) return false;
        if (_original == null)
        {
            PushUndo();
            _original = SelectedVoxels();
            _dragTotal = Vector3.zero;
        }
        // The pointer's movement is converted into frame-local voxel units.
        _dragTotal += CurrentFrame.transform.InverseTransformDirection(current - previous) / voxelObject.VoxelSize;
        return true;
    }

    static PicaVoxelPoint Offset(PicaVoxelPoint p, int x, int y, int z)
    {
        return new PicaVoxelPoint(p.X + x, p.Y + y, p.Z + z);
    }

    public void RaiseShape(Vector3 current, Vector3 previous)
    {
        if (!BeginDrag(current, previous)) return;
        // Both vertical and forward movement raise the selection; for example, a total of 1.4 in y
        // and 0.3 in z rounds to 2.
        int dz = Mathf.RoundToInt(_dragTotal.z + _dragTotal.y);
        PlaceSelection(_original.Select(kv => new KeyValuePair<PicaVoxelPoint, Voxel>(Offset(kv.Key, 0, 0, dz), kv.Value)));
    }

    // The top layer of the selection is repeated upwards (or the selection cut down from the top).
    public void ExtrudeShape(Vector3 current, Vector3 previous)
    {
        if (!BeginDrag(current, previous)) return;
        int n = Mathf.RoundToInt(_dragTotal.z + _dragTotal.y);
        int top = _original.Keys.Max(p => p.Z);
        // A positive n keeps every voxel and stacks n copies of the top layer above it. A negative
        // n keeps only the layers up to top + n; for example, top 5 and n -2 keep z ≤ 3. Zero
        // keeps the selection as it is.
        List<KeyValuePair<PicaVoxelPoint, Voxel>> placed = _original.Where(kv => n >= 0 || kv.Key.Z <= top + n).ToList();
        foreach (KeyValuePair<PicaVoxelPoint, Voxel> kv in _original.Where(kv => kv.Key.Z == top).ToList())
        {
            for (int i = 1; i <= n; i++) placed.Add(new KeyValuePair<PicaVoxelPoint, Voxel>(Offset(kv.Key, 0, 0, i), kv.Value));
        }
        PlaceSelection(placed);
    }

    // Each voxel becomes a block of k x k x k from the selection's lowest corner.
    public void ScaleShape(Vector3 current, Vector3 previous)
    {
        if (!BeginDrag(current, previous)) return;
        // The factor grows by one for every 4 voxel units of x plus y drag and stays between 1 and
        // 8; for example, a total of 6 gives 1 + round(1.5) = 3.
        int k = Mathf.Clamp(1 + Mathf.RoundToInt((_dragTotal.x + _dragTotal.y) / 4f), 1, 8);
        PicaVoxelPoint min = new PicaVoxelPoint(_original.Keys.Min(p => p.X), _original.Keys.Min(p => p.Y), _original.Keys.Min(p => p.Z));
        List<KeyValuePair<PicaVoxelPoint, Voxel>> placed = new List<KeyValuePair<PicaVoxelPoint, Voxel>>();
        foreach (KeyValuePair<PicaVoxelPoint, Voxel> kv in _original)
        {
            // Offsets from the lowest corner are multiplied by k, so the corner stays in place and
            // each voxel fills k³ cells.
            PicaVoxelPoint b = new PicaVoxelPoint(min.X + (kv.Key.X - min.X) * k, min.Y + (kv.Key.Y - min.Y) * k, min.Z + (kv.Key.Z - min.Z) * k);
            // i runs through the k³ cells as x = i % k, y = i / k % k and z = i / k².
            for (int i = 0; i < k * k * k; i++) placed.Add(new KeyValuePair<PicaVoxelPoint, Voxel>(Offset(b, i % k, i / k % k, i / (k * k)), kv.Value));
        }
        PlaceSelection(placed);
    }

    // Turns in quarter turns about the axis nearest the given one, around the selection's centre.
    public void RotateShape(Vector3 current, Vector3 previous, Vector3 axis)
    {
        if (!BeginDrag(current, previous)) return;
        // One quarter turn per 6 units of x minus y. The double modulo keeps negative counts in
        // 0..3; for example, -1 becomes 3.
        int quarters = ((Mathf.RoundToInt((_dragTotal.x - _dragTotal.y) / 6f) % 4) + 4) % 4;
        Vector3 a = CurrentFrame.transform.InverseTransformDirection(axis);
        // The largest component picks the axis, preferring x and then y on ties.
        int ax = Mathf.Abs(a.x) >= Mathf.Abs(a.y) && Mathf.Abs(a.x) >= Mathf.Abs(a.z) ? 0 : Mathf.Abs(a.y) >= Mathf.Abs(a.z) ? 1 : 2;
        // The centre is the mean position, so positions turned about a fractional centre are
        // rounded back onto the grid.
        Vector3 c = new Vector3((float)_original.Keys.Average(p => p.X), (float)_original.Keys.Average(p => p.Y), (float)_original.Keys.Average(p => p.Z));
        Quaternion q = Quaternion.AngleAxis(90f * quarters, ax == 0 ? Vector3.right : ax == 1 ? Vector3.up : Vector3.forward);
        VoxelPersistance.BrushRotationQuantised = q;
        PlaceSelection(_original.Select(kv =>
        {
            Vector3 r = q * (new Vector3(kv.Key.X, kv.Key.Y, kv.Key.Z) - c) + c;
            return new KeyValuePair<PicaVoxelPoint, Voxel>(new PicaVoxelPoint(Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), Mathf.RoundToInt(r.z)), kv.Value);
        }).ToList());
    }

    public void FlipShape()
    {
        if (_selectedPoints.Count == 0) return;
        PushUndo();
        Dictionary<PicaVoxelPoint, Voxel> sel = SelectedVoxels();
        // Mirrors across the selection's x extent, mapping x to min + max − x; for example, with
        // min 2 and max 5, x = 2 goes to 5.
        int sum = sel.Keys.Min(p => p.X) + sel.Keys.Max(p => p.X);
        PlaceSelection(sel.Select(kv => new KeyValuePair<PicaVoxelPoint, Voxel>(new PicaVoxelPoint(sum - kv.Key.X, kv.Key.Y, kv.Key.Z), kv.Value)).ToList());
        Changed();
    }

    // The copy goes beside the selection (along x) and becomes the selection.
    public void DuplicateShape()
    {
        if (_selectedPoints.Count == 0) return;
        PushUndo();
        Dictionary<PicaVoxelPoint, Voxel> sel = SelectedVoxels();
        // Offsetting by the width places the copy just past the selection's maximum x.
        int width = sel.Keys.Max(p => p.X) - sel.Keys.Min(p => p.X) + 1;
        // Clearing the selection first stops PlaceSelection from emptying the originals, so they
        // stay and only the copy becomes the selection.
        _selectedPoints.Clear();
        PlaceSelection(sel.Select(kv => new KeyValuePair<PicaVoxelPoint, Voxel>(Offset(kv.Key, width, 0, 0), kv.Value)).ToList());
        Changed();
    }

    public void ResetRaise()
    {
        if (_selectedPoints.Count == 0) return;
        PushUndo();
        Dictionary<PicaVoxelPoint, Voxel> sel = SelectedVoxels();
        // Shifts the selection down by its lowest z so that it rests on z = 0.
        int dz = -sel.Keys.Min(p => p.Z);
        PlaceSelection(sel.Select(kv => new KeyValuePair<PicaVoxelPoint, Voxel>(Offset(kv.Key, 0, 0, dz), kv.Value)).ToList());
        Changed();
    }

    public void DeleteShape()
    {
        if (_selectedPoints.Count == 0) return;
        PushUndo();
        // An empty placement empties the selected cells and leaves nothing selected.
        PlaceSelection(new KeyValuePair<PicaVoxelPoint, Voxel>[0]);
        Changed();
    }

    // The selection goes into the capture panel's volume, to be saved as a block of its own.
    public void CaptureShape()
    {
        if (_selectedPoints.Count == 0) return;
        Dictionary<PicaVoxelPoint, Voxel> sel = SelectedVoxels();
        PicaVoxelPoint min = new PicaVoxelPoint(sel.Keys.Min(p => p.X), sel.Keys.Min(p => p.Y), sel.Keys.Min(p => p.Z));
        Volume target = ShapeCapture.Instance.volume;
        // The target frame is sized to the selection's bounding box, and the voxels are shifted so
        // its lowest corner lands at 0,0,0.
        target.ChangeCurrentFrameSize(sel.Keys.Max(p => p.X) - min.X + 1, sel.Keys.Max(p => p.Y) - min.Y + 1, sel.Keys.Max(p => p.Z) - min.Z + 1, true);
        foreach (KeyValuePair<PicaVoxelPoint, Voxel> kv in sel) target.GetCurrentFrame().SetVoxelAtArrayPosition(Offset(kv.Key, -min.X, -min.Y, -min.Z), kv.Value);
        target.GetCurrentFrame().UpdateChunks();
        ShapeCapture.Instance.OpenCaptureProcess(EnuDesignType.Voxel);
    }

    // Adds the block's voxels on the floor at the middle of the volume, as the selection.
    public void PlaceBlock(Frame block)
    {
        PushUndo();
        ClearSelection();
        Frame f = CurrentFrame;
        // Integer centring in x and y; a block larger than the volume gets negative offsets, and
        // PlaceSelection drops the cells that fall outside.
        int ox = (f.XSize - block.XSize) / 2, oy = (f.YSize - block.YSize) / 2;
        List<KeyValuePair<PicaVoxelPoint, Voxel>> placed = new List<KeyValuePair<PicaVoxelPoint, Voxel>>();
        for (int z = 0; z < block.ZSize; z++)
        {
            for (int y = 0; y < block.YSize; y++)
            {
                for (int x = 0; x < block.XSize; x++)
                {
                    Voxel v = block.GetVoxelAtArrayPosition(x, y, z).Value;
                    if (v.Active) placed.Add(new KeyValuePair<PicaVoxelPoint, Voxel>(new PicaVoxelPoint(ox + x, oy + y, z), v));
                }
            }
        }
        PlaceSelection(placed);
        Changed();
    }

    // A palette button's colour becomes the brush colour; when the button's colour was edited, voxels of its old colour follow.
    public void SelectColour(Transform paletteButton, bool paletteEdited = false)
    {
        Color32 colour = paletteButton.GetComponent<Renderer>().material.color;
        Color32 old;
        // Recolouring happens only when the button is marked as edited and a colour was recorded
        // for it before; the first call for a button only records its colour.
        if (paletteEdited && _paletteColours.TryGetValue(paletteButton, out old))
        {
            Voxel[] voxels = CurrentFrame.Voxels;
            for (int i = 0; i < voxels.Length; i++)
            {
                // Colours are matched on r, g and b only.
                if (voxels[i].Active && voxels[i].Color.r == old.r && voxels[i].Color.g == old.g && voxels[i].Color.b == old.b) voxels[i].Color = colour;
            }
            Changed();
        }
        _paletteColours[paletteButton] = colour;
        currentColour = colour;
    }

    void PushUndo()
    {
        // SaveForSerialize refreshes the frame's byte array before it is stored. Any new edit
        // clears the redo list.
        CurrentFrame.SaveForSerialize();
        _undo.Add(CurrentFrame.bserializedVoxels);
        if (_undo.Count > maxUndoSteps) _undo.RemoveAt(0);
        _redo.Clear();
    }

    void Restore(List<byte[]> from, List<byte[]> to)
    {
        // Does nothing when the list is empty. Otherwise it moves the present state onto the other
        // list and restores the newest snapshot from this one.
        if (from.Count == 0) return;
        CurrentFrame.SaveForSerialize();
        to.Add(CurrentFrame.bserializedVoxels);
        CurrentFrame.bserializedVoxels = from[from.Count - 1];
        from.RemoveAt(from.Count - 1);
        CurrentFrame.OnAfterDeserialize();
        // The selection is cleared because the restored cells may no longer hold what was
        // selected.
        ClearSelection();
        Changed();
    }

    public void Undo(bool fromKeyboard)
    {
        Restore(_undo, _redo);
    }

    public void Redo()
    {
        Restore(_redo, _undo);
    }

    public void ClearHistory()
    {
        _undo.Clear();
        _redo.Clear();
        RefreshUndoRedoClearButtons();
    }

    public void RefreshUndoRedoClearButtons()
    {
        ShapePanelManager panel = ShapePanelManager.Instance;
        if (panel == null) return;
        // The shields cover the buttons when there is nothing to undo, redo or clear.
        panel.undoButtonShield.SetActive(_undo.Count == 0);
        panel.redoButtonShield.SetActive(_redo.Count == 0);
        panel.clearButtonShield.SetActive(World.Instance.IsDesignEmpty());
    }

    // A pinch or a pan ends the pointer's action.
    public void OnPinchOccurred()
    {
        // Clearing this flag stops later drag events from continuing the stroke.
        mouseDownWithAction = false;
    }

    public void OnPanAround()
    {
        mouseDownWithAction = false;
    }
}
