using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DataModel;

/// <summary>
/// A panel of tags laid out in rows, wrapping at rowMaxWidth: a design's or a mesh's tags, or the
/// search tags whose words a click adds to or removes from the search input.
/// </summary>
public class TagsFlow : MonoBehaviour
{
    public EnuItemType itemType = EnuItemType.Design;
    public float rowMaxWidth = 400f;
    public float rowHeight = 40f;
    public float spacing = 8f;
    public UIInput input;
    public Tag tagPrefab;
    public List<Tag> tags = new List<Tag>();

    // Shows the tags as Tag widgets, each named by its text, in place of those shown before.
    public void ShowTags(List<DataModelTag> tagDatas, Tag.enuClickBehaviour mode, bool deletable)
    {
        foreach (Tag tag in tags)
        {
            Destroy(tag.gameObject);
        }
        tags.Clear();
        foreach (DataModelTag tagData in tagDatas)
        {
            GameObject go = NGUITools.AddChild(gameObject, tagPrefab.gameObject);
            go.name = tagData.text;
            Tag tag = go.GetComponent<Tag>();
            tag.container = this;
            tag.SetData(tagData, mode, false, deletable);
            tags.Add(tag);
        }
        Reposition();
    }

    public void RemoveTag(Tag tag)
    {
        tags.Remove(tag);
        Destroy(tag.gameObject);
        Reposition();
    }

    public void Reposition()
    {
        float x = 0f, y = 0f;
        foreach (Tag tag in tags)
        {
            if (x > 0f && x + tag.width > rowMaxWidth)
            {
                x = 0f;
                y -= rowHeight;
            }
            tag.transform.localPosition = new Vector3(x + tag.width / 2f, y, 0f);
            x += tag.width + spacing;
        }
    }

    List<string> Words()
    {
        return input.value.Split(' ').Where(w => w != string.Empty).ToList();
    }

    public void AddToInput(string word)
    {
        List<string> words = Words();
        if (!words.Contains(word))
        {
            words.Add(word);
            input.value = string.Join(" ", words.ToArray());
        }
    }

    public void RemoveFromInput(string word)
    {
        List<string> words = Words();
        words.Remove(word);
        input.value = string.Join(" ", words.ToArray());
    }
}
