/*
 * Tabs get their click behaviour in Start. A tab with no click actions set in the scene is given
 * one that calls OpenScreen, so tabs wired in the scene keep their own actions. OpenScreen sends
 * the gallery and my-designs tabs to DesignManager, the me tab to the profile panel and the
 * challenge tab to the iso world. The design tab only becomes selected. Other classes call OpenTab
 * to act as though the tab had been clicked.
 */
using UnityEngine;

/// <summary>
/// The home screen's tab bar (gallery, my designs, challenges, design, me). Opening a tab selects it
/// and runs its click actions (by default, opening its screen); selecting it silently only changes
/// which tab shows as selected.
/// </summary>
public class HomeMenu : MonoBehaviour
{
    public static HomeMenu Instance;

    public UIButtonSelectable galleryTab;
    public UIButtonSelectable myDesignsTab;
    public UIButtonSelectable challengeTab;
    public UIButtonSelectable designTab;
    public UIButtonSelectable meTab;
    public GameObject newDesignsBadge;
    public GameObject topBar;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        if (newDesignsBadge != null) newDesignsBadge.SetActive(false);
        foreach (UIButtonSelectable tab in Tabs())
        {
            // Each pass of foreach has its own tab variable, so every closure opens the tab it was
            // added to.
            if (tab != null && tab.onClick.Count == 0) tab.onClick.Add(new EventDelegate(() => OpenScreen(tab)));
        }
    }

    UIButtonSelectable[] Tabs()
    {
        // The array is rebuilt on every call in a fixed order, and GetSelectedTab returns the
        // first selected tab in that order.
        return new UIButtonSelectable[] { galleryTab, myDesignsTab, challengeTab, designTab, meTab };
    }

    public UIButtonSelectable GetSelectedTab()
    {
        foreach (UIButtonSelectable tab in Tabs())
        {
            if (tab != null && tab.isSelected)
            {
                return tab;
            }
        }
        return null;
    }

    public void SilentlySelectTab(UIButtonSelectable selected)
    {
        foreach (UIButtonSelectable tab in Tabs())
        {
            if (tab != null)
            {
                // Passing null deselects every tab.
                tab.ChangeSelection(tab == selected);
            }
        }
    }

    public void OpenTab(UIButtonSelectable tab)
    {
        SilentlySelectTab(tab);
        if (tab != null)
        {
            // Runs whatever click actions the tab holds, either scene-wired actions or the
            // OpenScreen delegate added in Start.
            EventDelegate.Execute(tab.onClick);
        }
    }

    void OpenScreen(UIButtonSelectable tab)
    {
        SilentlySelectTab(tab);
        if (tab == galleryTab || tab == myDesignsTab)
        {
            DesignManager.Instance.StartChangeGalleryWhenLoaded(tab == galleryTab ? DesignManager.Instance.buttonGallery : DesignManager.Instance.buttonMyDesigns);
        }
        else if (tab == meTab)
        {
            UserSettings.Instance.OnShowProfileMasterPanelClicked(true);
        }
        else if (tab == challengeTab)
        {
            IsoWorld.Instance.ToggleVisibility(true);
        }
    }

    public void ChallengeTabSelectedAtLocation(ChallengeManager.ChallengeLocation location, bool silently)
    {
        // The location is stored in both cases; only the non-silent path runs the tab's click
        // actions.
        ChallengeManager.Instance.currentLocation = location;
        if (silently)
        {
            SilentlySelectTab(challengeTab);
        }
        else
        {
            OpenTab(challengeTab);
        }
    }
}
