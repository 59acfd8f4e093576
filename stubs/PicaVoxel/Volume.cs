// Stand-in for PicaVoxel's Volume: the voxel object holding its frames (no drawing).
using System.Collections.Generic;
using UnityEngine;

namespace PicaVoxel
{
    public class Volume : MonoBehaviour
    {
        public int XSize = 16;
        public int YSize = 16;
        public int ZSize = 16;
        public float VoxelSize = 0.1f;
        public int CurrentFrame;
        public List<Frame> Frames = new List<Frame>();

        public Frame GetCurrentFrame()
        {
            if (Frames.Count == 0)
            {
                GameObject go = new GameObject("Frame 1");
                go.transform.SetParent(transform, false);
                Frame frame = go.AddComponent<Frame>();
                frame.ParentVolume = this;
                frame.XSize = XSize;
                frame.YSize = YSize;
                frame.ZSize = ZSize;
                frame.GenerateNewFrame(true);
                frame.UpdateChunks();
                Frames.Add(frame);
            }
            return Frames[Mathf.Clamp(CurrentFrame, 0, Frames.Count - 1)];
        }

        public void UpdateAllChunks()
        {
            foreach (Frame frame in Frames)
            {
                frame.UpdateChunks();
            }
        }

        public Vector3 GetVoxelWorldPosition(int x, int y, int z)
        {
            return GetCurrentFrame().transform.TransformPoint((new Vector3(x, y, z) + Vector3.one * 0.5f) * VoxelSize);
        }
    }
}
