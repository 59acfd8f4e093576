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
    bool _enabled = true;

    public new bool isEnabled
    {
        get { return _enabled; }
        set
        {
            _enabled = value;
            Collider c = GetComponent<Collider>();
            if (c != null) c.enabled = value;
        }
    }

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
        if (!_enabled)
        {
            return;
        }
        ChangeSelection(toggle ? !isSelected : true);
        EventDelegate.Execute(onClick);
    }
}
