using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using DataModel;
using ArabicSupport;

public class Tag : MonoBehaviour 
{
	[HideInInspector]
	public DataModelTag tagData;
	
	public GameObject tagBackground;
	public Color activeBackgroundColor = Color.black;
	private Color inactiveBackgroundColor;
	
	//What happens to the clicked tag?
	public enum enuClickBehaviour { DisplayMode, EditMode, SelectionMode };
	public enuClickBehaviour clickBehaviour;
	
	//Active tag has grey color and can be added or removed from design data.
	public bool isActive;

	public GameObject deleteCross;
	private float duration = 0.05f;
	
	public UILabel tagLabel;
	public Color activeLabelColor = Color.gray;
	private Color inactiveLabelColor;
	
	//Tag Panel and related
	public TagsFlow container;
	private int padding = 15;
	//use this in header positioning
	[HideInInspector]
	public float width;
	
	/// <summary>
	/// The prefab colours are captured as the inactive colours before any tween runs.
	/// </summary>
	void Start () 
	{
		inactiveBackgroundColor = tagBackground.GetComponent<UIWidget>().color;
		inactiveLabelColor = tagLabel.GetComponent<UIWidget>().color;
	
		if (isActive) {
			SwitchColor();
		}
	}

	private void SwitchColor () 
	{
		TweenColor.Begin(tagBackground, duration, (isActive ? activeBackgroundColor : inactiveBackgroundColor));
		TweenColor.Begin(tagLabel.gameObject, duration, (isActive ? activeLabelColor : inactiveLabelColor));
	}
	
	public void SetActive() 
	{
		isActive = true;
		SwitchColor ();
	}

	public void SetInactive()
	{
		isActive = false;
		SwitchColor ();
	}
	
	public void SetData(DataModelTag tagData, enuClickBehaviour mode, bool bActive, bool deletable) 
	{
		this.tagData = tagData;
		
		tagLabel.text = tagData.text;
        // Persian tags, or any text with Arabic letters, are reshaped for display.
        if (tagData.languageCode == "fa-IR" || SL_NGUIInput.HasArabicCharacters(tagLabel.text)) {
            tagLabel.text = ArabicFixer.Fix(tagLabel.text, false, false);
        }
        clickBehaviour = mode;
		
		if(deletable) {
            // Makes room for the delete cross: label 11 to the left; Resize makes the tag 25 wider.
            tagLabel.transform.localPosition -= new Vector3(11f, 0, 0);
			deleteCross.SetActive(true);
		}
    
		if(mode == enuClickBehaviour.EditMode) {
			// Lets a drag that starts on the tag scroll the list.
			gameObject.AddComponent<UIDragScrollView>();
        }

		if (bActive) {
			SetActive();
		}
		
		Resize();
	}
	
	/// <summary>
	/// Width is the label plus 15 on each side, for example a 100 label gives 130, plus 25 more
	/// while the delete cross is shown. Anything wider
	/// than a row is clamped to rowMaxWidth with the label text cut, and the collider is kept the
	/// same width.
	/// </summary>
	private void Resize() 
	{
		UISprite background = tagBackground.GetComponent<UISprite>();

		float widthBasedOnText =  tagLabel.width;		//UIWidget width might be changing
		int crossWidth = deleteCross.activeSelf ? 25 : 0;
		width = widthBasedOnText + (padding * 2) + crossWidth;
		if ( width > container.rowMaxWidth ) {
			tagLabel.overflowMethod = UILabel.Overflow.ClampContent;
			tagLabel.width = (int)( container.rowMaxWidth ) - ( padding * 2 ) - crossWidth;
			width = container.rowMaxWidth ;
		}
		background.SetDimensions((int)width, background.height);
		BoxCollider collider = (BoxCollider)GetComponent<Collider>();
		collider.size = new Vector3(width, collider.size.y, collider.size.z);
	}

	void OnClick () 
	{
		if (clickBehaviour == enuClickBehaviour.DisplayMode) {
		
		} else if (clickBehaviour == enuClickBehaviour.EditMode) {
			if (container.itemType == EnuItemType.Design) {
				// Deletes only while the cross is shown. For designs it updates the local list and
				// sends the change.
				if(deleteCross.activeInHierarchy) {
					DesignManager.Instance.selectedDesign.tagDatas.Remove(tagData);
					container.RemoveTag(this);
					HandleSocialEvents.Instance.AddOrRemoveTags(false, DesignManager.Instance.selectedDesign, new string[] { tagData.text });
				}
			} else if (container.itemType == EnuItemType.Mesh) {
				DataModelMesh mesh = ShapeExplorer.Instance.GetSelectedShape();
				if(deleteCross.activeInHierarchy) {
					// The mesh leaves the category's id list. When the list empties, the category
					// itself is removed and the panel refreshed. Otherwise, if that category is
					// being shown, the shape leaves the grid.
					if(HandleSocialEvents.Instance.meshInCategoriesIds.ContainsKey(tagData.text)) {
						HandleSocialEvents.Instance.meshInCategoriesIds[tagData.text].Remove(mesh.uniqueID);
						if(HandleSocialEvents.Instance.meshInCategoriesIds[tagData.text].Count == 0) {
							HandleSocialEvents.Instance.meshInCategoriesIds.Remove(tagData.text);
							UserSettings.Instance.userCategories.Remove(tagData.text);
							if(UserSettings.Instance.currentCategory == tagData.text) {
							}
							ShapePanelManager.Instance.RefreshUserCategories();
						} else if(UserSettings.Instance.currentCategory == tagData.text) {
							ShapeExplorer.Instance.RemoveShapeFromGrid(ReferenceManagerStart.Instance.shape3DInShapePanelGrid.GetComponent<UIGrid>(), mesh.uniqueID);
						}
					}
					SocialManager.Instance.AddOrRemoveMeshTags(false, mesh.uniqueID, tagData.text, HandleSocialEvents.Instance.gameObject);
					mesh.tagDatas.Remove(tagData);
					container.RemoveTag(this);
				}
			}
		} else if (clickBehaviour == enuClickBehaviour.SelectionMode) { //Tag Panel; meant to be used with search
			// Toggles the tag in the search input and reruns the last search.
			isActive = !isActive;
			SwitchColor();
			if (isActive) {
				container.AddToInput("" + tagLabel.text);
			} else {
				container.RemoveFromInput("" + tagLabel.text);
			}

			Search.Instance.OnSubmit(Search.Instance.sPreviousInputText);
		}
	}

	public class TagData
	{
		public string text;
		public int user_id;
		public string language_code;
		
		/// <summary>
		/// The language defaults to "en-GB".
		/// </summary>
		public TagData(string text, int user_id, string language_code = "en-GB") 
		{
			this.text = text;
			this.user_id = user_id;
			this.language_code = language_code;
		}
	}
}
