using UnityEngine;
using ArabicSupport;

/// <summary>
/// Keeps an NGUI input's label readable for right-to-left text: Arabic and Persian letters are
/// reshaped for display while the input keeps the typed text.
/// </summary>
public class SL_NGUIInput : MonoBehaviour
{
    UIInput _input;

    void Awake()
    {
        _input = GetComponent<UIInput>();
    }

    public static bool HasArabicCharacters(string text)
    {
        if (text == null) return false;
        foreach (char c in text)
        {
            if ((c >= '\u0600' && c <= '\u06FF') || (c >= '\u0750' && c <= '\u077F') || (c >= '\uFB50' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF'))
            {
                return true;
            }
        }
        return false;
    }

    public void OnTextChanged()
    {
        if (_input != null && _input.label != null && HasArabicCharacters(_input.value))
        {
            _input.label.text = ArabicFixer.Fix(_input.value, false, false);
        }
    }
}
