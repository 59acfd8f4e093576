/*
 * Switches the voxel blocks panel to a category. The key is stored in
 * UserSettings.currentCategoryVoxel and the shown shapes are cleared. Blocks are then requested
 * from the server when online, or repopulated through PopulateAssets otherwise.
 * RefreshUserCategories falls back to "_23" when the current user category is no longer listed.
 */
using UnityEngine;

/// <summary>
/// The blocks panel of the voxel editor: its category of voxel meshes (asked from the server
/// when online) and its badges and indicators.
/// </summary>
public class VoxelPanelManager : MonoBehaviour
{
    public static VoxelPanelManager Instance;

    public GameObject categoryRootPanel;
    public GameObject shapesLoadingIndicator;
    public GameObject noResultsObject;
    public GameObject newShapesBadge;

    void Awake()
    {
        Instance = this;
    }

    public void UserCategoryChanged(string category, bool forceRefresh = false)
    {
        bool same = UserSettings.Instance.currentCategoryVoxel == category;
        UserSettings.Instance.currentCategoryVoxel = category;
        newShapesBadge.SetActive(false);
        noResultsObject.SetActive(false);
        // The badge and the no-results object are reset even when the category is unchanged.
        // Reloading the same category needs forceRefresh.
        if (same && !forceRefresh) return;
        PopulateAssets.Instance.ClearShapes(false, true);
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            shapesLoadingIndicator.SetActive(true);
            SocialManager.Instance.GetMeshInfoForVoxelCategory(category, false, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            shapesLoadingIndicator.SetActive(false);
            StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.NoModule, refreshScrollbar: true));
        }
    }

    public void RefreshUserCategories()
    {
        string current = UserSettings.Instance.currentCategoryVoxel;
        // Keys starting with "_" are kept without checking the user list.
        if (!current.StartsWith("_") && !UserSettings.Instance.userCategoriesVoxel.Contains(current)) UserCategoryChanged("_23");
    }

    public void CloseCategoryPanel()
    {
        categoryRootPanel.SetActive(false);
    }
}
