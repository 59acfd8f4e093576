/*
 * Keeps a list of warning texts for each shape object and shows all distinct texts, one per line,
 * in a panel that is visible only while any warning exists. Each add, remove or clear rebuilds the
 * label through Refresh.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Print warnings on shapes that are too small or too thin to print well, listed in a panel.
/// </summary>
public class WarningManager : MonoBehaviour
{
    public static WarningManager Instance;

    public float shapeMinimumSize = 2f;
    public float shapeMinimumHeight = 0.5f;
    public float textSizeYMinimum = 3f;
    public float textCharacterXMinimum = 1.5f;
    public GameObject warningPanel;
    public UILabel warningLabel;
    /// <summary>
    /// Each shape maps to its warnings without duplicates, and a shape whose last warning is
    /// removed is dropped.
    /// </summary>
    public Dictionary<GameObject, List<string>> warnings = new Dictionary<GameObject, List<string>>();

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        if (warningPanel != null) warningPanel.SetActive(false);
    }

    public void AddWarning(string warning, GameObject shape)
    {
        if (!warnings.ContainsKey(shape)) warnings[shape] = new List<string>();
        if (!warnings[shape].Contains(warning)) warnings[shape].Add(warning);
        Refresh();
    }

    public void RemoveWarning(string warning, GameObject shape)
    {
        if (warnings.ContainsKey(shape) && warnings[shape].Remove(warning) && warnings[shape].Count == 0) warnings.Remove(shape);
        Refresh();
    }

    public void CheckObjectForWarnings(GameObject shape, bool removed)
    {
        // Only removal is handled: the shape's warnings go with it. A removed value of false
        // changes nothing.
        if (removed)
        {
            warnings.Remove(shape);
            Refresh();
        }
    }

    public void ClearAllWarnings(bool hidePanel)
    {
        warnings.Clear();
        Refresh();
        if (hidePanel && warningPanel != null) warningPanel.SetActive(false);
    }

    void Refresh()
    {
        List<string> all = new List<string>();
        foreach (List<string> list in warnings.Values)
        {
            foreach (string w in list)
            {
                // The same text coming from several shapes is listed once.
                if (!all.Contains(w)) all.Add(w);
            }
        }
        if (warningLabel != null) warningLabel.text = string.Join("\n", all.ToArray());
        if (warningPanel != null) warningPanel.SetActive(all.Count > 0);
    }
}
