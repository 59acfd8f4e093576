using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A drop-down of option buttons (named by their titles) under a header button that shows the
/// selected option. Choosing an option selects it, closes the list and runs onChange.
/// </summary>
public class ButtonPopup : MonoBehaviour
{
    public UILabel selectedLabel;
    public GameObject listRoot;
    public List<UIButtonSelectable> options = new List<UIButtonSelectable>();
    public List<EventDelegate> onChange = new List<EventDelegate>();

    UIButtonSelectable Find(string title)
    {
        return options.Find(o => o != null && o.name == title);
    }

    public void SetActiveState(string title, bool active)
    {
        UIButtonSelectable option = Find(title);
        if (option != null) option.gameObject.SetActive(active);
    }

    public void SetSelectedByTitle(string title)
    {
        foreach (UIButtonSelectable option in options)
        {
            if (option != null) option.ChangeSelection(option.name == title);
        }
        UIButtonSelectable selected = Find(title);
        if (selectedLabel != null && selected != null)
        {
            UILabel label = selected.GetComponentInChildren<UILabel>();
            selectedLabel.text = label != null ? label.text : title;
        }
    }

    public void OnOptionClicked(UIButtonSelectable option)
    {
        SetSelectedByTitle(option.name);
        Close();
        EventDelegate.Execute(onChange);
    }

    public void Toggle()
    {
        if (listRoot != null) listRoot.SetActive(!listRoot.activeSelf);
    }

    public void Close()
    {
        if (listRoot != null) listRoot.SetActive(false);
    }
}
