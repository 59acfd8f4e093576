// Stand-in for PicaVoxel's Frame: the voxel grid, its serialized bytes and its chunk objects (no drawing).
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace PicaVoxel
{
    public class Frame : MonoBehaviour
    {
        public int XSize = 16;
        public int YSize = 16;
        public int ZSize = 16;
        public Volume ParentVolume;
        public Voxel[] Voxels;
        public Voxel[] EditingVoxels;
        public bool isEditingVoxels;
        public byte[] bserializedVoxels;
        Chunk[,,] chunks;

        public Chunk[,,] GetChunks
        {
            get
            {
                if (chunks == null)
                {
                    UpdateChunks();
                }
                return chunks;
            }
        }

        public void GenerateNewFrame(bool empty)
        {
            Voxels = new Voxel[XSize * YSize * ZSize];
            for (int i = 0; i < Voxels.Length; i++)
            {
                Voxels[i] = new Voxel { State = empty ? VoxelState.Inactive : VoxelState.Active, Color = new Color32(255, 255, 255, 255) };
            }
            EditingVoxels = null;
            isEditingVoxels = false;
        }

        public Voxel? GetVoxelAtArrayPosition(int x, int y, int z)
        {
            if (Voxels == null || x < 0 || y < 0 || z < 0 || x >= XSize || y >= YSize || z >= ZSize)
            {
                return null;
            }
            return Voxels[x + XSize * (y + YSize * z)];
        }

        public void SetVoxelAtArrayPosition(PicaVoxelPoint p, Voxel voxel)
        {
            if (GetVoxelAtArrayPosition(p.X, p.Y, p.Z) != null)
            {
                Voxels[p.X + XSize * (p.Y + YSize * p.Z)] = voxel;
            }
        }

        public void SaveForSerialize()
        {
            if (Voxels == null)
            {
                GenerateNewFrame(true);
            }
            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(new GZipStream(ms, CompressionLevel.Optimal)))
            {
                w.Write(XSize);
                w.Write(YSize);
                w.Write(ZSize);
                foreach (Voxel v in Voxels)
                {
                    w.Write((byte)v.State);
                    w.Write(v.Value);
                    w.Write(v.Color.r);
                    w.Write(v.Color.g);
                    w.Write(v.Color.b);
                    w.Write(v.Color.a);
                }
            }
            bserializedVoxels = ms.ToArray();
        }

        public void OnAfterDeserialize()
        {
            if (bserializedVoxels == null || bserializedVoxels.Length == 0)
            {
                return;
            }
            using (BinaryReader r = new BinaryReader(new GZipStream(new MemoryStream(bserializedVoxels), CompressionMode.Decompress)))
            {
                XSize = r.ReadInt32();
                YSize = r.ReadInt32();
                ZSize = r.ReadInt32();
                Voxels = new Voxel[XSize * YSize * ZSize];
                for (int i = 0; i < Voxels.Length; i++)
                {
                    Voxels[i].State = (VoxelState)r.ReadByte();
                    Voxels[i].Value = r.ReadByte();
                    Voxels[i].Color = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                }
            }
            chunks = null;
        }

        public void UpdateChunks()
        {
            if (Voxels == null)
            {
                GenerateNewFrame(true);
            }
            Transform parent = transform.Find("Chunks");
            if (parent == null)
            {
                parent = new GameObject("Chunks").transform;
                parent.SetParent(transform, false);
            }
            int cx = (XSize + Chunk.Size - 1) / Chunk.Size, cy = (YSize + Chunk.Size - 1) / Chunk.Size, cz = (ZSize + Chunk.Size - 1) / Chunk.Size;
            if (chunks == null || chunks.GetLength(0) != cx || chunks.GetLength(1) != cy || chunks.GetLength(2) != cz)
            {
                for (int i = parent.childCount - 1; i >= 0; i--)
                {
                    Destroy(parent.GetChild(i).gameObject);
                }
                chunks = new Chunk[cx, cy, cz];
                for (int x = 0; x < cx; x++)
                {
                    for (int y = 0; y < cy; y++)
                    {
                        for (int z = 0; z < cz; z++)
                        {
                            GameObject go = new GameObject("Chunk (" + x + "," + y + "," + z + ")");
                            go.transform.SetParent(parent, false);
                            go.AddComponent<MeshFilter>();
                            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
                            Chunk chunk = go.AddComponent<Chunk>();
                            chunk.frame = this;
                            chunk.offset = new PicaVoxelPoint(x * Chunk.Size, y * Chunk.Size, z * Chunk.Size);
                            chunks[x, y, z] = chunk;
                        }
                    }
                }
            }
            foreach (Chunk chunk in chunks)
            {
                chunk.GenerateMesh();
            }
        }
    }
}
