/*
 * A preset button with a primary and a secondary colour, which its first two sprites show; turning
 * it off also turns off its collider. ColorPreset is a global alias for the same type.
 */
global using ColorPreset = ColourPreset;
using UnityEngine;

public class ColourPreset : MonoBehaviour
{
    public UISprite[] sprites = new UISprite[0];
    public GameObject selected;
    public Color primary;
    public Color secondary;
    public Color[] replacements = new Color[0];
    bool isEnabled = true;

    public bool IsEnabled
    {
        get { return isEnabled; }
    }

    public void SetColours(Color primaryColour, Color secondaryColour)
    {
        primary = primaryColour;
        secondary = secondaryColour;
        // Missing sprites are skipped, so a preset with one sprite shows only the primary colour.
        if (sprites.Length > 0) sprites[0].color = primaryColour;
        if (sprites.Length > 1) sprites[1].color = secondaryColour;
    }

    public void SetEnabled(bool enable)
    {
        isEnabled = enable;
        Collider buttonCollider = GetComponent<Collider>();
        if (buttonCollider != null) buttonCollider.enabled = enable;
    }
}
