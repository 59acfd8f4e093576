// Stand-in for unity-webview's WebViewObject: keeps the address, margins, visibility and scripts it is given (no page is shown).
using System.Collections.Generic;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
    public string url = string.Empty;
    public bool visibility;
    public int marginLeft, marginTop, marginRight, marginBottom;
    public List<string> evaluatedScripts = new List<string>();

    public void LoadURL(string address)
    {
        url = address;
    }

    public void EvaluateJS(string js)
    {
        evaluatedScripts.Add(js);
    }

    public void SetMargins(int left, int top, int right, int bottom)
    {
        marginLeft = left;
        marginTop = top;
        marginRight = right;
        marginBottom = bottom;
    }

    public void SetVisibility(bool v)
    {
        visibility = v;
    }
}
