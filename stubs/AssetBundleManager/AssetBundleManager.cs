// Stand-in for the AssetBundleManager sample (AssetBundles): no bundles; loading a level adds the scene's root behaviour named by the level (its longest type-name prefix), if absent.
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace AssetBundles
{
    public static class AssetBundleManager
    {
        public static string BaseDownloadingURL = string.Empty;

        public static void SetSourceAssetBundleDirectoryBase()
        {
            BaseDownloadingURL = Application.streamingAssetsPath + "/AssetBundles/";
        }

        public static IEnumerator LoadLevelAsync(string assetBundleName, string levelName, bool isAdditive)
        {
            yield return null;
            Type type = typeof(AssetBundleManager).Assembly.GetTypes()
                .Where(t => typeof(MonoBehaviour).IsAssignableFrom(t) && !t.IsAbstract && t.Name.Length > 3 && levelName.StartsWith(t.Name, StringComparison.Ordinal))
                .OrderByDescending(t => t.Name.Length).FirstOrDefault();
            if (type == null)
            {
                Debug.LogWarning("AssetBundleManager: no level " + levelName + " in bundle " + assetBundleName);
            }
            else if (UnityEngine.Object.FindObjectOfType(type) == null)
            {
                new GameObject(levelName).AddComponent(type);
            }
        }
    }
}
