// Stand-in for NGUI's widgets (UIWidget, UILabel, UISprite, UITexture, UIAtlas): state only, nothing is drawn.
using System.Text.RegularExpressions;
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public enum Pivot { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public Pivot pivot = Pivot.Center;
    public bool autoResizeBoxCollider;
    protected Color mColor = Color.white;
    protected int mWidth = 100;
    protected int mHeight = 100;
    protected int mDepth;

    public Color color
    {
        get { return mColor; }
        set { mColor = value; }
    }

    public virtual int width
    {
        get { return mWidth; }
        set { SetDimensions(value, mHeight); }
    }

    public virtual int height
    {
        get { return mHeight; }
        set { SetDimensions(mWidth, value); }
    }

    public int depth
    {
        get { return mDepth; }
        set { mDepth = value; }
    }

    public Vector2 pivotOffset
    {
        get
        {
            int p = (int)pivot;
            return new Vector2((p % 3) * 0.5f, 1f - (p / 3) * 0.5f);
        }
    }

    public void SetDimensions(int w, int h)
    {
        mWidth = Mathf.Max(w, 2);
        mHeight = Mathf.Max(h, 2);
        MarkAsChanged();
    }

    public virtual void MarkAsChanged()
    {
        if (!autoResizeBoxCollider) return;
        BoxCollider box = GetComponent<BoxCollider>();
        if (box == null) return;
        Vector2 po = pivotOffset;
        box.size = new Vector3(width, height, box.size.z);
        box.center = new Vector3((0.5f - po.x) * width, (0.5f - po.y) * height, box.center.z);
    }

    protected virtual void Start()
    {
        MarkAsChanged();
    }
}

public class UILabel : UIWidget
{
    public enum Overflow { ShrinkContent, ClampContent, ResizeFreely, ResizeHeight }

    public int fontSize = 16;
    public bool supportEncoding = true;
    Overflow mOverflow = Overflow.ShrinkContent;
    string mText = "";

    public string text
    {
        get { return mText; }
        set
        {
            mText = value ?? "";
            MarkAsChanged();
        }
    }

    public Overflow overflowMethod
    {
        get { return mOverflow; }
        set
        {
            mOverflow = value;
            MarkAsChanged();
        }
    }

    public string processedText { get { return supportEncoding ? Regex.Replace(mText, @"\[[^\[\]]*\]", "") : mText; } }

    /// <summary>
    /// This is only an estimate in this stub: each character of the longest line counts as half of
    /// fontSize and each line counts as fontSize, so "ab\ncde" at size 16 gives 24 by 32, whereas
    /// NGUI measures the font's glyphs.
    /// </summary>
    public Vector2 printedSize
    {
        get
        {
            string[] lines = processedText.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
        }
    }

    public override void MarkAsChanged()
    {
        if (mOverflow == Overflow.ResizeFreely)
        {
            Vector2 size = printedSize;
            mWidth = Mathf.Max(2, Mathf.CeilToInt(size.x));
            mHeight = Mathf.Max(2, Mathf.CeilToInt(size.y));
        }
        base.MarkAsChanged();
    }
}

public class UIAtlas : MonoBehaviour
{
}

public class UISprite : UIWidget
{
    public UIAtlas atlas;
    public string spriteName;
    public float fillAmount = 1f;
}

public class UITexture : UIWidget
{
    public Texture mainTexture;
    public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
}
