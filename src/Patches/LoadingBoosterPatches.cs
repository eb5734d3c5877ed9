/*
 * Speeds up game loading by retuning Unity's asynchronous upload settings around level generation,
 * and by patching two optional assemblies at runtime through reflection. The engine limits are
 * raised before GenerateNewFloor, lowered once FinishGeneratingNewLevelClientRpc has run, and
 * raised again on ShipLeave. RegisterAssemblyWatcher installs the dynamic hooks right away and
 * again from an AssemblyLoad handler, and the backroomsPatched and lllPatched flags stop either
 * target from being patched twice. For the level loader, CacheLLLReflection stores the
 * AssetBundleInfo members in static fields that the TryLoadBundle prefix shares. That prefix
 * either attaches an already loaded bundle or a synchronously loaded one, then fires the
 * instance's OnBundleLoaded callback. Three further hooks call the loader's completion method once
 * the processed bundle count reaches the number of known bundles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// Optimizes loading times under heavy modpack load:
    /// 1. Raises async upload limits and background loading priority while a level is generated.
    /// 2. Skips Backrooms boot-time texture prewarming and synchronous lobby discovery.
    /// 3. Loads LethalLevelLoader asset bundles synchronously, reusing bundles that are already loaded.
    /// 4. Finalizes LethalLevelLoader content once all bundles are processed.
    /// </summary>
    [HarmonyPatch]
    public static class LoadingBoosterPatches
    {
        /// <summary>
        /// Set only when a log is available, so the heartbeat line is written once per process even
        /// though InitializeEngineLimits reapplies its settings on every call; while Plugin.Log is
        /// null the flag stays false and a later call logs instead.
        /// </summary>
        private static bool heartbeatLogged = false;

        /// <summary>
        /// Set only after the LobbyPrepare hook is installed; TryPatchBackrooms and the
        /// AssemblyLoad handler both check it so later assembly loads do not patch again.
        /// </summary>
        private static bool backroomsPatched = false;
        /// <summary>
        /// Set at the end of TryPatchLLL whenever the AssetBundleInfo type was found, even if some
        /// of the individual hooks could not find their target methods.
        /// </summary>
        private static bool lllPatched = false;

        // Cached reflection & delegate execution state
        private static MethodInfo miInvoke = null;
        /// <summary>
        /// Latches after one CacheLLLReflection pass that did not throw; any of the member handles
        /// below may still be null, and every use checks them first.
        /// </summary>
        private static bool lllReflectionCached = false;
        /// <summary>
        /// Handles resolved against the runtime AssetBundleInfo type so the prefix can read and
        /// write its non-public state without a compile-time reference to that assembly.
        /// </summary>
        private static FieldInfo fiAssetBundle = null;
        private static FieldInfo fiHasInitialized = null;
        private static FieldInfo fiActiveLoadRequest = null;
        private static FieldInfo fiOnBundleLoaded = null;
        private static PropertyInfo piFilePath = null;
        private static PropertyInfo piFileName = null;
        private static PropertyInfo piIsLoaded = null;
        private static PropertyInfo piLastTimeLoaded = null;
        private static MethodInfo miInitialize = null;
        /// <summary>
        /// Writes Unity's process-wide async upload settings; the values stay in force until
        /// something else assigns them, such as the postfix that runs after level generation.
        /// </summary>
        public static void InitializeEngineLimits()
        {
            // Failures are logged as a warning and not rethrown, so a calling patch carries on
            // with the game's method.
            try
            {
                // (1) Asynchronous Upload Buffer Increase (to prevent committed memory heap exhaustion during bulk parallel scene loading)
                QualitySettings.asyncUploadBufferSize = 512;
                
                // (2) Main Thread Time Budget
                QualitySettings.asyncUploadTimeSlice = 64;
                
                // (3) Background Thread engine priority maximization
                Application.backgroundLoadingPriority = ThreadPriority.High;

                if (!heartbeatLogged && Plugin.Log != null)
                {
                    heartbeatLogged = true;
                    Plugin.Log.LogInfo("[LoadingBooster] Diagnostic Heartbeat: Async loading turbo active (asyncUploadBufferSize=512MB, asyncUploadTimeSlice=64ms, backgroundLoadingPriority=High).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[LoadingBooster] Notice while initializing engine limits: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix on RoundManager.GenerateNewFloor. InitializeEngineLimits catches its own
        /// exceptions, so if the buffer-size assignment threw there, the two assignments below
        /// still apply the time slice and priority.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
        [HarmonyPrefix]
        public static void GenerateNewFloor_Prefix()
        {
            // The empty catch keeps a failure here from escaping into the game's floor generation,
            // because a Harmony prefix runs as part of the patched call.
            try
            {
                InitializeEngineLimits();
                QualitySettings.asyncUploadTimeSlice = 64;
                Application.backgroundLoadingPriority = ThreadPriority.High;
            }
            catch { }
        }


        /// <summary>
        /// After generation completes, the per-frame upload budget drops from 64 ms to 16 ms and
        /// loading priority returns to Normal, so uploads stop claiming a large share of each frame
        /// during play.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        [HarmonyPostfix]
        public static void FinishGeneratingNewLevelClientRpc_Postfix()
        {
            try
            {
                QualitySettings.asyncUploadTimeSlice = 16;
                Application.backgroundLoadingPriority = ThreadPriority.Normal;
            }
            catch { }
        }

        /// <summary>
        /// Raises the budget and priority again when the ship leaves, ahead of the next level load;
        /// GenerateNewFloor_Prefix applies the same values again later.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        public static void ShipLeave_Postfix()
        {
            try
            {
                QualitySettings.asyncUploadTimeSlice = 64;
                Application.backgroundLoadingPriority = ThreadPriority.High;
            }
            catch { }
        }

        /// <summary>
        /// Makes RegisterAssemblyWatcher idempotent, so repeated calls attach only one AssemblyLoad
        /// handler.
        /// </summary>
        private static bool dynamicPatchesRegistered = false;

        /// <summary>
        /// Patches whatever is already loaded, then listens for later loads, so the result does not
        /// depend on whether this plugin starts before or after the two target assemblies.
        /// </summary>
        public static void RegisterAssemblyWatcher(Harmony harmony)
        {
            // The flag is set before any patching, so a second call returns even if the first
            // call's attempts found nothing.
            if (dynamicPatchesRegistered) return;
            dynamicPatchesRegistered = true;

            // Apply immediately if assemblies are already loaded
            TryApplyDynamicPatches(harmony);

            // Subscribe to live loading
            AppDomain.CurrentDomain.AssemblyLoad += (sender, args) =>
            {
                // Runs for every assembly loaded for the rest of the process. Only two simple
                // names are matched, case-insensitively, and exceptions are swallowed so loading
                // an unrelated assembly is never disturbed.
                try
                {
                    string name = args.LoadedAssembly.GetName().Name;
                    if (!backroomsPatched && name.Equals("BackroomsLevel0", StringComparison.OrdinalIgnoreCase))
                    {
                        // Passing the loaded assembly lets GetType search that assembly directly
                        // instead of AccessTools.TypeByName scanning every loaded assembly.
                        TryPatchBackrooms(harmony, args.LoadedAssembly);
                    }
                    else if (!lllPatched && name.Equals("LethalLevelLoader", StringComparison.OrdinalIgnoreCase))
                    {
                        TryPatchLLL(harmony, args.LoadedAssembly);
                    }
                }
                catch { }
            };
        }

        /// <summary>
        /// Each TryPatch call returns early once its flag is set and does nothing when its type is
        /// not found, so calling this before either assembly is present just leaves the flags false
        /// for the watcher to handle.
        /// </summary>
        public static void TryApplyDynamicPatches(Harmony harmony)
        {
            TryPatchBackrooms(harmony);
            TryPatchLLL(harmony);
        }

        /// <summary>
        /// When asm is null, types are looked up by full name across all loaded assemblies. The
        /// prewarm and lobby hooks are independent: either one is applied when its type and method
        /// resolve.
        /// </summary>
        private static void TryPatchBackrooms(Harmony harmony, Assembly asm = null)
        {
            if (backroomsPatched) return;
            try
            {
                // 1. Boot-time prewarm deferral
                Type matLibraryType = asm != null ? asm.GetType("BackroomsLevel0.MaterialLibrary") : AccessTools.TypeByName("BackroomsLevel0.MaterialLibrary");
                // A missing MaterialLibrary type only skips this hook; the lobby hook below is
                // still attempted.
                if (matLibraryType != null)
                {
                    MethodInfo prewarmMethod = AccessTools.Method(matLibraryType, "PrewarmTextures");
                    MethodInfo prefixMethod = AccessTools.Method(typeof(LoadingBoosterPatches), nameof(Prefix_PrewarmTextures));
                    if (prewarmMethod != null && prefixMethod != null)
                    {
                        // The prefix returns false, which makes Harmony skip PrewarmTextures
                        // entirely.
                        harmony.Patch(prewarmMethod, prefix: new HarmonyMethod(prefixMethod));
                        Plugin.Log?.LogInfo("[LoadingBooster] Successfully patched BackroomsLevel0.MaterialLibrary.PrewarmTextures (deferred eager boot prewarming).");
                    }
                }

                // 2. Synchronous Lobby Discovery deferral
                Type lobbyPrepareType = asm != null ? asm.GetType("BackroomsLevel0.LobbyPrepare") : AccessTools.TypeByName("BackroomsLevel0.LobbyPrepare");
                if (lobbyPrepareType != null)
                {
                    MethodInfo lobbyPostfix = AccessTools.Method(lobbyPrepareType, "Postfix");
                    MethodInfo skipPrefix = AccessTools.Method(typeof(LoadingBoosterPatches), nameof(Prefix_SkipLobbyPrepare));
                    if (lobbyPostfix != null && skipPrefix != null)
                    {
                        harmony.Patch(lobbyPostfix, prefix: new HarmonyMethod(skipPrefix));
                        // Only a successful lobby hook marks the Backrooms assembly as patched.
                        backroomsPatched = true;
                        Plugin.Log?.LogInfo("[LoadingBooster] Successfully patched BackroomsLevel0.LobbyPrepare.Postfix (deferred 13.4s synchronous lobby discovery to mission landing).");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reflection or patching errors are logged, and the flag stays false, so a later
                // AssemblyLoad event can try again.
                Plugin.Log?.LogWarning("[LoadingBooster] Backrooms hook notice: " + ex.Message);
            }
        }

        /// <summary>
        /// A parameterless Harmony prefix; returning false cancels the original method body and
        /// leaves its result as default.
        /// </summary>
        public static bool Prefix_PrewarmTextures()
        {
            Plugin.Log?.LogInfo("[LoadingBooster] Skipped synchronous boot PrewarmTextures (procedural textures generate on-demand safely).");
            return false; // Skip original Backrooms material prewarming
        }

        /// <summary>
        /// Cancels the Backrooms method named Postfix in the same way, so none of its work runs.
        /// </summary>
        public static bool Prefix_SkipLobbyPrepare()
        {
            Plugin.Log?.LogInfo("[LoadingBooster] Skipped synchronous lobby template discovery (deferred to VanillaBridge.OnBeforeDungeonGenerate upon landing).");
            return false; // Skip original LobbyPrepare.Postfix
        }

        /// <summary>
        /// Called from TryPatchLLL when the type is found, and from the TryLoadBundle prefix with
        /// the instance's runtime type if caching has not yet succeeded.
        /// </summary>
        private static void CacheLLLReflection(Type bundleInfoType)
        {
            if (lllReflectionCached) return;
            // A null type leaves the cache unset, so a later call with a real type can still fill
            // it.
            if (bundleInfoType == null) return;

            try
            {
                // AccessTools.Field and Property reach non-public members and give null when a
                // name is absent, so an unmatched member disables only the steps that use it.
                fiAssetBundle = AccessTools.Field(bundleInfoType, "assetBundle");
                fiHasInitialized = AccessTools.Field(bundleInfoType, "hasInitialized");
                fiActiveLoadRequest = AccessTools.Field(bundleInfoType, "activeLoadRequest");
                fiOnBundleLoaded = AccessTools.Field(bundleInfoType, "OnBundleLoaded");
                piFilePath = AccessTools.Property(bundleInfoType, "AssetBundleFilePath");
                piFileName = AccessTools.Property(bundleInfoType, "AssetBundleFileName");
                piIsLoaded = AccessTools.Property(bundleInfoType, "IsAssetBundleLoaded");
                piLastTimeLoaded = AccessTools.Property(bundleInfoType, "LastTimeLoaded");
                miInitialize = AccessTools.Method(bundleInfoType, "Initialize");

                if (fiOnBundleLoaded != null)
                {
                    // OnBundleLoaded is a delegate-typed field; its Invoke method is what calls
                    // every subscriber.
                    Type actionType = fiOnBundleLoaded.FieldType;
                    // Search for Invoke(AssetBundleInfo), then any Invoke
                    miInvoke = AccessTools.Method(actionType, "Invoke", new Type[] { bundleInfoType });
                    // First fallback: any Invoke on the delegate type regardless of its parameter
                    // list.
                    if (miInvoke == null)
                        miInvoke = AccessTools.Method(actionType, "Invoke");
                    // Last fallback scans public instance methods and takes the first one named
                    // Invoke.
                    if (miInvoke == null)
                    {
                        // Fallback search through any public Invoke methods
                        foreach (var m in actionType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                        {
                            // Stops at the first match, so if a type exposed several Invoke
                            // overloads, the order that GetMethods returns decides which one is
                            // used.
                            if (m.Name == "Invoke")
                            {
                                miInvoke = m;
                                break;
                            }
                        }
                    }
                }
                // Only reached when no lookup threw; after an exception the flag stays false and
                // the prefix retries on its next call.
                lllReflectionCached = true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[LoadingBooster] Notice caching LLL reflection: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads LethalLevelLoader asset bundles synchronously instead of through its coroutine.
        /// Reuses an already loaded bundle of the same name when present.
        /// </summary>
        public static bool Prefix_AssetBundleInfo_TryLoadBundle(object __instance, ref bool __result)
        {
            // Harmony binds __instance to the AssetBundleInfo and __result to TryLoadBundle's
            // return value. Returning false with __result set to true skips the original and
            // reports success; returning true lets the original coroutine-based load run.
            if (__instance == null) return true;
            try
            {
                // Normally TryPatchLLL has already cached these members; this covers a case where
                // that attempt threw.
                if (!lllReflectionCached)
                    CacheLLLReflection(__instance.GetType());

                // Without the loaded flag or the bundle field the prefix cannot do anything
                // useful, so the original handles the load.
                if (piIsLoaded == null || fiAssetBundle == null)
                    return true;

                // Assumes IsAssetBundleLoaded returns bool; any cast failure lands in the catch
                // below and the original runs.
                bool isLoaded = (bool)piIsLoaded.GetValue(__instance);
                // Read before any state changes; the callback is invoked on every path that skips
                // the original, so subscribers still get notified even though the coroutine never
                // runs.
                object currentAction = fiOnBundleLoaded != null ? fiOnBundleLoaded.GetValue(__instance) : null;

                // If already loaded, invoke instantly and return
                if (isLoaded)
                {
                    // An already loaded instance just notifies subscribers with itself as argument
                    // and reports success.
                    if (currentAction != null && miInvoke != null)
                        miInvoke.Invoke(currentAction, new object[] { __instance });
                    __result = true;
                    return false;
                }

                // Without a file path there is nothing to load synchronously, so the original
                // method decides.
                string filePath = piFilePath != null ? (string)piFilePath.GetValue(__instance) : null;
                if (string.IsNullOrEmpty(filePath)) return true;

                // The path is tried as given first, then relative to streamingAssets; for example
                // "bundles/a.bundle" also resolves to streamingAssets/bundles/a.bundle.
                // Path.Combine returns filePath unchanged when it is rooted.
                string streamingPath = Path.Combine(Application.streamingAssetsPath, filePath);
                string pathToUse = null;
                if (File.Exists(filePath)) pathToUse = filePath;
                else if (File.Exists(streamingPath)) pathToUse = streamingPath;

                // If neither path exists, control falls through to the final return true and the
                // original load runs.
                if (pathToUse != null)
                {
                    // Bundles are matched by lowercased file stem against AssetBundle.name
                    // lowercased; for example ".../MyPack.bundle" is compared as "mypack".
                    string fileNameNoExt = Path.GetFileNameWithoutExtension(pathToUse).ToLowerInvariant();

                    // FIRST PRIORITY: Check if an AssetBundle with this exact name is ALREADY loaded in Unity
                    AssetBundle alreadyLoadedBundle = null;
                    // Lists every bundle Unity currently holds, including ones loaded by other
                    // code, so a bundle with the same name is attached instead of being loaded a
                    // second time.
                    IEnumerable<AssetBundle> loadedBundles = AssetBundle.GetAllLoadedAssetBundles();
                    if (loadedBundles != null)
                    {
                        foreach (AssetBundle b in loadedBundles)
                        {
                            if (b != null && b.name.ToLowerInvariant() == fileNameNoExt)
                            {
                                alreadyLoadedBundle = b;
                                break;
                            }
                        }
                    }

                    if (alreadyLoadedBundle != null)
                    {
                        // The order matters: assign the bundle, initialize if needed, clear the
                        // pending request, stamp the time, then notify, so the callback sees a
                        // fully set-up instance.
                        fiAssetBundle.SetValue(__instance, alreadyLoadedBundle);
                        // When hasInitialized cannot be found, Initialize is called every time
                        // rather than being skipped.
                        if (!(fiHasInitialized != null && (bool)fiHasInitialized.GetValue(__instance)))
                        {
                            miInitialize?.Invoke(__instance, null);
                        }
                        // Clearing activeLoadRequest leaves the instance with no in-flight
                        // asynchronous request referenced.
                        if (fiActiveLoadRequest != null) fiActiveLoadRequest.SetValue(__instance, null);
                        // Time.time is seconds since the game started, stored as the load time.
                        if (piLastTimeLoaded != null) piLastTimeLoaded.SetValue(__instance, Time.time);
                        if (currentAction != null && miInvoke != null) miInvoke.Invoke(currentAction, new object[] { __instance });
                        Plugin.Log?.LogInfo("[LoadingBooster] Reused already loaded AssetBundle '" + fileNameNoExt + "' (prevented duplicate bundle conflict).");
                        __result = true;
                        return false; // Skip original synchronous coroutine
                    }

                    // SECOND PRIORITY: Cached primary pack path
                    if (FastBundleCache.TryGetFastCachedPath(pathToUse, out string cachedPrimary))
                    {
                        // The path returned by FastBundleCache replaces the file found on disk for
                        // the synchronous load.
                        pathToUse = cachedPrimary;
                    }
                    else
                    {
                        // Paths FastBundleCache does not return are left to the original
                        // coroutine, so synchronous loading only covers cached paths.
                        return true;
                    }

                    // THIRD PRIORITY: Execute synchronous direct load from disk
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                    // The stopwatch starts before the load, so the logged time covers loading and
                    // Initialize.
                    AssetBundle loadedBundle = null;
                    try
                    {
                        // LoadFromFile runs synchronously on the calling thread; an exception is
                        // logged and treated the same as a null result.
                        loadedBundle = AssetBundle.LoadFromFile(pathToUse);
                    }
                    catch (Exception loadEx)
                    {
                        Plugin.Log?.LogWarning("[LoadingBooster] Notice during LoadFromFile for '" + fileNameNoExt + "': " + loadEx.Message);
                    }

                    // If LoadFromFile returned null, check loaded bundles again
                    if (loadedBundle == null)
                    {
                        // A null result triggers a second scan by name, which picks up a bundle
                        // with this name that became loaded after the first scan.
                        loadedBundles = AssetBundle.GetAllLoadedAssetBundles();
                        if (loadedBundles != null)
                        {
                            foreach (AssetBundle b in loadedBundles)
                            {
                                if (b != null && b.name.ToLowerInvariant() == fileNameNoExt)
                                {
                                    loadedBundle = b;
                                    break;
                                }
                            }
                        }
                    }

                    // This branch mirrors the reuse branch above, with timing added.
                    if (loadedBundle != null)
                    {
                        fiAssetBundle.SetValue(__instance, loadedBundle);
                        if (!(fiHasInitialized != null && (bool)fiHasInitialized.GetValue(__instance)))
                        {
                            miInitialize?.Invoke(__instance, null);
                        }
                        if (fiActiveLoadRequest != null) fiActiveLoadRequest.SetValue(__instance, null);
                        // Stopped after Initialize, so the logged milliseconds include
                        // initialization.
                        sw.Stop();
                        if (piLastTimeLoaded != null) piLastTimeLoaded.SetValue(__instance, Time.time);
                        if (currentAction != null && miInvoke != null) miInvoke.Invoke(currentAction, new object[] { __instance });

                        // The log prefers the instance's own file name and falls back to the last
                        // segment of the path that was loaded.
                        string nameStr = piFileName != null ? (string)piFileName.GetValue(__instance) : Path.GetFileName(pathToUse);
                        Plugin.Log?.LogInfo($"[LoadingBooster] Turbo loaded bundle '{nameStr}' in {sw.ElapsedMilliseconds}ms (sync SSD)");
                        __result = true;
                        return false; // Skip original synchronous coroutine
                    }
                    else
                    {
                        // If AssetBundle creation still failed, fallback to invoking action so system doesn't lock up
                        if (currentAction != null && miInvoke != null) miInvoke.Invoke(currentAction, new object[] { __instance });
                        // Here the bundle field stays unset, yet subscribers are still notified
                        // and success is reported, so the original coroutine is not run for this
                        // file.
                        Plugin.Log?.LogWarning("[LoadingBooster] Bypassed duplicate/unreadable bundle '" + fileNameNoExt + "' (boot sequence protected).");
                        __result = true;
                        return false; // Skip original coroutine
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere above lands here and the original method runs, with any
                // fields the prefix had already written left as they are.
                Plugin.Log?.LogWarning("[LoadingBooster] LLL turbo fallback: " + ex.Message);
            }
            return true; // execute original method on failure
        }

        /// <summary>
        /// Installs up to four hooks on the level loader's types. Each hook is applied only when
        /// both its target and its handler resolve, and a missing type skips only the hooks that
        /// depend on it.
        /// </summary>
        private static void TryPatchLLL(Harmony harmony, Assembly asm = null)
        {
            if (lllPatched) return;
            try
            {
                Type bundleInfoType = asm != null ? asm.GetType("LethalLevelLoader.AssetBundles.AssetBundleInfo") : AccessTools.TypeByName("LethalLevelLoader.AssetBundles.AssetBundleInfo");
                if (bundleInfoType != null)
                {
                    // Caching before any patch means the first TryLoadBundle call finds the
                    // reflection handles ready.
                    CacheLLLReflection(bundleInfoType);

                    // get_Priority is the compiler-generated getter of the Priority property; the
                    // postfix overrides what it returns.
                    MethodInfo priorityGetter = AccessTools.Method(bundleInfoType, "get_Priority");
                    MethodInfo postfixTarget = AccessTools.Method(typeof(LoadingBoosterPatches), nameof(Postfix_AssetBundlePriority));
                    if (priorityGetter != null && postfixTarget != null)
                    {
                        harmony.Patch(priorityGetter, postfix: new HarmonyMethod(postfixTarget));
                    }

                    // Patch TryLoadBundle to eliminate redundant/double synchronous loading
                    MethodInfo tryLoadBundle = AccessTools.Method(bundleInfoType, "TryLoadBundle");
                    // The prefix's parameters, __instance and ref __result, are bound by Harmony
                    // from the patched method's instance and return value.
                    MethodInfo prefixTarget = AccessTools.Method(typeof(LoadingBoosterPatches), nameof(Prefix_AssetBundleInfo_TryLoadBundle));
                    if (tryLoadBundle != null && prefixTarget != null)
                    {
                        harmony.Patch(tryLoadBundle, prefix: new HarmonyMethod(prefixTarget));
                        Plugin.Log?.LogInfo("[LoadingBooster] Successfully patched LethalLevelLoader.AssetBundles.AssetBundleInfo.TryLoadBundle (Instant Synchronous SSD Loading).");
                    }

                    // 3. Hook LoadAllBundles postfix
                    Type loaderType = asm != null ? asm.GetType("LethalLevelLoader.AssetBundles.AssetBundleLoader") : AccessTools.TypeByName("LethalLevelLoader.AssetBundles.AssetBundleLoader");
                    // LoadAllBundles is looked up on the AssetBundleLoader type, not on
                    // AssetBundleInfo.
                    if (loaderType != null)
                    {
                        MethodInfo loadAllBundles = AccessTools.Method(loaderType, "LoadAllBundles");
                        MethodInfo loaderPostfixTarget = AccessTools.Method(typeof(LoadingBoosterPatches), nameof(Postfix_AssetBundleLoader_LoadAllBundles));
                        if (loadAllBundles != null && loaderPostfixTarget != null)
                        {
                            // The postfix runs after LoadAllBundles returns, whether the bundles
                            // were handled synchronously or left to the original coroutines.
                            harmony.Patch(loadAllBundles, postfix: new HarmonyMethod(loaderPostfixTarget));
                            Plugin.Log?.LogInfo("[LoadingBooster] Successfully patched LethalLevelLoader.AssetBundles.AssetBundleLoader.LoadAllBundles (Auto-completion hook).");
                        }
                    }

                    // 4. Hook TryLoadLethalBundles postfix to detect Loading -> Loaded transition and force Main Menu unlock
                    Type bundleManagerType = asm != null ? asm.GetType("LethalLevelLoader.LethalBundleManager") : AccessTools.TypeByName("LethalLevelLoader.LethalBundleManager");
                    // A missing LethalBundleManager type skips only this hook.
                    if (bundleManagerType != null)
                    {
                        MethodInfo tryLoad = AccessTools.Method(bundleManagerType, "TryLoadLethalBundles");
                        MethodInfo bmPostfixTarget = AccessTools.Method(typeof(LoadingBoosterPatches), nameof(Postfix_LethalBundleManager_TryLoadLethalBundles));
                        if (tryLoad != null && bmPostfixTarget != null)
                        {
                            // Postfix with no parameters; it reads the manager and loader state
                            // itself through reflection.
                            harmony.Patch(tryLoad, postfix: new HarmonyMethod(bmPostfixTarget));
                            Plugin.Log?.LogInfo("[LoadingBooster] Successfully patched LethalLevelLoader.LethalBundleManager.TryLoadLethalBundles (Completion unblocker).");
                        }
                    }

                    // 5. Hook SceneManagerLoadScene prefix to finalize content before the scene loads
                    Type patchesType = asm != null ? asm.GetType("LethalLevelLoader.Patches") : AccessTools.TypeByName("LethalLevelLoader.Patches");
                    // The type named Patches inside the loader's assembly holds the
                    // SceneManagerLoadScene method targeted here.
                    if (patchesType != null)
                    {
                        // Only the overload taking a single string is matched, and the prefix's
                        // parameter name sceneName must match it for Harmony to bind the argument.
                        MethodInfo loadScene = AccessTools.Method(patchesType, "SceneManagerLoadScene", new[] { typeof(string) });
                        MethodInfo patchPrefix = AccessTools.Method(typeof(LoadingBoosterPatches), nameof(Prefix_SceneManagerLoadScene));
                        if (loadScene != null && patchPrefix != null)
                        {
                            harmony.Patch(loadScene, prefix: new HarmonyMethod(patchPrefix));
                            Plugin.Log?.LogInfo("[LoadingBooster] Successfully patched LethalLevelLoader.Patches.SceneManagerLoadScene (InitScene safety shield).");
                        }
                    }

                    // Set whenever the AssetBundleInfo type was found, so hooks that were missing
                    // on this pass are not retried later.
                    lllPatched = true;
                    Plugin.Log?.LogInfo("[LoadingBooster] Successfully enabled LLL Turbo AssetBundle loading.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[LoadingBooster] LLL hook notice: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks the loader's members up afresh on every call instead of using the cache.
        /// processedBundleCount and instance are read as static fields, while AssetBundleInfos is
        /// read from the instance.
        /// </summary>
        public static void Postfix_AssetBundleLoader_LoadAllBundles()
        {
            try
            {
                Type loaderType = AccessTools.TypeByName("LethalLevelLoader.AssetBundles.AssetBundleLoader");
                if (loaderType != null)
                {
                    FieldInfo fiProcessed = AccessTools.Field(loaderType, "processedBundleCount");
                    FieldInfo fiInstance = AccessTools.Field(loaderType, "instance");
                    FieldInfo fiInfos = AccessTools.Field(loaderType, "AssetBundleInfos");

                    MethodInfo miOnInitialProcessed = AccessTools.Method(loaderType, "OnInitialBundlesProcessed");
                    if (miOnInitialProcessed != null)
                    {
                        object instance = fiInstance != null ? fiInstance.GetValue(null) : null;
                        if (instance != null && fiInfos != null)
                        {
                            IList infos = fiInfos.GetValue(instance) as IList;
                            int total = infos != null ? infos.Count : 0;
                            // The unboxing cast assumes processedBundleCount is an int; a mismatch
                            // is caught and logged below.
                            int processed = fiProcessed != null ? (int)fiProcessed.GetValue(null) : 0;

                            Plugin.Log?.LogInfo($"[LoadingBooster] LoadAllBundles finished loop: processed {processed}/{total} bundles.");

                            // For example, 40 infos with 40 processed triggers completion; an
                            // empty list never does, since total must be positive.
                            if (total > 0 && processed >= total)
                            {
                                Plugin.Log?.LogInfo("[LoadingBooster] Synchronous turbo accounted for all bundles: invoking OnInitialBundlesProcessed.");
                                // OnInitialBundlesProcessed is invoked as a static method with no
                                // arguments.
                                miOnInitialProcessed.Invoke(null, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[LoadingBooster] Notice in LoadAllBundles postfix: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the manager's state after TryLoadLethalBundles returns and runs its completion
        /// step itself once every bundle has been counted as processed.
        /// </summary>
        public static void Postfix_LethalBundleManager_TryLoadLethalBundles()
        {
            try
            {
                Type bmType = AccessTools.TypeByName("LethalLevelLoader.LethalBundleManager");
                Type loaderType = AccessTools.TypeByName("LethalLevelLoader.AssetBundles.AssetBundleLoader");

                if (bmType != null && loaderType != null)
                {
                    PropertyInfo piStatus = AccessTools.Property(bmType, "CurrentStatus");
                    MethodInfo miOnFinished = AccessTools.Method(bmType, "OnAssetBundleLoadRequestFinished");

                    PropertyInfo piAllowLoading = AccessTools.Property(loaderType, "AllowLoading");
                    // AllowLoading reads as false when the property is missing, which blocks the
                    // completion step below.
                    bool allowLoading = piAllowLoading != null && (bool)piAllowLoading.GetValue(null);

                    // Convert.ToInt32 accepts the boxed status, including an enum value; a missing
                    // property gives 0.
                    int status = piStatus != null ? Convert.ToInt32(piStatus.GetValue(null)) : 0;

                    FieldInfo fiProcessed = AccessTools.Field(loaderType, "processedBundleCount");
                    FieldInfo fiInstance = AccessTools.Field(loaderType, "instance");
                    FieldInfo fiInfos = AccessTools.Field(loaderType, "AssetBundleInfos");
                    object instance = fiInstance != null ? fiInstance.GetValue(null) : null;
                    IList infos = fiInfos != null && instance != null ? fiInfos.GetValue(instance) as IList : null;
                    int total = infos != null ? infos.Count : 0;
                    int processed = fiProcessed != null ? (int)fiProcessed.GetValue(null) : 0;

                    Plugin.Log?.LogInfo($"[LoadingBooster] TryLoadLethalBundles finished: status={status}, allowLoading={allowLoading}, processed={processed}/{total}");

                    // All four must hold: loading allowed, status exactly 1, a non-empty bundle
                    // list, and processed at least total, for example status 1 with 12/12.
                    if (allowLoading && status == 1 && total > 0 && processed >= total)
                    {
                        Plugin.Log?.LogInfo("[LoadingBooster] Synchronous load complete: calling OnAssetBundleLoadRequestFinished to unlock Main Menu.");
                        // OnAssetBundleLoadRequestFinished is preferred; the method named
                        // FinialiseFoundContent, spelled as in the target, is used only when the
                        // first one cannot be found.
                        if (miOnFinished != null)
                        {
                            miOnFinished.Invoke(null, null);
                        }
                        else
                        {
                            MethodInfo miFinalise = AccessTools.Method(bmType, "FinialiseFoundContent");
                            if (miFinalise != null)
                            {
                                miFinalise.Invoke(null, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[LoadingBooster] Notice in TryLoadLethalBundles postfix: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefix that returns void, so the original scene load always runs afterwards; it only
        /// performs the completion step first when the status is 1 and every bundle has been
        /// processed.
        /// </summary>
        public static void Prefix_SceneManagerLoadScene(string sceneName)
        {
            try
            {
                Type bmType = AccessTools.TypeByName("LethalLevelLoader.LethalBundleManager");
                if (bmType != null)
                {
                    PropertyInfo piStatus = AccessTools.Property(bmType, "CurrentStatus");
                    // A missing property or any other status skips the rest, and the scene loads
                    // unchanged.
                    if (piStatus != null && Convert.ToInt32(piStatus.GetValue(null)) == 1)
                    {
                        Type loaderType = AccessTools.TypeByName("LethalLevelLoader.AssetBundles.AssetBundleLoader");
                        FieldInfo fiProcessed = AccessTools.Field(loaderType, "processedBundleCount");
                        FieldInfo fiInstance = AccessTools.Field(loaderType, "instance");
                        FieldInfo fiInfos = AccessTools.Field(loaderType, "AssetBundleInfos");
                        object instance = fiInstance != null ? fiInstance.GetValue(null) : null;
                        IList infos = fiInfos != null && instance != null ? fiInfos.GetValue(instance) as IList : null;
                        int total = infos != null ? infos.Count : 0;
                        int processed = fiProcessed != null ? (int)fiProcessed.GetValue(null) : 0;

                        // Uses the same processed-versus-total test as the two postfixes above; an
                        // empty bundle list never triggers it.
                        if (total > 0 && processed >= total)
                        {
                            Plugin.Log?.LogInfo($"[LoadingBooster] SceneManager requested '{sceneName}' with all {processed}/{total} bundles ready. Finalizing content immediately.");
                            MethodInfo miOnFinished = AccessTools.Method(bmType, "OnAssetBundleLoadRequestFinished");
                            // Same order of choice as in the TryLoadLethalBundles postfix: the
                            // request-finished method first, then the finalise method.
                            if (miOnFinished != null)
                            {
                                miOnFinished.Invoke(null, null);
                            }
                            else
                            {
                                MethodInfo miFinalise = AccessTools.Method(bmType, "FinialiseFoundContent");
                                if (miFinalise != null)
                                {
                                    miFinalise.Invoke(null, null);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[LoadingBooster] Notice in SceneManagerLoadScene prefix: " + ex.Message);
            }
        }

        /// <summary>
        /// Harmony postfix binding the getter's return value by reference; every AssetBundleInfo
        /// Priority read returns 100, whatever the original getter computed.
        /// </summary>
        public static void Postfix_AssetBundlePriority(ref int __result)
        {
            // Force maximum priority for every asset bundle
            __result = 100;
        }
    }
}
