// Stand-in for PicaVoxel's voxel value types (Voxel, VoxelState, PicaVoxelPoint).
using UnityEngine;

namespace PicaVoxel
{
    public enum VoxelState : byte
    {
        Inactive,
        Active,
        Hidden
    }

    public struct Voxel
    {
        public VoxelState State;
        public byte Value;
        public Color32 Color;

        public bool Active
        {
            get { return State == VoxelState.Active; }
        }
    }

    public struct PicaVoxelPoint
    {
        public int X;
        public int Y;
        public int Z;

        public PicaVoxelPoint(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
