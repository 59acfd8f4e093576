using System.Collections;
using UnityEngine;
using DataModel;

/// <summary>
/// Loads a hero part (a model under the hero, or the costume's texture) by bundle and asset name
/// from the app's resources, then hands it to the hero editor: the editor hero's slot holds it,
/// its load is no longer pending, and a newly chosen part is recorded in the hero's data.
/// </summary>
public class AssetBundleLoader : MonoBehaviour
{
    public IEnumerator LoadTextureAsync(string assetBundleName, string assetName, Renderer renderer, DataHeroPartSetup existingPart, bool isEditable)
    {
        yield return null;
        Texture2D texture = Resources.Load<Texture2D>(assetBundleName + "/" + assetName);
        if (renderer != null && texture != null)
        {
            renderer.material.mainTexture = texture;
        }
        Loaded(assetBundleName, assetName, MeshType.HeroCostume, existingPart, isEditable);
    }

    public IEnumerator InstantiateGameObjectAsync(string assetBundleName, string assetName, Transform parent, int idx, DataHeroPartSetup existingPart, bool isEditable)
    {
        yield return null;
        GameObject prefab = Resources.Load<GameObject>(assetBundleName + "/" + assetName);
        GameObject part = prefab != null ? Instantiate(prefab) : new GameObject(assetName, typeof(HeroPart));
        part.name = assetName;
        part.transform.SetParent(parent, false);
        MeshType meshType = (MeshType)(idx + 100);
        HeroPart heroPart = part.GetComponent<HeroPart>();
        if (heroPart != null)
        {
            heroPart.meshUid = HeroEditor.Instance.GetPartMeshUID(meshType, assetName);
        }
        if (isEditable)
        {
            HeroEditor.Instance.displayedParts[idx] = part;
        }
        Loaded(assetBundleName, assetName, meshType, existingPart, isEditable);
    }

    static void Loaded(string assetBundleName, string assetName, MeshType meshType, DataHeroPartSetup existingPart, bool isEditable)
    {
        if (!isEditable)
        {
            return;
        }
        HeroEditor.Instance.loadingParts.Remove(assetBundleName + assetName);
        if (existingPart == null)
        {
            HeroEditor.Instance.AddToDataModel(meshType, assetName);
        }
    }
}
