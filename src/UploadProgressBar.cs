/*
 * A popup with a message, a progress slider and a cancel button that shows only when a callback is
 * supplied. Cancelling runs the callback and then destroys the popup.
 */
using System;
using UnityEngine;

/// <summary>
/// A progress bar popup with a text and an optional cancel button that calls back.
/// </summary>
public class UploadProgressBar : MonoBehaviour
{
    public UILabel label;
    public UISlider slider;
    public GameObject cancelButton;
    public UILabel cancelLabel;
    Action _onCancel;
    float _value;

    public float sliderValue
    {
        // Backed by its own field, so reading the value works even with no slider assigned.
        get { return _value; }
        set
        {
            _value = value;
            if (slider != null) slider.value = _value;
        }
    }

    public void SetUp(string text, Action onCancel, string cancelText)
    {
        _onCancel = onCancel;
        if (label != null) label.text = text;
        // A null onCancel hides the cancel button.
        if (cancelButton != null) cancelButton.SetActive(onCancel != null);
        // A null cancelText leaves the label's current text.
        if (cancelLabel != null && cancelText != null) cancelLabel.text = cancelText;
    }

    public void OnCancelClicked()
    {
        if (_onCancel != null)
        {
            _onCancel();
        }
        DeleteMe();
    }

    public void DeleteMe()
    {
        Destroy(gameObject);
    }
}
