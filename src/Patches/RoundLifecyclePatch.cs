/*
 * Hooks the game's round lifecycle with Harmony postfixes and one prefix. When a level loads,
 * background asset loading is raised to high priority, and it drops back to normal when the doors
 * open or the ship leaves. While the host waits for clients to report finished floor generation, a
 * per-frame watchdog fills in the missing acknowledgments. It also hides a loading overlay that
 * stays up after landing and forwards level-loaded and reset events to the moon event, entrance
 * radar and ghost voice managers. The static generationAckTimer is shared by these hooks and
 * zeroed at level load, game start, ship departure and whenever no wait is in progress.
 * TryUnpatchBrokenSnowyLib is not a patch, so the plugin has to call it with its own Harmony
 * instance.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using DungeonSizeLimiter.Radar;
using DungeonSizeLimiter.Events;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class RoundLifecyclePatch
    {
        /// <summary>
        /// Static and never cleared in the code shown, so the heartbeat is logged once per process
        /// rather than once per level.
        /// </summary>
        private static bool hasLoggedLoadingOptimizationHeartbeat = false;
        /// <summary>
        /// Seconds the host has spent with the dungeon generated but not yet marked finished for
        /// all players, summed from Time.deltaTime in the Update postfix.
        /// </summary>
        private static float generationAckTimer = 0f;

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        [HarmonyPrefix]
        public static void LoadNewLevel_Prefix()
        {
            try
            {
                // Reset generation watchdog timer on every new level transition
                generationAckTimer = 0f;

                // Elevate background asset loading thread priority to High (4)
                Application.backgroundLoadingPriority = ThreadPriority.High;
                // Only the first load logs. Later loads still set the priority but stay quiet.
                if (!hasLoggedLoadingOptimizationHeartbeat)
                {
                    hasLoggedLoadingOptimizationHeartbeat = true;
                    Plugin.Log?.LogInfo("[FastLoading] Heartbeat: Background loading thread priority elevated to High for accelerated moon loading.");
                }
            }
            catch (Exception ex)
            {
                // The prefix returns void, so a failure here only logs and the original
                // LoadNewLevel still runs.
                Plugin.Log?.LogWarning("[FastLoading] Failed to set high thread loading priority: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(RoundManager), "Update")]
        [HarmonyPostfix]
        public static void RoundManager_Update_Postfix(RoundManager __instance)
        {
            try
            {
                // Guard clause: with no RoundManager instance there is nothing to check or update.
                if (__instance == null)
                {
                    return;
                }

                // Sync moon event background updates
                MoonEventManager.Update();

                // Host/Server Generation Ack Watchdog:
                // If any client crashed, stalled, or failed to send the 'playersFinishedGeneratingFloor' RPC,
                // the host can be trapped waiting for 'dungeonFinishedGeneratingForAllPlayers' to become true,
                // leaving everyone stuck on the atmosphere loading screen.
                // This watchdog auto-resolves network acknowledgment state after a 7s safety timeout,
                // or as soon as the ship has landed while acknowledgments are still missing.
                if (NetworkManager.Singleton != null && (NetworkManager.Singleton.IsServer || NetworkManager.Singleton.IsHost))
                {
                    // The timer only counts while generation is complete locally and the
                    // all-players flag is still false. The else branch zeroes it so each wait
                    // starts fresh.
                    if (__instance.dungeonCompletedGenerating && !__instance.dungeonFinishedGeneratingForAllPlayers)
                    {
                        generationAckTimer += Time.deltaTime;

                        // Defaults to 1 when GameNetworkManager is missing, so a lone host counts
                        // only itself.
                        int connectedPlayers = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.connectedPlayers : 1;
                        int ackedCount = __instance.playersFinishedGeneratingFloor != null ? __instance.playersFinishedGeneratingFloor.Count : 0;
                        bool shipLanded = StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded;

                        // Example: with 3 connected, 2 acked and the ship landed, this fires at
                        // once even at 0.5s. With the ship not landed it fires at 7.0s whatever
                        // the ack count is.
                        if (generationAckTimer >= 7.0f || (shipLanded && ackedCount < connectedPlayers))
                        {
                            // Captured before the reset so the log reports how long the wait
                            // actually took.
                            float waitedSeconds = generationAckTimer;
                            generationAckTimer = 0f;
                            Plugin.Log?.LogWarning($"[FloorGenWatchdog] Host waited {waitedSeconds:F1}s for client floor-generation acks ({ackedCount}/{connectedPlayers}). Auto-populating ack list to unblock game from atmosphere hang!");
                            if (__instance.playersFinishedGeneratingFloor != null)
                            {
                                if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                                {
                                    // Adds the client id of each player-controlled script not
                                    // already listed, so the real acks come first.
                                    for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                                    {
                                        var player = StartOfRound.Instance.allPlayerScripts[i];
                                        if (player != null && player.isPlayerControlled)
                                        {
                                            if (!__instance.playersFinishedGeneratingFloor.Contains(player.playerClientId))
                                            {
                                                __instance.playersFinishedGeneratingFloor.Add(player.playerClientId);
                                            }
                                        }
                                    }
                                }
                                // Pads the list until its count reaches connectedPlayers, using
                                // the current count as each new value. For example, 2 entries with
                                // 4 connected adds 2 and then 3. There is no Contains check here.
                                while (__instance.playersFinishedGeneratingFloor.Count < connectedPlayers)
                                {
                                    __instance.playersFinishedGeneratingFloor.Add((ulong)__instance.playersFinishedGeneratingFloor.Count);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Not waiting, or the flag already became true, so any partial count is
                        // dropped.
                        generationAckTimer = 0f;
                    }
                }

                // High-level client failsafe: if a client gets stuck on the loading screen but the ship has landed or dungeon is generated
                if (HUDManager.Instance != null && HUDManager.Instance.LoadingScreen != null)
                {
                    // Runs on every peer, not just the host, and only while the loading screen's
                    // IsLoading parameter is set.
                    if (HUDManager.Instance.LoadingScreen.GetBool("IsLoading"))
                    {
                        // The overlay is hidden if the dungeon is finished for all players, the
                        // ship has landed, or the ship doors are enabled. Any one of these is
                        // enough.
                        bool forceHide = false;
                        if (__instance.dungeonFinishedGeneratingForAllPlayers)
                        {
                            forceHide = true;
                        }
                        if (StartOfRound.Instance != null)
                        {
                            if (StartOfRound.Instance.shipHasLanded || StartOfRound.Instance.shipDoorsEnabled)
                            {
                                forceHide = true;
                            }
                        }

                        if (forceHide)
                        {
                            // Clears the same parameter that was read above and disables the
                            // loading text. The log line repeats each frame the condition holds
                            // and the overlay reappears.
                            HUDManager.Instance.LoadingScreen.SetBool("IsLoading", false);
                            if (HUDManager.Instance.loadingText != null)
                            {
                                HUDManager.Instance.loadingText.enabled = false;
                            }
                            Plugin.Log?.LogInfo("[FloorGenWatchdog] Cleared stuck 'ENTERING THE ATMOSPHERE...' screen overlay.");
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after the game finishes building the level, whether the build came from the
        /// watchdog's acks or the real ones.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingLevel")]
        [HarmonyPostfix]
        public static void FinishGeneratingLevel_Postfix()
        {
            // Prefers StartOfRound's current level and falls back to RoundManager's. Errors are
            // swallowed so the SnowyLib step below still runs.
            try
            {
                // Delegate loading to our safer, non-locking Event Manager
                MoonEventManager.OnLevelLoaded(StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : RoundManager.Instance?.currentLevel);
            }
            catch
            {
            }

            // Safely invoke SnowyLib.OnFinishGeneratingLevelAttribute if it is loaded,
            // acting as a safety net for its broken postfix on RoundManager.
            try
            {
                // Looked up by name, so there is no compile-time dependency on SnowyLib. When it
                // is not loaded the type is null and the step is skipped.
                Type attrType = AccessTools.TypeByName("SnowyLib.OnFinishGeneratingLevelAttribute");
                if (attrType != null)
                {
                    MethodInfo invokeMethod = AccessTools.Method(attrType, "OnFinishGeneratingLevel");
                    // Invoked as a static method with no arguments. A missing method yields null
                    // and nothing is called.
                    invokeMethod?.Invoke(null, null);
                }
            }
            catch (Exception innerEx)
            {
                Plugin.Log?.LogWarning($"[ModpackFixes] Safe SnowyLib completion invocation notice: {innerEx.Message}");
            }
        }

        /// <summary>
        /// Only sees postfixes already registered on FinishGeneratingLevel when it is called.
        /// Patches applied later are not inspected.
        /// </summary>
        public static void TryUnpatchBrokenSnowyLib(Harmony harmony)
        {
            try
            {
                // Dynamically search for the broken SnowyLib/Snowlance patch without hardcoding a parameter type
                // to avoid missing the target.
                MethodInfo finishMethod = AccessTools.Method(typeof(RoundManager), "FinishGeneratingLevel");
                // Nothing to inspect if the method cannot be resolved.
                if (finishMethod == null) return;

                var patchInfo = Harmony.GetPatchInfo(finishMethod);
                if (patchInfo != null && patchInfo.Postfixes != null)
                {
                    foreach (var patch in patchInfo.Postfixes)
                    {
                        if (patch.PatchMethod != null)
                        {
                            // An empty string stands in for a missing declaring type, so the name
                            // checks below simply fail.
                            string declName = patch.PatchMethod.DeclaringType != null ? patch.PatchMethod.DeclaringType.FullName : "";
                            if (declName.Contains("SnowyLib") || declName.Contains("Snowlance"))
                            {
                                // Unpatch if it has an incorrect GrabbableObject parameter
                                var parameters = patch.PatchMethod.GetParameters();
                                bool hasInvalidParam = false;
                                foreach (var param in parameters)
                                {
                                    // A single parameter of type GrabbableObject is enough to mark
                                    // the postfix for removal.
                                    if (param.ParameterType == typeof(GrabbableObject))
                                    {
                                        hasInvalidParam = true;
                                        break;
                                    }
                                }

                                if (hasInvalidParam)
                                {
                                    // Removes only this postfix method from FinishGeneratingLevel
                                    // and leaves other patches on the method in place.
                                    harmony.Unpatch(finishMethod, patch.PatchMethod);
                                    Plugin.Log?.LogInfo($"[ModpackFixes] Successfully unpatched broken SnowyLib postfix ({declName}.{patch.PatchMethod.Name}) with invalid GrabbableObject parameter on RoundManager.");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any reflection or Harmony failure only logs, so plugin startup continues.
                Plugin.Log?.LogWarning($"[ModpackFixes] Notice while inspecting SnowyLib patches: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears per-round state when the ship departs so nothing carries into the next landing.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        [HarmonyPostfix]
        public static void ShipLeave_Postfix()
        {
            try
            {
                // Event state is reset and the ack timer zeroed before the radar check, so both
                // happen even with the radar disabled.
                MoonEventManager.ResetEvents();
                generationAckTimer = 0f;

                // Clear all dynamic entrances upon ship departure
                if (Configuration.EnableEntranceRadar.Value)
                {
                    // Entrances and the pulse trail are only touched when the entrance radar
                    // option is on.
                    EntranceManager.Clear();
                    PulseTrailRenderer.Instance?.StopPulse();
                }

                // Reset background asset loading thread priority back to Normal (2)
                Application.backgroundLoadingPriority = ThreadPriority.Normal;
            }
            catch { }
        }

        /// <summary>
        /// Runs when a round starts and resets state that LoadNewLevel does not.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.StartGame))]
        [HarmonyPostfix]
        public static void StartGame_Postfix()
        {
            try
            {
                generationAckTimer = 0f;
                // Called before the config check, so voice effects reset even when the radar is
                // off.
                DungeonSizeLimiter.Ghost.GhostManager.ResetAllPlayerVoiceEffectsCleanly();
                if (!Configuration.EnableEntranceRadar.Value)
                {
                    return;
                }

                // Clear dynamic entrances upon new game or level load
                EntranceManager.Clear();
                PulseTrailRenderer.Instance?.StopPulse();
            }
            catch { }
        }
        /// <summary>
        /// Last cleanup point once the doors open: it restores the loading priority, resets voice
        /// effects, hides the overlay and rebuilds the entrances.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "openingDoorsSequence")]
        [HarmonyPostfix]
        public static void OpeningDoors_Postfix()
        {
            try
            {
                // Ensure priority is reset to Normal (2) once loading finalizes and doors open
                Application.backgroundLoadingPriority = ThreadPriority.Normal;
                // Same reset as in StartGame, repeated so voice effects are cleared again at
                // landing.
                DungeonSizeLimiter.Ghost.GhostManager.ResetAllPlayerVoiceEffectsCleanly();

                // Safety: Clear any standard game loading screen overlays on players when doors open
                if (HUDManager.Instance != null && HUDManager.Instance.LoadingScreen != null)
                {
                    // Hidden without checking any condition, unlike the Update failsafe, since
                    // open doors mean loading is over.
                    HUDManager.Instance.LoadingScreen.SetBool("IsLoading", false);
                    if (HUDManager.Instance.loadingText != null)
                    {
                        HUDManager.Instance.loadingText.enabled = false;
                    }
                }

                if (!Configuration.EnableEntranceRadar.Value)
                {
                    return;
                }

                // With the level in place, entrances are rebuilt here after being cleared at game
                // start and ship departure.
                EntranceManager.RefreshEntrances();
            }
            catch { }
        }
    }
}
