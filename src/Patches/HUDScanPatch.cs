/*
 * Harmony patches drive an entrance radar pulse from the player and HUD update loops. The player's
 * Update postfix ticks a shared PulseTrailRenderer for the locally owned controller. The HUD's
 * Update postfix watches the game's private scan-ping value and starts a pulse, at most once per
 * 0.45 seconds. While a pulse runs, the entrance's active scan node is forced visible and added to
 * the HUD's on-screen node list. Every hook does nothing when the EnableEntranceRadar option is
 * off, and the three HUDManager hooks also leave the game's behavior alone while the local player
 * is inside the factory.
 */
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class HUDScanPatch
    {
        /// <summary>
        /// Starting at -1 lets the first ping pass the 0.45-second gap check whatever Time.time is.
        /// </summary>
        private static float lastScanTime = -1f;
        private static bool loggedHeartbeat = false;
        private static bool loggedScanHeartbeat = false;

        // 1. Update
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        public static void PlayerUpdate_Postfix(PlayerControllerB __instance)
        {
            try
            {
                if (!Configuration.EnableEntranceRadar.Value)
                    return;

                // Update runs on every player's controller, so IsOwner limits ticking to the
                // locally owned one.
                if (__instance == null || !__instance.IsOwner)
                    return;

                if (!loggedHeartbeat && __instance.isPlayerControlled)
                {
                    loggedHeartbeat = true;
                    Plugin.Log?.LogInfo("[EntranceRadar] PlayerControllerB.Update hook verified active on local player!");
                }

                var trail = Radar.PulseTrailRenderer.GetOrCreate();
                if (trail != null)
                {
                    trail.Tick(__instance);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[EntranceRadar] PlayerUpdate_Postfix error: {ex.Message}");
            }
        }

        // 2. HUD Update: Detect manual scan ping trigger
        [HarmonyPatch(typeof(HUDManager), "Update")]
        [HarmonyPostfix]
        public static void HUDUpdate_Postfix(HUDManager __instance)
        {
            try
            {
                if (!Configuration.EnableEntranceRadar.Value)
                    return;

                if (__instance == null)
                    return;

                var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (localPlayer != null && localPlayer.isInsideFactory)
                    return;

                // The field is read by reflection through Traverse on every frame; if it is
                // missing, the throw is swallowed by the empty catch and no pulse ever starts.
                float playerPingingScan = HarmonyLib.Traverse.Create(__instance).Field("playerPingingScan").GetValue<float>();
                
                // For example, with lastScanTime at 10.0, a ping seen at 10.3 is ignored and one
                // seen at 10.5 fires a pulse. The 0.05 threshold treats values near zero as no
                // ping.
                if (playerPingingScan > 0.05f && (Time.time - lastScanTime > 0.45f))
                {
                    lastScanTime = Time.time;

                    if (!loggedScanHeartbeat)
                    {
                        loggedScanHeartbeat = true;
                        Plugin.Log?.LogInfo("[EntranceRadar] Diagnostic Heartbeat: HUDManager scan ping trigger active and verified.");
                    }

                    var trail = Radar.PulseTrailRenderer.GetOrCreate();
                    if (trail != null)
                    {
                        trail.TriggerPulse();
                    }
                }
            }
            catch { }
        }

        // 3. NodeIsNotVisible suppression
        [HarmonyPatch(typeof(HUDManager), "NodeIsNotVisible")]
        [HarmonyPrefix]
        public static bool NodeIsNotVisible_Prefix(HUDManager __instance, ScanNodeProperties node, ref bool __result)
        {
            if (!Configuration.EnableEntranceRadar.Value)
                return true;

            var localPlayer = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (localPlayer != null && localPlayer.isInsideFactory)
                return true;

            // Only the entrance's active node, and only during a pulse, is affected. Returning
            // false with __result false skips the game's own check and reports the node as
            // visible.
            if (node != null &&
                node == Radar.EntranceManager.ActiveScanNode &&
                Radar.PulseTrailRenderer.Instance != null &&
                Radar.PulseTrailRenderer.Instance.IsPulsing)
            {
                __result = false;
                return false;
            }
            return true;
        }

        // 4. AssignNewNodes postfix
        [HarmonyPatch(typeof(HUDManager), "AssignNewNodes")]
        [HarmonyPostfix]
        public static void AssignNewNodes_Postfix(HUDManager __instance, PlayerControllerB playerScript)
        {
            try
            {
                if (!Configuration.EnableEntranceRadar.Value)
                    return;

                if (__instance == null || playerScript == null || playerScript.isInsideFactory)
                    return;

                if (Radar.PulseTrailRenderer.Instance != null &&
                    Radar.PulseTrailRenderer.Instance.IsPulsing &&
                    Radar.EntranceManager.ActiveScanNode != null)
                {
                    var nodesOnScreen = HarmonyLib.Traverse.Create(__instance).Field("nodesOnScreen").GetValue<List<ScanNodeProperties>>();
                    // The Contains check stops the node from being added twice when AssignNewNodes
                    // runs again during the same pulse.
                    if (nodesOnScreen != null && !nodesOnScreen.Contains(Radar.EntranceManager.ActiveScanNode))
                    {
                        nodesOnScreen.Add(Radar.EntranceManager.ActiveScanNode);
                    }
                }
            }
            catch { }
        }
    }
}
