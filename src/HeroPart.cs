/*
 * A hero part keeps its colour list, its colour presets and a replacement table that maps each
 * source colour to a target colour. UpdateTexture rebuilds the table with every colour mapped to
 * itself. Skin or hair colouring, or choosing a preset, then rewrites the targets. UpdateColours
 * puts the first target on the first renderer found in the part's children. GetColorReplacements
 * returns the table as Color32 pairs.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VacuumShaders.TextureAdjustments;

public class HeroPart : MonoBehaviour
{
    public class ColourReplacement
    {
        public Color colorToReplace;
        public Color targetColor;
    }

    public string meshUid = string.Empty;
    public List<Color> colours = new List<Color>();
    public List<ColorPreset> presets = new List<ColorPreset>();
    public List<string> excludesUIDs = new List<string>();
    public ColourReplacement[] crep = new ColourReplacement[0];
    public Adjust_HueSaturateLightness[] hue = new Adjust_HueSaturateLightness[0];

    public void UpdateTexture(List<Color> colourList, List<ColorPreset> presetList, string slotKey, bool isEditable)
    {
        colours = colourList;
        presets = presetList;
        // The table starts as an identity mapping, so the part shows its own colours until a
        // preset or a colour is applied.
        crep = colourList.Select(c => new ColourReplacement { colorToReplace = c, targetColor = c }).ToArray();
        UpdateColours(isEditable);
    }

    public List<KeyValuePair<Color32, Color32>> GetColorReplacements()
    {
        return crep.Select(r => new KeyValuePair<Color32, Color32>(r.colorToReplace, r.targetColor)).ToList();
    }

    public void SetColourSkinHair(Color colour, bool isSkin)
    {
        // Every source colour goes to the one colour given.
        foreach (ColourReplacement replacement in crep) replacement.targetColor = colour;
        UpdateColours(false);
    }

    public void SetColourPreset(int presetIdx, int colourCode = -1)
    {
        if (presetIdx < 0 || presetIdx >= presets.Count) return;
        ColorPreset preset = presets[presetIdx];
        // A colour code first sets the preset's primary, secondary and first replacement to that
        // colour, and the targets are then copied from the preset.
        if (colourCode != -1)
        {
            Color colour = ColorPicker.IntToColor(colourCode);
            preset.primary = colour;
            preset.secondary = colour;
            if (preset.replacements.Length > 0) preset.replacements[0] = colour;
        }
        // Only the overlapping count is copied: with 3 table entries and 5 preset replacements, 3
        // targets are set and the rest are ignored.
        for (int i = 0; i < crep.Length && i < preset.replacements.Length; i++) crep[i].targetColor = preset.replacements[i];
        UpdateColours(true);
    }

    public void ShowPartPresetButtons()
    {
        ColourPreset[] buttons = HeroEditor.Instance.presetColourButtons;
        for (int i = 0; i < buttons.Length; i++)
        {
            // Buttons past the preset count are disabled, so 2 presets and 4 buttons leave the
            // last two off.
            bool hasPreset = i < presets.Count;
            if (hasPreset) buttons[i].SetColours(presets[i].primary, presets[i].secondary);
            buttons[i].SetEnabled(hasPreset);
        }
    }

    public void UpdateColours(bool keepHue)
    {
        Renderer partRenderer = GetComponentInChildren<Renderer>();
        // An empty table or a part with no renderer leaves the material unchanged.
        if (partRenderer != null && crep.Length > 0) partRenderer.material.color = crep[0].targetColor;
    }
}
