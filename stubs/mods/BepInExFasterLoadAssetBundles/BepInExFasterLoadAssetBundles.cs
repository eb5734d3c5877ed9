// Stand-in for the BepInExFasterLoadAssetBundles mod: it redirects AssetBundle.LoadFromFile to a
// decompressed copy in Cache/AssetBundles, found by hashing the whole file, and purges cache
// files it does not recognise.
using System;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BepInExFasterLoadAssetBundles
{
    [BepInPlugin("Kuroneko.BepInExFasterLoadAssetBundles", "BepInExFasterLoadAssetBundles", "1.0.0")]
    public class Patcher : BaseUnityPlugin
    {
        internal static string CacheDir => Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Cache", "AssetBundles"));

        private void Awake()
        {
            new Harmony("Kuroneko.BepInExFasterLoadAssetBundles").Patch(AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadFromFile), new[] { typeof(string) }),
                prefix: new HarmonyMethod(typeof(Patcher), nameof(LoadAssetBundleFromFileFast)));
        }

        public static void LoadAssetBundleFromFileFast(ref string path)
        {
            if (!File.Exists(path)) return;
            string hash;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                hash = Convert.ToHexString(sha.ComputeHash(stream)).Substring(0, 16).ToLowerInvariant();
            Directory.CreateDirectory(CacheDir);
            string cached = Path.Combine(CacheDir, Path.GetFileNameWithoutExtension(path) + "_" + hash);
            // Copies the bundle unchanged, where the mod stores a decompressed copy.
            if (!File.Exists(cached)) File.Copy(path, cached);
            path = cached;
        }
    }
}

namespace BepInExFasterLoadAssetBundles.Managers
{
    public static class MetadataManager
    {
        public static void DeleteOldBundles()
        {
            if (!Directory.Exists(Patcher.CacheDir)) return;
            // Deletes every cached file, not only unrecognised ones.
            foreach (string file in Directory.GetFiles(Patcher.CacheDir)) File.Delete(file);
        }
    }
}
