using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// Dynamic quota deadline days, and ship-room scrap kept through a team wipe.
    /// </summary>
    [HarmonyPatch]
    public static class QuotaAndScrapPatches
    {
        private static bool loggedQuotaHeartbeat = false;
        private static bool loggedScrapHeartbeat = false;

        // Each protected item gets a per-item copy of its Item with isScrap off for the length of
        // the original; other items of the same Item keep the shared one.
        private static readonly List<KeyValuePair<GrabbableObject, Item>> protectedShipScrap = new List<KeyValuePair<GrabbableObject, Item>>();

        /// <summary>
        /// The ClientRpc runs on the host and on every client with the same quota values, so a
        /// roll seeded from them gives every peer the host's number of days.
        /// </summary>
        [HarmonyPatch(typeof(TimeOfDay), "SyncNewProfitQuotaClientRpc")]
        [HarmonyPostfix]
        public static void TimeOfDay_SyncNewProfitQuotaClientRpc_Postfix(TimeOfDay __instance, int newProfitQuota, int fulfilledQuota)
        {
            try
            {
                if (!Configuration.EnableDynamicQuotaDays.Value || __instance == null) return;

                int minDays = Mathf.Clamp(Configuration.MinQuotaDays.Value, 1, 30);
                int maxDays = Mathf.Clamp(Configuration.MaxQuotaDays.Value, minDays, 30);
                System.Random rng = new System.Random(newProfitQuota * 397 + fulfilledQuota);
                int days = rng.Next(minDays, maxDays + 1);

                __instance.quotaVariables.deadlineDaysAmount = days;
                __instance.timeUntilDeadline = __instance.totalTime * days;
                __instance.daysUntilDeadline = days;

                if (!loggedQuotaHeartbeat)
                {
                    loggedQuotaHeartbeat = true;
                    Plugin.Log?.LogInfo("[QuotaDays] Heartbeat: Dynamic quota deadline days active.");
                }
                Plugin.Log?.LogInfo($"[QuotaDays] New quota {newProfitQuota}: deadline in {days} day(s) (range {minDays}-{maxDays}).");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[QuotaDays] SyncNewProfitQuotaClientRpc postfix error: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs after ModpackFixes' locker prefix (Priority.First), so items it already protects
        /// read as non-scrap here and are left to it.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
        [HarmonyPrefix]
        public static void RoundManager_DespawnPropsAtEndOfRound_Prefix(bool despawnAllItems)
        {
            protectedShipScrap.Clear();
            try
            {
                // Being fired despawns everything, so only a normal end of round is protected.
                if (!Configuration.PreserveShipScrapOnSquadWipe.Value || despawnAllItems) return;
                if (StartOfRound.Instance == null || !StartOfRound.Instance.allPlayersDead) return;

                foreach (GrabbableObject item in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                {
                    if (item == null || item.deactivated || item.isHeld || !item.isInShipRoom) continue;
                    if (item.itemProperties == null || !item.itemProperties.isScrap) continue;

                    Item shared = item.itemProperties;
                    Item copy = UnityEngine.Object.Instantiate(shared);
                    copy.isScrap = false;
                    item.itemProperties = copy;
                    protectedShipScrap.Add(new KeyValuePair<GrabbableObject, Item>(item, shared));
                }

                if (!loggedScrapHeartbeat)
                {
                    loggedScrapHeartbeat = true;
                    Plugin.Log?.LogInfo("[ShipScrap] Heartbeat: Ship scrap team-wipe protection active.");
                }
                Plugin.Log?.LogInfo($"[ShipScrap] Protected {protectedShipScrap.Count} scrap item(s) in the ship room from the team-wipe despawn.");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[ShipScrap] DespawnPropsAtEndOfRound prefix error: {ex.Message}");
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
        [HarmonyPostfix]
        public static void RoundManager_DespawnPropsAtEndOfRound_Postfix()
        {
            try
            {
                foreach (KeyValuePair<GrabbableObject, Item> entry in protectedShipScrap)
                {
                    if (entry.Key == null) continue;
                    UnityEngine.Object.Destroy(entry.Key.itemProperties);
                    entry.Key.itemProperties = entry.Value;
                    entry.Key.scrapPersistedThroughRounds = true;
                }
            }
            catch { }
            finally
            {
                protectedShipScrap.Clear();
            }
        }
    }
}
