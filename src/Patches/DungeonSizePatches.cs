/*
 * Replaces or adjusts several game and library methods through Harmony patches. Assembly type
 * lookups are served from a shared per-assembly cache. Two finalizers turn null-reference
 * exceptions into quiet returns. Dungeon size is capped in two places: the round's map multiplier
 * before the floor is generated, and the generator's length multiplier before it runs. The
 * remaining patches filter Unity log messages and fix box colliders with negative size after the
 * floor is built.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using DunGen;
using BepInEx.Logging;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class DungeonSizePatches
    {
        /// <summary>
        /// Holds the type list for each assembly once it has been computed, including an empty
        /// array when loading failed. A failed assembly is therefore never scanned again. Access
        /// goes through a lock on the dictionary itself.
        /// </summary>
        private static readonly Dictionary<Assembly, Type[]> cachedAssemblyTypes =
            new Dictionary<Assembly, Type[]>();
        /// <summary>
        /// Makes sure the notice that the cache is active is logged only on the first cache miss.
        /// </summary>
        private static bool loggedCacheHeartbeat = false;

        /// <summary>
        /// Returning false stops the original AccessTools method from running, and __result becomes
        /// its answer.
        /// </summary>
        [HarmonyPatch(typeof(AccessTools), "GetTypesFromAssembly")]
        [HarmonyPrefix]
        public static bool AccessTools_GetTypesFromAssembly_Prefix(Assembly assembly, ref Type[] __result)
        {
            if (assembly == null)
            {
                __result = Type.EmptyTypes;
                return false;
            }

            // A null setting is treated as enabled. Only an explicit false hands the call back to
            // the original.
            if (Configuration.AccelerateStartupTypeCache != null && !Configuration.AccelerateStartupTypeCache.Value)
            {
                return true;
            }

            Type[] types;
            // The lock is released before GetTypes runs. Two threads can then both scan the same
            // assembly, and the second write simply overwrites the first.
            lock (cachedAssemblyTypes)
            {
                if (cachedAssemblyTypes.TryGetValue(assembly, out Type[] cached))
                {
                    __result = cached;
                    return false;
                }
            }

            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // Entries for types that could not be loaded are null here. Only the loaded types
                // are kept, so callers never see a null.
                Type[] loadedTypes = exception.Types;
                if (loadedTypes == null)
                {
                    types = Type.EmptyTypes;
                }
                else
                {
                    var filtered = new List<Type>(loadedTypes.Length);
                    for (int i = 0; i < loadedTypes.Length; i++)
                    {
                        if (loadedTypes[i] != null)
                        {
                            filtered.Add(loadedTypes[i]);
                        }
                    }
                    types = filtered.ToArray();
                }
            }
            catch
            {
                // Any other failure caches an empty array rather than rethrowing.
                types = Type.EmptyTypes;
            }

            lock (cachedAssemblyTypes)
            {
                cachedAssemblyTypes[assembly] = types;
            }

            if (!loggedCacheHeartbeat)
            {
                loggedCacheHeartbeat = true;
                Plugin.Log?.LogInfo("[DungeonSizeLimiter] Startup Type-Cache active (eliminated redundant ReflectionTypeLoadException scans across assemblies).");
            }

            __result = types;
            return false;
        }

        /// <summary>
        /// Swallows only NullReferenceException from LateUpdate. Every other exception is rethrown
        /// unchanged.
        /// </summary>
        [HarmonyPatch(typeof(ManualCameraRenderer), "LateUpdate")]
        [HarmonyFinalizer]
        public static Exception ManualCameraRenderer_LateUpdate_Finalizer(Exception __exception)
        {
            if (__exception is NullReferenceException)
            {
                return null;
            }
            return __exception;
        }

        /// <summary>
        /// On a null reference, the method reports that nothing is near the entrance instead of
        /// throwing.
        /// </summary>
        [HarmonyPatch(typeof(SpikeRoofTrap), "GetNearEntrance")]
        [HarmonyFinalizer]
        public static Exception SpikeRoofTrap_GetNearEntrance_Finalizer(Exception __exception, ref bool __result)
        {
            if (__exception is NullReferenceException)
            {
                __result = false;
                return null;
            }
            return __exception;
        }

        [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
        [HarmonyPrefix]
        public static void RoundManager_GenerateNewFloor_Prefix(RoundManager __instance)
        {
            try
            {
                if (__instance == null || __instance.currentLevel == null) return;

                // The factor is floored at 0.05, which keeps the division below from dividing by
                // zero or by a negative value.
                float factorySize = Mathf.Max(__instance.currentLevel.factorySizeMultiplier, 0.05f);
                float original = factorySize * __instance.mapSizeMultiplier;
                float maxMulti = Configuration.MaxDungeonSizeMultiplier.Value;

                // Example: factorySize 2.0 and mapSizeMultiplier 1.5 give 3.0. With a max of 2.0,
                // mapSizeMultiplier becomes 1.0, so the product is 2.0. Values at or under the max
                // are left unchanged.
                if (original > maxMulti)
                {
                    float originalMapMulti = __instance.mapSizeMultiplier;
                    __instance.mapSizeMultiplier = maxMulti / factorySize;

                    Plugin.Log?.LogInfo($"[DungeonSizeLimiter] Clamped {__instance.currentLevel.PlanetName} dungeon multiplier: {original:F2} -> {maxMulti:F2} (mapSizeMultiplier: {originalMapMulti:F2} -> {__instance.mapSizeMultiplier:F2})");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DungeonSizeLimiter] Error in GenerateNewFloor prefix: {ex}");
            }
        }

        [HarmonyPatch(typeof(DungeonGenerator), "Generate")]
        [HarmonyPrefix]
        public static void DunGen_Generate_Prefix(DungeonGenerator __instance)
        {
            try
            {
                if (__instance == null) return;

                float maxMulti = Configuration.MaxDungeonSizeMultiplier.Value;
                // Only lowers the multiplier. It is never raised to meet the max.
                if (__instance.LengthMultiplier > maxMulti)
                {
                    Plugin.Log?.LogInfo($"[DungeonSizeLimiter] Clamping DunGen.LengthMultiplier: {__instance.LengthMultiplier:F2} -> {maxMulti:F2}");
                    __instance.LengthMultiplier = maxMulti;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DungeonSizeLimiter] Error in DunGen Generate prefix: {ex}");
            }
        }

        /// <summary>
        /// Returning false drops the message before BepInEx's Unity log source processes it.
        /// </summary>
        [HarmonyPatch(typeof(UnityLogSource), "OnUnityLogMessageReceived")]
        [HarmonyPrefix]
        public static bool UnityLogSource_OnUnityLogMessageReceived_Prefix(string message, LogType type)
        {
            if (FilteredLogHandler.ShouldSuppressMessage(type, message))
            {
                return false; // Skip processing and logging of the message
            }
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), "GeneratedFloorPostProcessing")]
        [HarmonyPostfix]
        public static void RoundManager_GeneratedFloorPostProcessing_Postfix()
        {
            try
            {
                // The sanitizer is skipped entirely when the setting is off.
                if (!Configuration.SanitizeBoxColliders.Value) return;

                GameObject dungeonRoot = GameObject.Find("Systems/LevelGeneration/LevelGenerationRoot");
                if (dungeonRoot == null) return;

                // The true argument includes colliders on inactive objects.
                BoxCollider[] colliders = dungeonRoot.GetComponentsInChildren<BoxCollider>(true);
                if (colliders == null || colliders.Length == 0) return;

                int sanitized = 0;
                for (int i = 0; i < colliders.Length; i++)
                {
                    BoxCollider bc = colliders[i];
                    if (bc == null) continue;

                    Vector3 size = bc.size;
                    // Any negative component is replaced by its absolute value. Example: (-2, 1,
                    // 3) becomes (2, 1, 3) and counts as one sanitized collider.
                    if (size.x < 0f || size.y < 0f || size.z < 0f)
                    {
                        bc.size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                        sanitized++;
                    }
                }

                if (sanitized > 0)
                {
                    Plugin.Log?.LogInfo($"[DungeonSizeLimiter] Sanitized {sanitized} negative-scale BoxColliders in generated dungeon floor.");
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, as a warning, and floor generation continues.
                Plugin.Log?.LogWarning($"[DungeonSizeLimiter] PostProcessing sanitizer notice: {ex.Message}");
            }
        }
    }
}
