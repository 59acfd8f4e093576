/*
 * Keeps the editor's shapes panel in step with the chosen category and the draw mode.
 * UserCategoryChanged stores the category in UserSettings and, when it changes or a refresh is
 * forced, clears the shapes and either asks the server or repopulates from what is held locally.
 * OnDrawButtonClicked switches the draw panel and ShapeEditor's static and instance draw flags
 * together.
 */
using UnityEngine;

/// <summary>
/// The shapes panel of the editor: its category of meshes (asked from the server when online),
/// the draw button and the shields over the undo, redo, clear and finish buttons.
/// </summary>
public class ShapePanelManager : MonoBehaviour
{
    public static ShapePanelManager Instance;

    public UIButtonSelectable drawButton;
    public GameObject drawPanel;
    public GameObject categoryRootPanel;
    public GameObject shapesLoadingIndicator;
    public GameObject newShapesBadge;
    public GameObject undoButtonShield;
    public GameObject redoButtonShield;
    public GameObject clearButtonShield;
    public GameObject finishButtonShield;
    public UIToggle advancedControlToggle;
    public GameObject[] shaperExclusiveButtons;

    void Awake()
    {
        Instance = this;
    }

    public void UserCategoryChanged(string category, bool forceRefresh = false)
    {
        bool same = UserSettings.Instance.currentCategory == category;
        UserSettings.Instance.currentCategory = category;
        // The badge is hidden even when the category is unchanged; with no change and no force,
        // nothing is reloaded.
        newShapesBadge.SetActive(false);
        if (same && !forceRefresh) return;
        PopulateAssets.Instance.ClearShapes();
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            // Online, the indicator is shown and the reply is sent to HandleSocialEvents' object
            // rather than to this one.
            shapesLoadingIndicator.SetActive(true);
            SocialManager.Instance.GetMeshInfoForCategory(category, false, HandleSocialEvents.Instance.gameObject);
        }
        else
        {
            shapesLoadingIndicator.SetActive(false);
            StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.NoModule, refreshScrollbar: true));
        }
    }

    // A user category that no longer exists falls back to the first built-in one.
    public void RefreshUserCategories()
    {
        string current = UserSettings.Instance.currentCategory;
        // Names starting with "_" are built in and never fall back; a user category that is no
        // longer listed switches to "_15".
        if (!current.StartsWith("_") && !UserSettings.Instance.userCategories.Contains(current)) UserCategoryChanged("_15");
    }

    public void ShapeAddedToCategory()
    {
        // The badge shows for every category except "_drawn".
        newShapesBadge.SetActive(UserSettings.Instance.currentCategory != "_drawn");
    }

    public void CloseCategoryPanel()
    {
        categoryRootPanel.SetActive(false);
    }

    public void OnDrawButtonClicked(bool selected)
    {
        drawPanel.SetActive(selected);
        ShapeEditor.IsShapeEditorEnabled = selected;
        // The static flag is set even when no ShapeEditor exists yet.
        if (ShapeEditor.Instance != null) ShapeEditor.Instance.drawShape = selected;
    }

    public void EnableDisableShaperExclusiveButtons(bool enable)
    {
        foreach (GameObject button in shaperExclusiveButtons)
        {
            if (button != null) button.SetActive(enable);
        }
    }
}
