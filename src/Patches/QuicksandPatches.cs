/*
 * Removes non-water quicksand hazards from generated levels while the RemoveQuicksand setting is
 * on. Before outside hazards spawn, matching entries are filtered out of the level's spawn table
 * and rainy weather is briefly reported as None. The postfix restores the weather and scans the
 * scene. A second scan runs after level generation finishes. Any quicksand trigger that still
 * fires, including an optional Tartarus type patched by hand, destroys its own object instead of
 * running the game's code.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class QuicksandPatches
    {
        private static bool loggedHeartbeat = false;
        /// <summary>
        /// Holds the weather that the prefix replaced until the postfix puts it back. It is only
        /// written when the weather was Rainy.
        /// </summary>
        private static LevelWeatherType originalWeather = LevelWeatherType.None;
        /// <summary>
        /// Links the prefix to the postfix of the same SpawnOutsideHazards call, so the postfix
        /// restores weather only if the prefix changed it.
        /// </summary>
        private static bool weatherTemporarilySuppressed = false;

        private static void EnsureHeartbeat()
        {
            if (!loggedHeartbeat)
            {
                loggedHeartbeat = true;
                Plugin.Log?.LogInfo("[QuicksandRemover] Heartbeat: Quicksand & Mud removal system active.");
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnOutsideHazards))]
        [HarmonyPrefix]
        public static void Prefix_SpawnOutsideHazards(RoundManager __instance)
        {
            if (!Configuration.RemoveQuicksand.Value) return;
            EnsureHeartbeat();

            try
            {
                if (__instance != null && __instance.currentLevel != null && __instance.currentLevel.spawnableOutsideObjects != null)
                {
                    int originalCount = __instance.currentLevel.spawnableOutsideObjects.Length;
                    // Null entries and entries without a prefab are kept, and only recognised
                    // quicksand prefabs are dropped. For example, five entries with two quicksand
                    // prefabs leave an array of three, and the log reports 2.
                    var filteredList = __instance.currentLevel.spawnableOutsideObjects
                        .Where(o => o == null || o.spawnableObject == null || o.spawnableObject.prefabToSpawn == null || !IsQuicksandPrefab(o.spawnableObject.prefabToSpawn))
                        .ToArray();

                    // The array is replaced only when something was removed, so levels without
                    // quicksand keep their original spawn table.
                    if (filteredList.Length < originalCount)
                    {
                        Plugin.Log?.LogInfo($"[QuicksandRemover] Filtered {originalCount - filteredList.Length} quicksand outside hazard entry/entries from moon '{__instance.currentLevel.PlanetName}'.");
                        __instance.currentLevel.spawnableOutsideObjects = filteredList;
                    }
                }

                // Reporting the weather as None during spawning stops the rain-driven quicksand
                // pools from being created. The real value is saved first so the postfix can
                // restore it.
                if (TimeOfDay.Instance != null && TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Rainy)
                {
                    originalWeather = TimeOfDay.Instance.currentLevelWeather;
                    TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.None;
                    weatherTemporarilySuppressed = true;
                    Plugin.Log?.LogInfo("[QuicksandRemover] Suppressed rainy quicksand pool instantiation in SpawnOutsideHazards.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[QuicksandRemover] SpawnOutsideHazards Prefix caught: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnOutsideHazards))]
        [HarmonyPostfix]
        public static void Postfix_SpawnOutsideHazards(RoundManager __instance)
        {
            // Restoration does not depend on the config value, so weather changed by the prefix is
            // put back even if the setting is switched off in between.
            if (weatherTemporarilySuppressed)
            {
                if (TimeOfDay.Instance != null)
                {
                    TimeOfDay.Instance.currentLevelWeather = originalWeather;
                }
                weatherTemporarilySuppressed = false;
            }

            if (Configuration.RemoveQuicksand.Value)
            {
                PurgeAllQuicksandInScene("SpawnOutsideHazards_Postfix");
            }
        }

        /// <summary>
        /// A second scan after the whole level is built catches quicksand placed by paths other
        /// than SpawnOutsideHazards.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
        [HarmonyPostfix]
        public static void Postfix_FinishGeneratingLevel()
        {
            if (Configuration.RemoveQuicksand.Value)
            {
                PurgeAllQuicksandInScene("FinishGeneratingLevel_Postfix");
            }
        }

        [HarmonyPatch(typeof(QuicksandTrigger), nameof(QuicksandTrigger.OnTriggerStay))]
        [HarmonyPrefix]
        public static bool Prefix_QuicksandTrigger_OnTriggerStay(QuicksandTrigger __instance, Collider other)
        {
            if (!Configuration.RemoveQuicksand.Value) return true;
            // Water triggers are left to the original method, so only sinking hazards are
            // affected.
            if (__instance.isWater) return true;

            EnsureHeartbeat();

            try
            {
                // Stops an in-progress sink first, so the local player is not left in the sinking
                // state once the trigger disappears.
                if (__instance.sinkingLocalPlayer && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
                {
                    __instance.StopSinkingLocalPlayer(GameNetworkManager.Instance.localPlayerController);
                }
                // Destroy takes effect later in the frame, so deactivating first stops further
                // trigger callbacks from this object right away.
                __instance.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(__instance.gameObject);
            }
            catch {}
            // Returning false skips the game's OnTriggerStay, including when the try block failed.
            return false;
        }

        private static bool IsQuicksandPrefab(GameObject go)
        {
            if (go == null) return false;

            // Searches inactive children too, because the hazard component can sit below the
            // prefab root.
            QuicksandTrigger trigger = go.GetComponentInChildren<QuicksandTrigger>(true);
            // A trigger marked as water does not return true here, but the name checks below can
            // still match.
            if (trigger != null && !trigger.isWater)
            {
                return true;
            }

            string n = go.name;
            if (n.IndexOf("quicksand", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Case-insensitive substring match, so a name such as "MudPit" or "QuicksandLarge"
            // counts as a hazard.
            if (n.IndexOf("mud", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        public static void PurgeAllQuicksandInScene(string context)
        {
            try
            {
                int destroyed = 0;

                // The non-generic FindObjectsOfType overload returns only active objects, so
                // hazards that are already deactivated are skipped.
                QuicksandTrigger[] triggers = UnityEngine.Object.FindObjectsOfType<QuicksandTrigger>();
                if (triggers != null)
                {
                    for (int i = 0; i < triggers.Length; i++)
                    {
                        QuicksandTrigger t = triggers[i];
                        if (t != null && !t.isWater)
                        {
                            // Each destroyed trigger is counted, which the summary log below uses.
                            if (t.sinkingLocalPlayer && GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
                            {
                                t.StopSinkingLocalPlayer(GameNetworkManager.Instance.localPlayerController);
                            }
                            t.gameObject.SetActive(false);
                            UnityEngine.Object.Destroy(t.gameObject);
                            destroyed++;
                        }
                    }
                }

                // A separate try block keeps a failure in the optional Tartarus lookup from
                // skipping the summary log for the triggers already destroyed.
                try
                {
                    // The type is resolved by name because it belongs to another assembly that may
                    // not be loaded. When it is missing, this part does nothing.
                    Type tartarusQuicksandType = AccessTools.TypeByName("Tartarus.TartarusQuicksand");
                    if (tartarusQuicksandType != null)
                    {
                        var tQuick = UnityEngine.Object.FindObjectsOfType(tartarusQuicksandType);
                        if (tQuick != null)
                        {
                            foreach (var obj in tQuick)
                            {
                                // The results are typed as UnityEngine.Object, so only instances
                                // that are Components have a gameObject that can be destroyed.
                                Component comp = obj as Component;
                                if (comp != null && comp.gameObject != null)
                                {
                                    comp.gameObject.SetActive(false);
                                    UnityEngine.Object.Destroy(comp.gameObject);
                                    destroyed++;
                                }
                            }
                        }
                    }
                }
                catch {}

                // Logs only when something was removed, so repeated scans of clean levels write
                // nothing.
                if (destroyed > 0)
                {
                    Plugin.Log?.LogInfo($"[QuicksandRemover] ({context}) Successfully destroyed {destroyed} quicksand/mud hazard(s) from the map.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[QuicksandRemover] PurgeAllQuicksandInScene caught: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies the Tartarus prefix by hand through the given Harmony instance, since the target
        /// type can only be found at runtime. Nothing is patched when the type or either method is
        /// missing, and failures are logged as warnings.
        /// </summary>
        public static void TryApplyTartarusPatch(Harmony harmony)
        {
            try
            {
                Type tartarusQuicksandType = AccessTools.TypeByName("Tartarus.TartarusQuicksand");
                if (tartarusQuicksandType != null)
                {
                    MethodInfo original = AccessTools.Method(tartarusQuicksandType, "OnTriggerStay");
                    MethodInfo prefix = AccessTools.Method(typeof(QuicksandPatches), nameof(Prefix_TartarusQuicksand_OnTriggerStay));
                    if (original != null && prefix != null)
                    {
                        harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                        Plugin.Log?.LogInfo("[QuicksandRemover] Dynamically patched Tartarus.TartarusQuicksand to eliminate Tartarus quicksand traps.");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[QuicksandRemover] Tartarus dynamic patch notice: {ex.Message}");
            }
        }

        /// <summary>
        /// The instance is declared as Component so this prefix needs no compile-time reference to
        /// the Tartarus type. When the setting is off, it returns true and the original runs.
        /// </summary>
        public static bool Prefix_TartarusQuicksand_OnTriggerStay(Component __instance)
        {
            if (!Configuration.RemoveQuicksand.Value) return true;

            try
            {
                if (__instance != null && __instance.gameObject != null)
                {
                    __instance.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(__instance.gameObject);
                }
            }
            catch {}
            // Returning false skips the Tartarus trigger logic, so the hazard never acts on the
            // player in contact.
            return false;
        }
    }
}
