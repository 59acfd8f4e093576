/*
 * Drives the shape explorer from two pack sources: server packs kept in UserSettings for each
 * design type, and internal packs built from HandleSocialEvents' category mesh lists.
 * GenerateShapePacks lays out the non-empty internal packs first, then the server packs sorted by
 * newest id or by title. Selecting a pack or running a search fills the card grid through
 * ShowCards, which skips ids that MeshManager does not hold. Opening one shape fills the display
 * card and, when online, asks the server for its top designs and related shapes. currentType, set
 * by Open, picks the pack lists, mesh kind and unlock flag that every later call uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DataModel;
using static ReplyData;

/// <summary>
/// The shape explorer: the shape packs (from the server, and the app's own packs of a drawer
/// category such as the user's drawn shapes), the cards of a pack's shapes, one shape's card
/// with its top designs and related shapes, mesh search, and the lucky dip that unlocks a shape.
/// </summary>
public class ShapeExplorer : MonoBehaviour
{
    /// <summary>
    /// One pack as the grid shows it; internal packs keep id -1 and are found by packCategory
    /// instead, and the order of meshIdsInPack is the order of the cards.
    /// </summary>
    [Serializable]
    public class ShapePackData
    {
        public int id = -1;
        public string title = string.Empty;
        public string packCategory = string.Empty;
        public string imageUrl = string.Empty;
        public Texture2D image;
        public MeshType meshType = MeshType.User;
        public List<string> meshIdsInPack = new List<string>();
    }

    /// <summary>
    /// Widgets of the single detail card; OpenOnCard checks each of them for null, so any can be
    /// left unassigned.
    /// </summary>
    [Serializable]
    public class ShapeCard
    {
        public GameObject root;
        public UILabel titleLabel;
        public UILabel descriptionLabel;
        public UILabel costLabel;
        public UITexture picture;
        public GameObject lockedObject;
        public DataModelMesh dataModelMesh;
    }

    public static ShapeExplorer Instance;

    public GameObject rootObject;
    public GameObject cardsPanel;
    public GameObject luckyDipPanel;
    public GameObject outOfOrderSign;
    public UIGrid packsGrid;
    public ShapePackObject packTemplate;
    public UIGrid cardsGrid;
    public OnDragShape cardTemplate;
    public UIDraggableCamera featuredDraggableCamera;
    public UIButtonSelectable featuredUiButton;
    /// <summary>
    /// The last sort choice: a button named "new" sorts server packs by descending id, and any
    /// other button, or none, sorts them by title.
    /// </summary>
    public UIButtonSelectable _selectedSortButton;
    public ShapeCard displayCard = new ShapeCard();
    public TagsFlow tagsFlow;
    public OnDragShape[] onDragShapeRelatedMeshes = new OnDragShape[0];
    public BrowserItemClick[] shapeInfoTopDesigns = new BrowserItemClick[0];
    public List<ShapePackData> shaperInternalPackDatas = new List<ShapePackData>();
    public List<ShapePackData> blockerInternalPackDatas = new List<ShapePackData>();
    public EnuDesignType currentType = EnuDesignType.Shaper;
    /// <summary>
    /// Empty while no card is open; Close clears it, and OpenOnCard sets it only for a mesh that
    /// MeshManager holds.
    /// </summary>
    public string SelectedMeshId = string.Empty;
    public int SelectedPackId = -1;
    public string SelectedPackCategory = string.Empty;
    /// <summary>
    /// Holds "pack", "card" or "luckyDip", set by the method that showed that panel, or is empty
    /// after Close.
    /// </summary>
    public string VisibleRightPanel = string.Empty;
    /// <summary>
    /// Holds the trimmed terms between Search and SearchResultsReceived.
    /// </summary>
    public string awaitingSearch = string.Empty;
    /// <summary>
    /// Open sends no further pack request while this is true.
    /// </summary>
    public bool packsLoading;
    /// <summary>
    /// NoUnlocksLeft uses currentType to choose which of these three flags applies.
    /// </summary>
    public bool userHasNoShaperUnlocksLeft;
    public bool userHasNoBlockerUnlocksLeft;
    public bool userHasNoHeroUnlocksLeft;

    void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        // Templates stay inactive, so each clone made from them has to be activated after
        // NGUITools.AddChild creates it.
        foreach (GameObject panel in new[] { packTemplate != null ? packTemplate.gameObject : null, cardTemplate != null ? cardTemplate.gameObject : null, rootObject, cardsPanel, luckyDipPanel, outOfOrderSign })
        {
            if (panel != null) panel.SetActive(false);
        }
    }

    List<ShapePackData> ServerPacks(EnuDesignType type)
    {
        // Voxel maps to the block packs, Hero to the hero packs, and every other type to the shape
        // packs.
        return type == EnuDesignType.Voxel ? UserSettings.Instance.blockPackDatas : type == EnuDesignType.Hero ? UserSettings.Instance.heroPackDatas : UserSettings.Instance.shapePackDatas;
    }

    List<ShapePackData> InternalPacks(EnuDesignType type)
    {
        // Only Voxel has its own internal list; Hero and every other type share the shaper list.
        return type == EnuDesignType.Voxel ? blockerInternalPackDatas : shaperInternalPackDatas;
    }

    /// <summary>
    /// Builds the grid at once from the packs already held; then, if online and no request is
    /// pending, asks the server and passes this object as the reply target.
    /// </summary>
    public void Open(EnuDesignType type)
    {
        currentType = type;
        rootObject.SetActive(true);
        cardsPanel.SetActive(false);
        GenerateShapePacks(_selectedSortButton);
        if (SocialManager.Instance.m_bIsConnectedToInternet && !packsLoading)
        {
            packsLoading = true;
            SocialManager.Instance.GetShapePacks(type, gameObject);
        }
    }

    /// <summary>
    /// Forgets the open mesh, the visible panel and the pending search but keeps the selected pack,
    /// which only Reset also clears.
    /// </summary>
    public void Close()
    {
        rootObject.SetActive(false);
        cardsPanel.SetActive(false);
        luckyDipPanel.SetActive(false);
        if (displayCard.root != null) displayCard.root.SetActive(false);
        SelectedMeshId = string.Empty;
        VisibleRightPanel = string.Empty;
        awaitingSearch = string.Empty;
    }

    public void Reset()
    {
        Close();
        SelectedPackId = -1;
        SelectedPackCategory = string.Empty;
    }

    public void ResetInternalPacks()
    {
        // Keeps the pack objects but empties their id lists, so GenerateShapePacks hides them
        // until FillPackMeshes fills them again.
        foreach (ShapePackData pack in shaperInternalPackDatas.Concat(blockerInternalPackDatas))
        {
            pack.meshIdsInPack.Clear();
        }
    }

    // The packs arrive here first, then go on to HandleSocialEvents for their meshes, which
    // ends in GenerateShapePacks.
    void HandleReplies(Dictionary<string, object> aData)
    {
        // Only a GetShapePacks reply with a non-zero result rebuilds the list; every reply, failed
        // ones and other request types included, is still forwarded below.
        if ((string)aData["request_type"] == "GetShapePacks" && (int)aData["result"] != 0)
        {
            List<ShapePackData> packs = ServerPacks(currentType);
            // The list is cleared in place, so the list objects held by UserSettings stay the
            // same, and the reply is filed under whatever currentType is when it arrives.
            packs.Clear();
            foreach (Dictionary<string, object> pack in (Dictionary<string, object>[])aData["shapePacks"])
            {
                ShapePackData data = new ShapePackData { title = Text(pack, "title"), imageUrl = Text(pack, "picture_url"), meshType = currentType == EnuDesignType.Voxel ? MeshType.Voxel : MeshType.User };
                // A missing or non-numeric id leaves data.id at 0, because TryParse writes 0 when
                // it fails.
                int.TryParse(Text(pack, "id"), out data.id);
                // Each pack's mesh ids are nested: pack["meshes"] is a dictionary whose own
                // "meshes" entry holds the array.
                foreach (Dictionary<string, object> mesh in (Dictionary<string, object>[])((Dictionary<string, object>)pack["meshes"])["meshes"])
                {
                    data.meshIdsInPack.Add(Text(mesh, "MeshUID"));
                }
                packs.Add(data);
            }
        }
        HandleSocialEvents.Instance.SendMessage("HandleReplies", aData);
    }

    /// <summary>
    /// The sort button is stored even when the grid can't be built, so a later Open reuses it.
    /// </summary>
    public void GenerateShapePacks(UIButtonSelectable sortButton)
    {
        _selectedSortButton = sortButton;
        if (packsGrid == null || packTemplate == null)
        {
            return;
        }
        foreach (Transform child in packsGrid.GetChildList())
        {
            Destroy(child.gameObject);
        }
        IEnumerable<ShapePackData> packs = ServerPacks(currentType);
        // For example, packs with ids 3, 7 and 5 come out as 7, 5, 3 under "new"; otherwise they
        // are ordered alphabetically by title.
        packs = sortButton != null && sortButton.name == "new" ? packs.OrderByDescending(p => p.id) : packs.OrderBy(p => p.title);
        // Internal packs with no meshes are left out; the rest come first, unsorted, in the order
        // they were added.
        foreach (ShapePackData pack in InternalPacks(currentType).Where(p => p.meshIdsInPack.Count > 0).Concat(packs))
        {
            GameObject packObject = NGUITools.AddChild(packsGrid.gameObject, packTemplate.gameObject);
            packObject.SetActive(true);
            packObject.GetComponent<ShapePackObject>().SetData(pack);
            // Only an image already downloaded by the coroutine below replaces the clone's front
            // texture.
            if (pack.image != null) packObject.GetComponent<ShapePackObject>().frontTexture.mainTexture = pack.image;
        }
        packsGrid.Reposition();
    }

    public void GetSmallShapePackImages()
    {
        // Starting the coroutine by name means StopCoroutine with the same string can stop it.
        StartCoroutine("GetSmallShapePackImagesCoroutine");
    }

    IEnumerator GetSmallShapePackImagesCoroutine()
    {
        // Loops over a snapshot of all three server lists, so HandleReplies clearing one of them
        // during a download does not break the loop; packs that already have an image or have no
        // URL are skipped.
        foreach (ShapePackData pack in UserSettings.Instance.shapePackDatas.Concat(UserSettings.Instance.blockPackDatas).Concat(UserSettings.Instance.heroPackDatas).ToList())
        {
            if (pack.image != null || pack.imageUrl == string.Empty)
            {
                continue;
            }
            // Waits for each download in turn; if the texture isn't then in SocialManager's cache,
            // the pack stays without an image and is tried again on the next call.
            yield return SocialManager.Instance.LoadTexturePerformQuery(pack.imageUrl, string.Empty, 2, false, string.Empty);
            if (SocialManager.Instance.m_dRequestedTextures.ContainsKey(pack.imageUrl))
            {
                pack.image = SocialManager.Instance.m_dRequestedTextures[pack.imageUrl];
                // Taking the texture out of the cache leaves the pack as its only holder here.
                SocialManager.Instance.m_dRequestedTextures.Remove(pack.imageUrl);
            }
        }
    }

    // A drawer category's meshes become the app's own pack of that category.
    public void FillPackMeshes(EnuDesignType type, string category)
    {
        // Chooses the category-to-ids map for the type: voxel, hero, or the shape map for any
        // other type.
        Dictionary<string, List<string>> ids = type == EnuDesignType.Voxel ? HandleSocialEvents.Instance.meshInVoxelCategoriesIds : type == EnuDesignType.Hero ? HandleSocialEvents.Instance.meshInHeroCategoriesIds : HandleSocialEvents.Instance.meshInCategoriesIds;
        List<ShapePackData> packs = InternalPacks(type);
        // Internal packs are matched by category, so each category gets its pack once, titled with
        // the category name.
        ShapePackData pack = packs.Find(p => p.packCategory == category);
        if (pack == null)
        {
            pack = new ShapePackData { packCategory = category, title = category, meshType = type == EnuDesignType.Voxel ? MeshType.Voxel : MeshType.User };
            packs.Add(pack);
        }
        // The ids are copied, so later inserts into the pack leave HandleSocialEvents' map
        // untouched; a category absent from the map gives an empty pack, which GenerateShapePacks
        // hides.
        pack.meshIdsInPack = ids.ContainsKey(category) ? new List<string>(ids[category]) : new List<string>();
        // The cards are rebuilt only when this pack is the selected one and its cards panel is
        // showing.
        if (SelectedPackCategory == category && cardsPanel.activeInHierarchy)
        {
            ShowCards(pack.meshIdsInPack);
        }
    }

    public void AddShapeToInternalPack(EnuDesignType type, string category, string meshId)
    {
        // Puts the mesh first in each matching internal pack that doesn't have it yet; a duplicate
        // id or an unknown category changes nothing, and no pack is created here.
        foreach (ShapePackData pack in InternalPacks(type).Where(p => p.packCategory == category && !p.meshIdsInPack.Contains(meshId)))
        {
            pack.meshIdsInPack.Insert(0, meshId);
        }
    }

    public void RemoveShapeFromGrid(UIGrid grid, string meshId)
    {
        // Every child whose OnDragShape has the id is destroyed, not only the first.
        foreach (Transform child in grid.GetChildList())
        {
            OnDragShape shape = child.GetComponent<OnDragShape>();
            if (shape != null && shape.uniqueID == meshId)
            {
                Destroy(child.gameObject);
            }
        }
        grid.Reposition();
    }

    /// <summary>
    /// Shows the pack's cards from its local id list at once and, if online, asks for top designs
    /// and related shapes by pack id and category with an empty mesh id.
    /// </summary>
    public void SelectPack(GameObject packObject)
    {
        ShapePackData pack = packObject.GetComponent<ShapePackObject>().packData;
        SelectedPackId = pack.id;
        SelectedPackCategory = pack.packCategory;
        VisibleRightPanel = "pack";
        ShowCards(pack.meshIdsInPack);
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.GetMeshTopDesignsAndRelated(string.Empty, pack.id, pack.packCategory, HandleSocialEvents.Instance.gameObject);
        }
    }

    void ShowCards(List<string> meshIds)
    {
        cardsPanel.SetActive(true);
        foreach (Transform child in cardsGrid.GetChildList())
        {
            Destroy(child.gameObject);
        }
        foreach (string meshId in meshIds)
        {
            DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshId);
            // Ids MeshManager doesn't hold are skipped, so the grid can show fewer cards than
            // there are ids.
            if (mesh == null)
            {
                continue;
            }
            GameObject card = NGUITools.AddChild(cardsGrid.gameObject, cardTemplate.gameObject);
            card.SetActive(true);
            OnDragShape shape = card.GetComponent<OnDragShape>();
            shape.inShapeExplorer = true;
            shape.SetMeshInfo(mesh);
        }
        cardsGrid.Reposition();
    }

    public void SelectShape(OnDragShape shape)
    {
        OpenOnCard(shape.uniqueID);
    }

    public DataModelMesh GetSelectedShape()
    {
        // Asks MeshManager for the current id, which is empty when no card is open.
        return MeshManager.Instance.GetMeshData(SelectedMeshId);
    }

    // One shape's card: picture, name, text and price, then its top designs and related shapes.
    public void OpenOnCard(string meshId)
    {
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshId);
        // An unknown id leaves the explorer as it was.
        if (mesh == null)
        {
            return;
        }
        rootObject.SetActive(true);
        SelectedMeshId = meshId;
        VisibleRightPanel = "card";
        displayCard.dataModelMesh = mesh;
        if (displayCard.root != null) displayCard.root.SetActive(true);
        if (displayCard.titleLabel != null) displayCard.titleLabel.text = mesh.localisedName;
        if (displayCard.descriptionLabel != null) displayCard.descriptionLabel.text = mesh.localisedDescription;
        if (displayCard.costLabel != null) displayCard.costLabel.text = mesh.cost.ToString();
        if (displayCard.picture != null) displayCard.picture.mainTexture = mesh.GetTexture();
        if (displayCard.lockedObject != null) displayCard.lockedObject.SetActive(!mesh.unlocked);
        // Tags can be deleted only when the signed-in user owns the mesh.
        tagsFlow.ShowTags(mesh.tagDatas, Tag.enuClickBehaviour.EditMode, mesh.ownerID == SocialManager.Instance.m_nUserID);
        // Every slot is cleared and hidden before the request, so designs from the previous card
        // don't show while the reply is pending.
        for (int i = 0; i < shapeInfoTopDesigns.Length; i++)
        {
            SetTopDesign(i, null, false);
        }
        if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.GetMeshTopDesignsAndRelated(meshId, -1, string.Empty, HandleSocialEvents.Instance.gameObject);
        }
    }

    public void SetTopDesign(int index, DesignInfo design, bool forPack)
    {
        // An index past the array or an empty slot is ignored, and a null design leaves the slot
        // hidden.
        if (index >= shapeInfoTopDesigns.Length || shapeInfoTopDesigns[index] == null)
        {
            return;
        }
        BrowserItemClick item = shapeInfoTopDesigns[index];
        item.galleryIndex = index;
        item.Clear(design != null);
        item.gameObject.SetActive(design != null);
        if (design == null)
        {
            return;
        }
        item.SetDesignInfo(design);
        item.RefreshDesignInfo(false);
        // A cached thumbnail is shown at once; otherwise the cover is fetched if the design has a
        // URL, with the slot index passed along so the result can find its slot.
        if (design.GetThumbnailSnapshot() != null) item.OnImageReceived();
        else if (design.thumbnailUrl != string.Empty) StartCoroutine(SocialManager.Instance.GetCoverPicture(design, true, true, item.gameObject, string.Empty, index));
    }

    public void Search(string terms)
    {
        terms = terms.Trim();
        // Terms that are empty after trimming, or no connection, do nothing.
        if (terms == string.Empty || !SocialManager.Instance.m_bIsConnectedToInternet)
        {
            return;
        }
        awaitingSearch = terms;
        cardsPanel.SetActive(true);
        // The mesh kind is Voxel for the voxel type and User for every other type.
        SocialManager.Instance.GetMatchingMeshes(terms, currentType == EnuDesignType.Voxel ? (int)MeshType.Voxel : (int)MeshType.User, 30, 0, false, HandleSocialEvents.Instance.gameObject);
    }

    public void SearchResultsReceived(List<DataModelMesh> meshes)
    {
        awaitingSearch = string.Empty;
        // Only the ids are used: each is looked up again in MeshManager, so a result it doesn't
        // hold gets no card.
        ShowCards(meshes.Select(m => m.uniqueID).ToList());
    }

    bool NoUnlocksLeft
    {
        // Voxel reads the blocker flag, Hero the hero flag, and any other type the shaper flag.
        get { return currentType == EnuDesignType.Voxel ? userHasNoBlockerUnlocksLeft : currentType == EnuDesignType.Hero ? userHasNoHeroUnlocksLeft : userHasNoShaperUnlocksLeft; }
    }

    public void UseLuckyDip()
    {
        VisibleRightPanel = "luckyDip";
        luckyDipPanel.SetActive(true);
        // With no unlocks left, the sign is shown and swung and nothing is requested; offline, the
        // panel stays open and nothing more happens.
        if (NoUnlocksLeft)
        {
            outOfOrderSign.SetActive(true);
            SwingSign();
        }
        else if (SocialManager.Instance.m_bIsConnectedToInternet)
        {
            SocialManager.Instance.GetMeshForLuckyDip(currentType, HandleSocialEvents.Instance.gameObject);
        }
    }

    public void AwardLuckyDip(DataModelMesh mesh)
    {
        luckyDipPanel.SetActive(false);
        // If MeshManager doesn't hold the won mesh, OpenOnCard returns early and the only change
        // is that the panel closes.
        OpenOnCard(mesh.uniqueID);
    }

    public void SwingSign()
    {
        // Punches the sign by 10 on z over one second, and iTween brings it back to its starting
        // rotation.
        iTween.PunchRotation(outOfOrderSign, iTween.Hash("z", 10f, "time", 1f));
    }
}
