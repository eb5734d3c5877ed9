// Stand-in for the LethalLevelLoader mod: its level registry (ExtendedLevel) and its asset
// bundle loading, whose own TryLoadBundle only starts a slow load that the plugin replaces.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalLevelLoader
{
    public class ExtendedLevel
    {
        public SelectableLevel SelectableLevel { get; set; }
        public bool IsRouteLocked { get; set; }
        public TerminalNode RouteConfirmNode { get; set; }
        public int RoutePrice { get; set; }
    }

    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; } = new List<ExtendedLevel>();
        public static Dictionary<SelectableLevel, object> ExtendedLevelDictionary { get; } = new Dictionary<SelectableLevel, object>();
    }

    public static class LethalBundleManager
    {
        public static int CurrentStatus { get; set; }
        public static void TryLoadLethalBundles() => AssetBundles.AssetBundleLoader.LoadAllBundles();
        public static void OnAssetBundleLoadRequestFinished() => CurrentStatus = 2;
        public static void FinialiseFoundContent() => CurrentStatus = 2;
    }

    public static class Patches
    {
        public static void SceneManagerLoadScene(string sceneName) { }
    }
}

namespace LethalLevelLoader.AssetBundles
{
    public class AssetBundleInfo
    {
        public AssetBundle assetBundle;
        public bool hasInitialized;
        public AssetBundleCreateRequest activeLoadRequest;
        public Action<AssetBundleInfo> OnBundleLoaded;
        public AssetBundleInfo(string path) { AssetBundleFilePath = path; }
        public string AssetBundleFilePath { get; }
        public string AssetBundleFileName => System.IO.Path.GetFileName(AssetBundleFilePath);
        public bool IsAssetBundleLoaded => assetBundle != null;
        public float LastTimeLoaded { get; set; }
        public int Priority => 0;
        public void Initialize() => hasInitialized = true;

        /// <summary>Starts an asynchronous load that finishes on a later frame.</summary>
        public bool TryLoadBundle()
        {
            activeLoadRequest = AssetBundle.LoadFromFileAsync(AssetBundleFilePath);
            return false;
        }
    }

    public class AssetBundleLoader
    {
        public static AssetBundleLoader instance = new AssetBundleLoader();
        public static int processedBundleCount;
        public static bool AllowLoading { get; set; } = true;
        public List<AssetBundleInfo> AssetBundleInfos = new List<AssetBundleInfo>();

        public static void LoadAllBundles()
        {
            foreach (AssetBundleInfo info in instance.AssetBundleInfos)
                if (info.TryLoadBundle()) processedBundleCount++;
        }

        public static void OnInitialBundlesProcessed() => LethalBundleManager.CurrentStatus = 1;
    }
}
