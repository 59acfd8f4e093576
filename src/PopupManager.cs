/*
 * Creates popups as children of the popups camera, or of this object when there is none, and
 * decides which Popup is visible. Info and yes/no popups go through Present, which keeps one
 * current popup and a list of hidden waiting ones. PopupClosed, called by each Popup when it
 * answers or is destroyed, presents the next waiting one. Text input, sync-user and image-editor
 * popups bypass that queue. The static helpers build upload progress bars and loading indicators
 * from the prefabs when an instance exists, otherwise from empty objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows info, yes/no and text input popups under the popups camera, and makes progress bars and
/// loading overlays. A popup waits while one of higher priority is showing.
/// </summary>
public class PopupManager : MonoBehaviour
{
    public static PopupManager Instance;

    public GameObject popupPrefab;
    public GameObject textInputPopupPrefab;
    public GameObject imageEditorPrefab;
    public GameObject uploadProgressBarPrefab;
    public GameObject loadingIndicatorPrefab;
    public PopupSyncUser syncUserPopupTemplate;

    [System.NonSerialized] public PopupTextInput currentTextPopup;
    [System.NonSerialized] public PopupSyncUser currentSyncUserPopup;
    [System.NonSerialized] public UserPopup currentUserPopup;
    public string currentPopupData = string.Empty;
    public List<string> loadingHeroesForUserPopup = new List<string>();

    Popup _currentPopup;
    List<Popup> _waiting = new List<Popup>();

    public Popup CurrentPopup
    {
        get { return _currentPopup; }
    }

    void Awake()
    {
        Instance = this;
        if (syncUserPopupTemplate != null) syncUserPopupTemplate.gameObject.SetActive(false);
    }

    GameObject PopupParent()
    {
        return ReferenceManagerSplash.Instance != null && ReferenceManagerSplash.Instance.popupsCamera != null ? ReferenceManagerSplash.Instance.popupsCamera.gameObject : gameObject;
    }

    /// <summary>
    /// Without a prefab an empty object is made and, if there is a parent, placed under it by
    /// setting transform.parent, which keeps its world position.
    /// </summary>
    static GameObject Spawn(GameObject parent, GameObject prefab, string name)
    {
        GameObject go = prefab != null ? NGUITools.AddChild(parent, prefab) : new GameObject(name);
        if (prefab == null && parent != null)
        {
            go.transform.parent = parent.transform;
        }
        return go;
    }

    static T SpawnWith<T>(GameObject parent, GameObject prefab, string name) where T : Component
    {
        GameObject go = Spawn(parent, prefab, name);
        T component = go.GetComponent<T>();
        // A prefab lacking the component gets one added, so the caller always receives a component
        // to set up.
        return component != null ? component : go.AddComponent<T>();
    }

    public void ShowInfoPopup(string title, string content, string buttonText, GameObject target = null, string method = "", PopupType popupType = PopupType.message, string imageName = "", string linkUrl = "")
    {
        Popup popup = SpawnWith<Popup>(PopupParent(), popupPrefab, "InfoPopup");
        popup.Fill(title, content, buttonText, string.Empty, target, method, popupType, 0, false);
        Present(popup);
    }

    public void ShowYesNoPopup(string title, string content, string yesText, string noText, GameObject target, string method, PopupType popupType = PopupType.message, int priority = 0, bool dismissable = true, bool showClose = true)
    {
        Popup popup = SpawnWith<Popup>(PopupParent(), popupPrefab, "YesNoPopup");
        popup.Fill(title, content, yesText, noText, target, method, popupType, priority, true);
        popup.dismissable = dismissable;
        if (popup.closeButton != null) popup.closeButton.SetActive(showClose);
        Present(popup);
    }

    void Present(Popup popup)
    {
        // Only a strictly higher priority holds a new popup back: with the current one at 2, a new
        // one at 1 is hidden and queued at the back, while a new one at 2 or more is shown and the
        // current one is hidden at the front of the queue.
        if (_currentPopup != null && _currentPopup.priority > popup.priority)
        {
            popup.gameObject.SetActive(false);
            _waiting.Add(popup);
            return;
        }
        if (_currentPopup != null)
        {
            _currentPopup.gameObject.SetActive(false);
            _waiting.Insert(0, _currentPopup);
        }
        _currentPopup = popup;
        popup.gameObject.SetActive(true);
    }

    public void PopupClosed(Popup popup)
    {
        // Removed from the waiting list in any case; a popup that was not current changes nothing
        // else.
        _waiting.Remove(popup);
        if (_currentPopup != popup)
        {
            return;
        }
        _currentPopup = null;
        // Destroyed popups compare equal to null through UnityEngine.Object equality, so they are
        // dropped before the next one is picked.
        _waiting.RemoveAll(p => p == null);
        if (_waiting.Count > 0)
        {
            Popup next = _waiting[0];
            _waiting.RemoveAt(0);
            // _currentPopup is null by now, so Present shows this popup at once.
            Present(next);
        }
    }

    public void ShowTextInputPopup(EnuTextInputPopupType inputType, PopupType popupType)
    {
        // Only one text input popup is kept; a new call destroys the old one and replaces it.
        if (currentTextPopup != null)
        {
            Destroy(currentTextPopup.gameObject);
        }
        currentTextPopup = SpawnWith<PopupTextInput>(PopupParent(), textInputPopupPrefab, "TextInputPopup");
        currentTextPopup.Fill(inputType, popupType);
    }

    public void ShowSyncUserPopup()
    {
        // At most one sync-user popup is made; the template was deactivated in Awake, so the copy
        // is activated here.
        if (currentSyncUserPopup == null && syncUserPopupTemplate != null)
        {
            currentSyncUserPopup = Instantiate(syncUserPopupTemplate, PopupParent().transform);
            currentSyncUserPopup.gameObject.SetActive(true);
        }
    }

    public void ShowImageEditor()
    {
        if (imageEditorPrefab != null)
        {
            NGUITools.AddChild(PopupParent(), imageEditorPrefab);
        }
    }

    public static GameObject CreateUploadProgressBar(GameObject parent, string text, Action onCancel = null, string cancelText = null)
    {
        UploadProgressBar bar = SpawnWith<UploadProgressBar>(parent, Instance != null ? Instance.uploadProgressBarPrefab : null, "UploadProgressBar");
        bar.SetUp(text, onCancel, cancelText);
        return bar.gameObject;
    }

    public static GameObject CreateLoadingIndicator(GameObject parent)
    {
        LoadingIndicator indicator = SpawnWith<LoadingIndicator>(parent, Instance != null ? Instance.loadingIndicatorPrefab : null, "LoadingIndicator");
        GameObject go = indicator.gameObject;
        // A prefab without an overlay child or spinner gets an empty overlay object with a
        // UISprite and an empty spinner object, so spinner is not left null.
        if (go.transform.Find("Background (Overlay)") == null)
        {
            Spawn(go, null, "Background (Overlay)").AddComponent<UISprite>();
        }
        if (indicator.spinner == null)
        {
            indicator.spinner = Spawn(go, null, "Sprite(LoadingIndicator)").transform;
        }
        return go;
    }

    public static void SetLayer(GameObject go, int layer)
    {
        NGUITools.SetLayer(go, layer);
    }
}
