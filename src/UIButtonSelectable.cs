using UnityEngine;

/// <summary>
/// A button that stays selected after a click (tabs, tool and mode buttons) and shows it with its
/// colour and an optional selected marker.
/// </summary>
public class UIButtonSelectable : UIButton
{
    public bool isSelected;
    public bool toggle;
    public Color selectedColor = Color.white;
    public Color deselectedColor = new Color(0.7f, 0.7f, 0.7f);
    public GameObject selectedObject;

    public void ChangeSelection(bool selected)
    {
        isSelected = selected;
        if (selectedObject != null) selectedObject.SetActive(selected);
        UpdateColor(selected, true);
    }

    public void UpdateColor(bool selected, bool instant)
    {
        defaultColor = selected ? selectedColor : deselectedColor;
    }

    public new void OnClick()
    {
        if (!isEnabled)
        {
            return;
        }
        ChangeSelection(toggle ? !isSelected : true);
        EventDelegate.Execute(onClick);
    }
}
