using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PicaVoxel;
using UnityEngine;

/// <summary>
/// The voxel editor's world: its volume kept in the design (the frame's bytes, base64, as the
/// design's other data), the blocks added to it, and the textures of the colours it uses.
/// </summary>
public class World : MonoBehaviour
{
    public static World Instance;

    public ModifyTerrain modifyTerrain;
    public UILabel dimensionsLabel;
    public bool isActive;
    public bool blockerTutorialActive;
    public List<string> meshesUsed = new List<string>();
    public Texture2D coloursTexture;
    public Texture2D propertiesTexture;

    void Awake()
    {
        Instance = this;
        RefreshTextures();
    }

    // The volume is shown with the editor's voxel object, and the editor is active while that is.
    void Start()
    {
        modifyTerrain.voxelObject.transform.SetParent(ReferenceManagerEditor.Instance.voxelObject.transform, false);
    }

    void Update()
    {
        isActive = ReferenceManagerEditor.Instance.voxelObject.activeInHierarchy;
    }

    Frame CurrentFrame
    {
        get { return modifyTerrain.voxelObject.GetCurrentFrame(); }
    }

    public void SaveToDesign()
    {
        RefreshTextures();
        DesignInfo design = ShapeManager.Instance != null ? ShapeManager.Instance.GetDesign() : null;
        if (design == null || design.designType != EnuDesignType.Voxel) return;
        CurrentFrame.SaveForSerialize();
        design.otherData = Convert.ToBase64String(CurrentFrame.bserializedVoxels);
        ShapeManager.Instance.anyActionMade = true;
    }

    public bool LoadData(string data)
    {
        if (string.IsNullOrEmpty(data)) return false;
        try
        {
            Frame frame = CurrentFrame;
            frame.bserializedVoxels = Convert.FromBase64String(data);
            frame.OnAfterDeserialize();
            Volume volume = modifyTerrain.voxelObject;
            volume.XSize = frame.XSize;
            volume.YSize = frame.YSize;
            volume.ZSize = frame.ZSize;
            frame.UpdateChunks();
        }
        catch (Exception e)
        {
            Debug.LogWarning("Voxel data could not be read: " + e.Message);
            return false;
        }
        modifyTerrain.ClearSelection();
        modifyTerrain.ClearHistory();
        RefreshTextures();
        return true;
    }

    public void ClearAllData()
    {
        modifyTerrain.ClearSelection();
        modifyTerrain.ClearHistory();
        CurrentFrame.GenerateNewFrame(true);
        CurrentFrame.UpdateChunks();
        meshesUsed.Clear();
        RefreshTextures();
    }

    public bool IsDesignEmpty()
    {
        Voxel[] voxels = CurrentFrame.Voxels;
        return voxels == null || !voxels.Any(v => v.Active);
    }

    // The size of the built part, in world units (each voxel VoxelSize).
    public Vector3 SetDimensionsFromData()
    {
        Frame f = CurrentFrame;
        int[] min = { int.MaxValue, int.MaxValue, int.MaxValue }, max = { -1, -1, -1 };
        for (int z = 0; z < f.ZSize; z++)
        {
            for (int y = 0; y < f.YSize; y++)
            {
                for (int x = 0; x < f.XSize; x++)
                {
                    if (!f.Voxels[x + f.XSize * (y + f.YSize * z)].Active) continue;
                    int[] p = { x, y, z };
                    for (int i = 0; i < 3; i++)
                    {
                        min[i] = Mathf.Min(min[i], p[i]);
                        max[i] = Mathf.Max(max[i], p[i]);
                    }
                }
            }
        }
        Vector3 size = max[0] < 0 ? Vector3.zero : new Vector3(max[0] - min[0] + 1, max[1] - min[1] + 1, max[2] - min[2] + 1) * modifyTerrain.voxelObject.VoxelSize;
        if (dimensionsLabel != null) dimensionsLabel.text = Mathf.RoundToInt(size.x / modifyTerrain.voxelObject.VoxelSize) + " x " + Mathf.RoundToInt(size.y / modifyTerrain.voxelObject.VoxelSize) + " x " + Mathf.RoundToInt(size.z / modifyTerrain.voxelObject.VoxelSize);
        return size;
    }

    // A block from the drawer: its voxel data is read into a frame of its own and placed in the world.
    public IEnumerator AddCapture(DataModelMesh mesh)
    {
        if (mesh == null) yield break;
        if (mesh.voxelData == null && !mesh.isBaseDataLoaded) mesh.GetBaseData();
        if (mesh.voxelData == null) yield break;
        GameObject go = new GameObject("Block");
        Frame block = go.AddComponent<Frame>();
        block.bserializedVoxels = mesh.voxelData;
        block.OnAfterDeserialize();
        yield return null;
        modifyTerrain.PlaceBlock(block);
        Destroy(go);
        if (!meshesUsed.Contains(mesh.uniqueID)) meshesUsed.Add(mesh.uniqueID);
    }

    // A picture becomes one layer of voxels on the floor, fitted into the volume (transparent pixels stay empty).
    public void CreateBlockerImage(Texture2D texture)
    {
        Frame f = CurrentFrame;
        float scale = Mathf.Max((float)texture.width / f.XSize, (float)texture.height / f.YSize, 1f);
        int w = Mathf.Min(f.XSize, Mathf.CeilToInt(texture.width / scale)), h = Mathf.Min(f.YSize, Mathf.CeilToInt(texture.height / scale));
        modifyTerrain.ClearSelection();
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Color c = texture.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
                if (c.a > 0.5f) f.SetVoxelAtArrayPosition(new PicaVoxelPoint(x, y, 0), new Voxel { State = VoxelState.Active, Color = c });
            }
        }
        f.UpdateChunks();
        SaveToDesign();
    }

    // One pixel for each colour in use: the colour, and its properties (metallic in red, smoothness in alpha).
    void RefreshTextures()
    {
        Voxel[] voxels = modifyTerrain != null && modifyTerrain.voxelObject != null ? CurrentFrame.Voxels : null;
        List<Color32> colours = voxels == null ? new List<Color32>() : voxels.Where(v => v.Active).Select(v => v.Color).Distinct().ToList();
        if (colours.Count == 0) colours.Add(new Color32(255, 255, 255, 255));
        coloursTexture = new Texture2D(colours.Count, 1);
        propertiesTexture = new Texture2D(colours.Count, 1);
        for (int i = 0; i < colours.Count; i++)
        {
            coloursTexture.SetPixel(i, 0, colours[i]);
            propertiesTexture.SetPixel(i, 0, new Color(0f, 0f, 0f, 0.5f));
        }
        coloursTexture.Apply();
        propertiesTexture.Apply();
    }
}
