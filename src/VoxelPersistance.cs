/*
 * Static state for the voxel brush. SetBrush copies a volume's selected voxels into Brush, records
 * their world bounds and keeps one "VoxelBrush" object at their centre; an empty selection
 * destroys that object. The Volume extensions check whether a smaller X/Y size would drop active
 * voxels, and resize the current frame while keeping the overlap.
 */
using System.Collections.Generic;
using PicaVoxel;
using UnityEngine;

/// <summary>
/// The voxel brush (the selected voxels of the voxel editor, kept while they are placed) with
/// the object the manipulation controls follow, and the voxel volume's resizing.
/// </summary>
public static class VoxelPersistance
{
    public static Dictionary<PicaVoxelPoint, Voxel> Brush;
    public static GameObject BrushTransformObject;
    public static Bounds BrushSourceBounds;
    /// <summary>
    /// Applied as the brush object's rotation each time SetBrush places it; an empty selection
    /// resets it to identity.
    /// </summary>
    public static Quaternion BrushRotationQuantised = Quaternion.identity;

    // The brush follows the selection: its voxels, their world bounds and an object at their centre.
    public static void SetBrush(Volume volume, List<PicaVoxelPoint> points)
    {
        if (points.Count == 0)
        {
            Brush = null;
            if (BrushTransformObject != null) Object.Destroy(BrushTransformObject);
            BrushTransformObject = null;
            BrushRotationQuantised = Quaternion.identity;
            return;
        }
        Frame frame = volume.GetCurrentFrame();
        Brush = new Dictionary<PicaVoxelPoint, Voxel>();
        // The bounds start as a point at the first voxel and grow to cover each voxel.
        // Expand(VoxelSize) then adds VoxelSize to the total size, half on each side.
        BrushSourceBounds = new Bounds(volume.GetVoxelWorldPosition(points[0].X, points[0].Y, points[0].Z), Vector3.zero);
        foreach (PicaVoxelPoint p in points)
        {
            // A null voxel read from the frame is stored as a default Voxel.
            Brush[p] = frame.GetVoxelAtArrayPosition(p.X, p.Y, p.Z) ?? new Voxel();
            BrushSourceBounds.Encapsulate(volume.GetVoxelWorldPosition(p.X, p.Y, p.Z));
        }
        BrushSourceBounds.Expand(volume.VoxelSize);
        if (BrushTransformObject == null) BrushTransformObject = new GameObject("VoxelBrush");
        BrushTransformObject.transform.position = BrushSourceBounds.center;
        BrushTransformObject.transform.rotation = BrushRotationQuantised;
    }

    public static bool WillWeLoseDataAtNewSize(this Volume volume, int xSize, int ySize)
    {
        Frame frame = volume.GetCurrentFrame();
        for (int z = 0; z < frame.ZSize; z++)
        {
            for (int y = 0; y < frame.YSize; y++)
            {
                for (int x = 0; x < frame.XSize; x++)
                {
                    // A voxel counts as lost when it is active and lies at or past either the new
                    // X size or the new Y size.
                    if ((x >= xSize || y >= ySize) && frame.GetVoxelAtArrayPosition(x, y, z).Value.Active) return true;
                }
            }
        }
        return false;
    }

    // Voxels inside the new size are kept where they are.
    public static void ChangeCurrentFrameSize(this Volume volume, int xSize, int ySize, int zSize, bool loading)
    {
        Frame frame = volume.GetCurrentFrame();
        Voxel[] old = frame.Voxels;
        int ox = frame.XSize, oy = frame.YSize, oz = frame.ZSize;
        frame.XSize = volume.XSize = xSize;
        frame.YSize = volume.YSize = ySize;
        frame.ZSize = volume.ZSize = zSize;
        // The old array and sizes are read before regenerating, and the overlap is copied back
        // using the index x + X*(y + Y*z) for each size. For example, going from 10x10x10 to
        // 8x12x10 moves voxel (3,4,5) from index 543 to 515. When loading, nothing is copied.
        frame.GenerateNewFrame(true);
        if (old != null && !loading)
        {
            for (int z = 0; z < Mathf.Min(oz, zSize); z++)
            {
                for (int y = 0; y < Mathf.Min(oy, ySize); y++)
                {
                    for (int x = 0; x < Mathf.Min(ox, xSize); x++) frame.Voxels[x + xSize * (y + ySize * z)] = old[x + ox * (y + oy * z)];
                }
            }
        }
        frame.UpdateChunks();
    }
}
