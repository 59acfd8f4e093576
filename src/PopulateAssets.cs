/*
 * Fills the shape and voxel drawer grids with copies of shapeTemplate, one per mesh id of the
 * category currently chosen in UserSettings. PopulateShapes waits until MakerAssets has finished
 * loading local meshes, then rebuilds one or both grids depending on the design type. Ids come
 * from the server lists in HandleSocialEvents or, for a category not listed there, from local
 * meshes. AddNewShape puts a new mesh at the front of its category's list and, when that category
 * is shown, at the front of the grid. hasPopulatedDrawers tracks whether the grids have been
 * filled since the last ClearShapes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DataModel;

/// <summary>
/// Fills the editor's drawers: one shape item (OnDragShape) per mesh of the selected shape and
/// block categories, in the order HandleSocialEvents keeps for each category.
/// </summary>
public class PopulateAssets : MonoBehaviour
{
    public static PopulateAssets Instance;

    public OnDragShape shapeTemplate;
    public Texture2D involuteGearIcon;
    public Texture2D customGearIcon;
    public bool hasPopulatedDrawers;
    public string selectedShapeId = string.Empty;

    void Awake()
    {
        Instance = this;
    }

    static UIGrid ShapeGrid
    {
        get { return ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponent<UIGrid>(); }
    }

    static UIGrid VoxelGrid
    {
        get { return ReferenceManagerStart.Instance.shape3DInVoxelGrid.GetComponent<UIGrid>(); }
    }

    void Start()
    {
        if (shapeTemplate != null) shapeTemplate.gameObject.SetActive(false);
    }

    public void PopulateItemsInDrawers()
    {
        StartCoroutine(PopulateShapes(false, EnuDesignType.NoModule, true));
    }

    public IEnumerator PopulateShapes(bool isShapeExplorer, EnuDesignType module, bool refreshScrollbar)
    {
        // Checked once a frame, so the grids are built only after isLoadingLocalMeshes turns
        // false.
        while (MakerAssets.Instance.isLoadingLocalMeshes)
        {
            yield return null;
        }
        // NoModule fills both grids, Voxel only the voxel grid, and any other type only the shape
        // grid.
        if (module != EnuDesignType.Voxel)
        {
            Fill(ShapeGrid, MeshIds(HandleSocialEvents.Instance.meshInCategoriesIds, UserSettings.Instance.currentCategory, false), refreshScrollbar);
            if (ShapePanelManager.Instance != null) ShapePanelManager.Instance.shapesLoadingIndicator.SetActive(false);
        }
        if (module == EnuDesignType.Voxel || module == EnuDesignType.NoModule)
        {
            List<string> ids = MeshIds(HandleSocialEvents.Instance.meshInVoxelCategoriesIds, UserSettings.Instance.currentCategoryVoxel, true);
            Fill(VoxelGrid, ids, refreshScrollbar);
            if (VoxelPanelManager.Instance != null)
            {
                VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(false);
                // The no-results object shows exactly when the voxel category has no ids; ids
                // without mesh data still count here even though AddItem skips them.
                VoxelPanelManager.Instance.noResultsObject.SetActive(ids.Count == 0);
            }
        }
        hasPopulatedDrawers = true;
    }

    // A category not yet sent by the server shows the meshes held locally for it.
    static List<string> MeshIds(Dictionary<string, List<string>> categories, string category, bool voxel)
    {
        // The dictionary's own list is returned, not a copy, so inserts made by AddNewShape appear
        // in it.
        if (categories.ContainsKey(category))
        {
            return categories[category];
        }
        // In this fallback, local meshes match on category and on being voxel or not, so the shape
        // and voxel drawers stay apart; the order comes from GetLocalMeshListForCategory.
        List<DataModelMesh> local = MeshManager.Instance.Meshes.Values.Where(m => m.category == category && (m.meshType == MeshType.Voxel) == voxel).ToList();
        return MakerAssets.Instance.GetLocalMeshListForCategory(local, true);
    }

    void Fill(UIGrid grid, List<string> ids, bool refreshScrollbar)
    {
        // The grid is emptied first; AddItem skips ids with no mesh data, so the grid can end up
        // with fewer items than ids.
        Clear(grid);
        foreach (string id in ids)
        {
            AddItem(grid, id, false);
        }
        grid.Reposition();
        if (refreshScrollbar)
        {
            UIScrollView scrollView = grid.GetComponentInParent<UIScrollView>();
            if (scrollView != null) scrollView.ResetPosition();
        }
    }

    void AddItem(UIGrid grid, string id, bool first)
    {
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(id);
        if (mesh == null || shapeTemplate == null)
        {
            return;
        }
        GameObject item = NGUITools.AddChild(grid.gameObject, shapeTemplate.gameObject);
        item.SetActive(true);
        // first places the item before the existing ones, matching the insert at index 0 in the
        // category list.
        if (first) item.transform.SetAsFirstSibling();
        OnDragShape shape = item.GetComponent<OnDragShape>();
        shape.SetMeshInfo(mesh);
        if (mesh.meshType == MeshType.Gear && shape.iconTexture != null)
        {
            // A gear whose mesh name contains the lowercase "involute" gets the involute icon, and
            // any other gear gets the custom one.
            shape.iconTexture.mainTexture = mesh.meshName.Contains("involute") ? involuteGearIcon : customGearIcon;
        }
    }

    static void Clear(UIGrid grid)
    {
        foreach (Transform child in grid.GetChildList())
        {
            Destroy(child.gameObject);
        }
    }

    public void ClearShapes(bool shapes = true, bool voxels = true)
    {
        if (shapes) Clear(ShapeGrid);
        if (voxels) Clear(VoxelGrid);
        // Reset even when only one of the grids was cleared.
        hasPopulatedDrawers = false;
    }

    // A new mesh goes first in its category, and into the drawer if that category is shown.
    public void AddNewShape(string meshId, string category = null)
    {
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshId);
        // A mesh id with no data is treated as a non-voxel shape.
        bool voxel = mesh != null && mesh.meshType == MeshType.Voxel;
        Dictionary<string, List<string>> categories = voxel ? HandleSocialEvents.Instance.meshInVoxelCategoriesIds : HandleSocialEvents.Instance.meshInCategoriesIds;
        string shown = voxel ? UserSettings.Instance.currentCategoryVoxel : UserSettings.Instance.currentCategory;
        // Without a category, the new mesh joins the one currently shown and so appears in the
        // grid.
        category = category ?? shown;
        if (!categories.ContainsKey(category))
        {
            categories.Add(category, new List<string>());
        }
        // An id already in the list keeps its position instead of moving to the front.
        if (!categories[category].Contains(meshId))
        {
            categories[category].Insert(0, meshId);
        }
        selectedShapeId = meshId;
        // A mesh added to another category only goes into that category's list and appears when
        // that category is next populated.
        if (category == shown)
        {
            UIGrid grid = voxel ? VoxelGrid : ShapeGrid;
            AddItem(grid, meshId, true);
            grid.Reposition();
        }
    }

    public void UpdateGridShapes(EnuDesignType designType)
    {
        StartCoroutine(PopulateShapes(false, designType, true));
    }
}
