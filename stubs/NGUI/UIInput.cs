// Stand-in for NGUI's UIInput (with this app's onSelect, onDeselect, hasSuggestions, justSuggested): typed text from the engine's Input.
using System.Collections.Generic;
using UnityEngine;

public class UIInput : MonoBehaviour
{
    public static UIInput current;
    public static UIInput selection;

    public UILabel label;
    public string defaultText;
    public int characterLimit;
    public bool selectAllTextOnFocus = true;
    public bool hasSuggestions;
    public bool justSuggested;
    public List<EventDelegate> onSubmit = new List<EventDelegate>();
    public List<EventDelegate> onChange = new List<EventDelegate>();
    public List<EventDelegate> onSelect = new List<EventDelegate>();
    public List<EventDelegate> onDeselect = new List<EventDelegate>();
    string mValue = "";
    int mStart;
    int mEnd;

    public string value
    {
        get { return mValue; }
        set
        {
            value = value ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (mValue == value) return;
            mValue = value;
            mStart = Mathf.Min(mStart, value.Length);
            mEnd = Mathf.Min(mEnd, value.Length);
            UpdateLabel();
            Run(onChange);
        }
    }

    public bool isSelected
    {
        get { return selection == this; }
        set
        {
            if (value) UICamera.selectedObject = gameObject;
            else if (isSelected) UICamera.selectedObject = null;
        }
    }

    public int cursorPosition
    {
        get { return isSelected ? mEnd : mValue.Length; }
        set { mEnd = Mathf.Clamp(value, 0, mValue.Length); }
    }

    public int selectionStart
    {
        get { return isSelected ? mStart : mValue.Length; }
        set { mStart = Mathf.Clamp(value, 0, mValue.Length); }
    }

    public int selectionEnd
    {
        get { return isSelected ? mEnd : mValue.Length; }
        set { mEnd = Mathf.Clamp(value, 0, mValue.Length); }
    }

    void Start()
    {
        if (label == null) label = GetComponentInChildren<UILabel>();
        if (defaultText == null) defaultText = label != null ? label.text : "";
        UpdateLabel();
    }

    void Run(List<EventDelegate> list)
    {
        UIInput before = current;
        current = this;
        EventDelegate.Execute(list);
        current = before;
    }

    void UpdateLabel()
    {
        if (label != null) label.text = mValue.Length == 0 && !isSelected ? defaultText : mValue;
    }

    void OnSelect(bool selected)
    {
        if (selected)
        {
            selection = this;
            mStart = selectAllTextOnFocus ? 0 : mValue.Length;
            mEnd = mValue.Length;
            UpdateLabel();
            Run(onSelect);
        }
        else if (selection == this)
        {
            selection = null;
            UpdateLabel();
            Run(onDeselect);
        }
    }

    void Update()
    {
        if (!isSelected) return;
        if (Input.GetKeyDown(KeyCode.LeftArrow)) mStart = mEnd = Mathf.Max(0, mEnd - 1);
        if (Input.GetKeyDown(KeyCode.RightArrow)) mStart = mEnd = Mathf.Min(mValue.Length, mEnd + 1);
        string typed = Input.inputString;
        if (string.IsNullOrEmpty(typed)) return;
        foreach (char c in typed)
        {
            if (!isSelected) return;
            if (c == '\n' || c == '\r')
            {
                if (justSuggested) justSuggested = false;
                else Submit();
                continue;
            }
            int from = Mathf.Min(mStart, mEnd), to = Mathf.Max(mStart, mEnd);
            if (c == '\b')
            {
                if (from == to && from > 0) from--;
                Insert(from, to, "");
            }
            else if (c >= ' ' && (characterLimit <= 0 || mValue.Length - (to - from) < characterLimit)) Insert(from, to, c.ToString());
        }
    }

    void Insert(int from, int to, string text)
    {
        string v = mValue.Substring(0, from) + text + mValue.Substring(to);
        mStart = mEnd = from + text.Length;
        value = v;
    }

    public void Submit()
    {
        if (current != null) return;
        Run(onSubmit);
    }

    public void RemoveFocus()
    {
        isSelected = false;
    }

    /// <summary>
    /// This is empty in this stub, so no on-screen keyboard is ever closed, whereas NGUI's UIInput
    /// hides the touch-screen keyboard here when one is open.
    /// </summary>
    public void HideTouchScreenKeyboard()
    {
    }
}
