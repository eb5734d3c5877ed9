using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// FastBundleCache — optimizes Unity asset loading by indexing uncompressed
    /// asset bundles (produced by BepInEx.FasterLoadAssetBundles) directly.
    /// It builds a fast holding index listing decompressed paths, avoiding the
    /// 5.4 GB full-file LastWriteTime/length hashing stream overhead.
    /// </summary>
    public static class FastBundleCache
    {
        /// <summary>
        /// Length and write time are kept so a redirect can be refused once the source file changes
        /// on disk.
        /// </summary>
        private struct CacheEntry
        {
            public long FileLength;
            public long LastWriteTicks;
            public string DecompressedPath;
        }

        /// <summary>
        /// Set once so the heartbeat logs on the first redirect only.
        /// </summary>
        private static bool heartbeatLogged = false;
        /// <summary>
        /// Values are full paths inside cacheDir, and keys never contain an extension or folder.
        /// Lookups ignore case. A key that several files share holds null.
        /// </summary>
        private static readonly Dictionary<string, string> baseNameToCacheFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only by the postfix, keyed by the source path the prefix received.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> fastLookup = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
        private static string cacheDir = null;
        private static bool initialized = false;

        public static void Initialize()
        {
            // The flag is set before scanning, so a failed scan is not retried and the index stays
            // as far as it got.
            if (initialized) return;
            initialized = true;

            try
            {
                // Find the game's Cache\AssetBundles directory.
                cacheDir = Path.Combine(Directory.GetCurrentDirectory(), "Cache", "AssetBundles");
                // When the working directory is not the game folder, the path is resolved next to
                // the data folder instead.
                if (!Directory.Exists(cacheDir))
                {
                    // Fallback to Application.dataPath if current directory is elsewhere
                    cacheDir = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Cache", "AssetBundles"));
                }

                if (Directory.Exists(cacheDir))
                {
                    // Subfolders are not scanned.
                    var files = Directory.GetFiles(cacheDir, "*.*", SearchOption.TopDirectoryOnly);
                    int count = 0;
                    foreach (var f in files)
                    {
                        // .json files are skipped so they never become redirect targets.
                        if (!f.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        {
                            string fileName = Path.GetFileName(f);
                            // A name starting with an underscore, or with none, yields no prefix
                            // key. For example, "abc_def_1.bundle" gives "abc_def".
                            int lastUnderscore = fileName.LastIndexOf('_');
                            if (lastUnderscore > 0)
                            {
                                string baseName = fileName.Substring(0, lastUnderscore).ToLowerInvariant();
                                IndexCacheFile(baseName, f);
                            }
                            
                            // Each file is also stored under its name without extension and under
                            // that name minus the last "_" suffix. A key shared by several files
                            // points to none of them.
                            string noExt = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                            int noExtUnderscore = noExt.LastIndexOf('_');
                            if (noExtUnderscore > 0)
                            {
                                string noExtBaseName = noExt.Substring(0, noExtUnderscore);
                                IndexCacheFile(noExtBaseName, f);
                            }
                            IndexCacheFile(noExt, f);
                            
                            count++;
                        }
                    }
                    // count is files indexed. The key total is larger because each file adds up to
                    // three keys.
                    Plugin.Log?.LogInfo($"[FastBundleCache] Indexed {count} pre-decompressed bundles across {baseNameToCacheFile.Count} keys in '{cacheDir}'. Instant boot cache active!");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[FastBundleCache] Notice during initialization: {ex.Message}");
            }
        }

        /// <summary>
        /// Two bundles whose copies share a key could be sent to each other's copy, so such a key
        /// is kept without a file.
        /// </summary>
        private static void IndexCacheFile(string key, string file)
        {
            baseNameToCacheFile[key] = baseNameToCacheFile.TryGetValue(key, out string known) && known != file ? null : file;
        }

        /// <summary>
        /// A copy made before the source was last written is stale. A shared key's null copy
        /// does not exist.
        /// </summary>
        private static bool IsCopyCurrent(string source, string copy)
        {
            return File.Exists(copy) && File.GetLastWriteTimeUtc(copy) >= File.GetLastWriteTimeUtc(source);
        }

        /// <summary>
        /// An entry holds while its source keeps the length and write time it was recorded with.
        /// </summary>
        private static bool IsEntryCurrent(string source, CacheEntry entry)
        {
            var fi = new FileInfo(source);
            return fi.Length == entry.FileLength && fi.LastWriteTimeUtc.Ticks == entry.LastWriteTicks;
        }

        /// <summary>
        /// Each target is found by name, so a missing type or method skips that patch without
        /// error.
        /// </summary>
        public static void TryApplyPatch(Harmony harmony)
        {
            try
            {
                Initialize();

                // 1. Locate BepInExFasterLoadAssetBundles (Lib.Harmony instance patch path / bypass)
                Type t = AccessTools.TypeByName("BepInExFasterLoadAssetBundles.Patcher");
                if (t != null)
                {
                    MethodInfo targetMethod = AccessTools.Method(t, "LoadAssetBundleFromFileFast");
                    
                    if (targetMethod != null)
                    {
                        MethodInfo prefix = AccessTools.Method(typeof(FastBundleCache), nameof(Prefix_LoadAssetBundleFromFileFast));
                        MethodInfo postfix = AccessTools.Method(typeof(FastBundleCache), nameof(Postfix_LoadAssetBundleFromFileFast));

                        if (prefix != null)
                        {
                            // Priority 800 puts this prefix ahead of other prefixes, and priority
                            // 0 puts the postfix after other postfixes.
                            harmony.Patch(
                                targetMethod,
                                prefix: new HarmonyMethod(prefix) { priority = 800 },
                                postfix: postfix != null ? new HarmonyMethod(postfix) { priority = 0 } : null
                            );
                            Plugin.Log?.LogInfo("[FastBundleCache] Successfully patched BepInExFasterLoadAssetBundles with instant-path indexing (bypasses 5.4 GB stream hashing on boot).");
                        }
                    }
                }

                // 2. Patch MetadataManager.DeleteOldBundles to STOP cache destruction (permanent SSD caching)
                Type metaType = AccessTools.TypeByName("BepInExFasterLoadAssetBundles.Managers.MetadataManager");
                if (metaType != null)
                {
                    MethodInfo delMethod = AccessTools.Method(metaType, "DeleteOldBundles");
                    MethodInfo delPrefix = AccessTools.Method(typeof(FastBundleCache), nameof(Prefix_DeleteOldBundles));
                    if (delMethod != null && delPrefix != null)
                    {
                        // With this prefix always returning false, DeleteOldBundles never runs
                        // while the patch is applied.
                        harmony.Patch(delMethod, prefix: new HarmonyMethod(delPrefix) { priority = 800 });
                        Plugin.Log?.LogInfo("[FastBundleCache] Protected cache against purge (DeleteOldBundles suppressed permanently).");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[FastBundleCache] Dynamic patch notice: {ex.Message}");
            }
        }

        public static bool Prefix_DeleteOldBundles()
        {
            Plugin.Log?.LogInfo("[FastBundleCache] Suppressed cache purging. Permanent SSD bundle cache protected.");
            return false;
        }

        public static bool TryGetFastCachedPath(string path, out string cachedPath)
        {
            // On every false return the caller gets the input path back.
            cachedPath = path;
            if (string.IsNullOrEmpty(path)) return false;

            try
            {
                // Lookup order is a path already in the cache, then the postfix index, then a
                // base-name match. Every hit must exist on disk.
                if (cacheDir != null && path.StartsWith(cacheDir, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                {
                    cachedPath = path;
                    return true;
                }

                // As in the prefix, length and write time must match.
                if (fastLookup.TryGetValue(path, out CacheEntry e) && IsEntryCurrent(path, e) && File.Exists(e.DecompressedPath))
                {
                    cachedPath = e.DecompressedPath;
                    return true;
                }

                string baseName = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                if (baseNameToCacheFile.TryGetValue(baseName, out string cachedFile) && IsCopyCurrent(path, cachedFile))
                {
                    cachedPath = cachedFile;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returning false skips the original loader, and the ref path carries the redirect.
        /// Because the postfix also takes ref path, it sees the rewritten value.
        /// </summary>
        public static bool Prefix_LoadAssetBundleFromFileFast(ref string path, out string __state)
        {
            __state = path;
            if (!heartbeatLogged)
            {
                heartbeatLogged = true;
                Plugin.Log?.LogInfo("[FastBundleCache] Heartbeat: Instant bundle redirection active.");
            }

            if (string.IsNullOrEmpty(path)) return true;
            try
            {
                // Paths already inside cacheDir skip the original without an existence check.
                if (cacheDir != null && path.StartsWith(cacheDir, StringComparison.OrdinalIgnoreCase))
                {
                    // Already pointing into our instant uncompressed cache! No checks needed.
                    return false;
                }

                // A missing source is left to the original loader.
                if (!File.Exists(path)) return true;

                if (fastLookup.TryGetValue(path, out var entry))
                {
                    // Both size and write time must match, or the entry is ignored and base-name
                    // matching is tried.
                    if (IsEntryCurrent(path, entry))
                    {
                        if (File.Exists(entry.DecompressedPath))
                        {
                            path = entry.DecompressedPath; // hijack to pre-decompressed uncompressed bundle!
                            return false; // skip expensive hashing & loading
                        }
                    }
                }

                // First boot or new bundle: check base name match
                string baseName = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                // The key is built from the path without extension and lowercased, the same form
                // the index stores.
                if (baseNameToCacheFile.TryGetValue(baseName, out string cachedFile) && IsCopyCurrent(path, cachedFile))
                {
                    path = cachedFile; // Hijack to cached path instantly!
                    return false; // Skip original plugin's hashing overhead completely
                }
            }
            catch (Exception ex)
            {
                // Any exception falls through to the original loader.
                Plugin.Log?.LogDebug($"[FastBundleCache] Prefix check notice: {ex.Message}");
            }

            return true;
        }

        public static void Postfix_LoadAssetBundleFromFileFast(ref string path, string __state)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Only loads that end inside cacheDir are recorded, each under the source path with
                // that source's length and write time.
                if (cacheDir != null && path.StartsWith(cacheDir, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                {
                    // Populate in-memory index to instantly catch future references
                    var fi = new FileInfo(__state);
                    fastLookup[__state] = new CacheEntry
                    {
                        FileLength = fi.Length,
                        LastWriteTicks = fi.LastWriteTimeUtc.Ticks,
                        DecompressedPath = path
                    };
                }
            }
            catch { }
        }
    }
}
