using DungeonSizeLimiter.Ghost;
using DungeonSizeLimiter.Inventory;
using DungeonSizeLimiter.Radar;
using HarmonyLib;
using UnityEngine;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class HUDScanPatch
    {
        /// <summary>
        /// Starts at -1 so the first scan is never blocked by the cooldown.
        /// </summary>
        private static float lastScanTime = -1f;
        private static bool loggedHeartbeat = false;

        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
        [HarmonyPostfix]
        public static void PlayerUpdate_Postfix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            try
            {
                if (!Configuration.EnableEntranceRadar.Value)
                {
                    return;
                }
                // Update runs on every player object. Only the owner (local player) drives pulse
                // rendering, so the pulse advances once per frame instead of once per player.
                if (__instance == null || !__instance.IsOwner)
                {
                    return;
                }

                if (!loggedHeartbeat && __instance.isPlayerControlled)
                {
                    loggedHeartbeat = true;
                    Plugin.Log?.LogInfo("[EntranceRadar] PlayerControllerB.Update hook verified active on local player!");
                }

                // Tick pulse rendering
                var renderer = PulseTrailRenderer.GetOrCreate();
                if (renderer != null)
                {
                    renderer.Tick(__instance);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[EntranceRadar] PlayerUpdate_Postfix error: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(HUDManager), "Update")]
        [HarmonyPostfix]
        public static void HUDUpdate_Postfix(HUDManager __instance)
        {
            try
            {
                if (!Configuration.EnableEntranceRadar.Value)
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }

                // Detect an active scan ping and trigger a pulse, at most once per cooldown
                var pingScanValue = Traverse.Create(__instance).Field("playerPingingScan").GetValue<float>();
                // playerPingingScan stays above zero for several frames after a ping, so the 0.45
                // s gap keeps one ping from firing a pulse every frame. For example, frames at
                // 10.0 s and 10.2 s give a single pulse; the next one can come after 10.45 s.
                if (pingScanValue > 0.05f && Time.time - lastScanTime > 0.45f)
                {
                    lastScanTime = Time.time;
                    Plugin.Log?.LogInfo("[EntranceRadar] HUDManager.playerPingingScan active -> triggering radar pulse!");
                    PulseTrailRenderer.GetOrCreate()?.TriggerPulse();
                }
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(HUDManager), "NodeIsNotVisible")]
        [HarmonyPrefix]
        public static bool NodeIsNotVisible_Prefix(HUDManager __instance, ScanNodeProperties node, ref bool __result)
        {
            if (!Configuration.EnableEntranceRadar.Value)
            {
                return true;
            }

            // While the pulse is expanding, keep the active entrance scan node visible.
            if (node != null && node == EntranceManager.ActiveScanNode && PulseTrailRenderer.Instance != null && PulseTrailRenderer.Instance.IsPulsing)
            {
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(HUDManager), "AssignNewNodes")]
        [HarmonyPostfix]
        public static void AssignNewNodes_Postfix(HUDManager __instance, GameNetcodeStuff.PlayerControllerB playerScript)
        {
            try
            {
                if (!Configuration.EnableEntranceRadar.Value)
                {
                    return;
                }

                // Inside the facility the entrance node is not injected, so the pulse only shows
                // the entrance when the player is outside.
                if (__instance == null || playerScript == null || playerScript.isInsideFactory)
                {
                    return;
                }

                // Inject our active entrance node while the pulse is expanding
                if (PulseTrailRenderer.Instance != null && PulseTrailRenderer.Instance.IsPulsing && EntranceManager.ActiveScanNode != null)
                {
                    var nodesOnScreen = Traverse.Create(__instance).Field("nodesOnScreen").GetValue<System.Collections.Generic.List<ScanNodeProperties>>();
                    // The Contains check keeps the node from being added again on repeated
                    // AssignNewNodes calls during one pulse.
                    if (nodesOnScreen != null && !nodesOnScreen.Contains(EntranceManager.ActiveScanNode))
                    {
                        nodesOnScreen.Add(EntranceManager.ActiveScanNode);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
