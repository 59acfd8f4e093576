using UnityEngine;

// The app's own member of Gear Factory's gear: the shape it belongs to.
public partial class GFGear
{
    public ViewShape view
    {
        get { return GetComponent<ViewShape>(); }
    }
}
