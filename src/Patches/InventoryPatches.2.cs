using DungeonSizeLimiter.Inventory;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class InventoryPatches
    {
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Awake")]
        [HarmonyPostfix]
        public static void PlayerControllerB_Awake_Postfix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            try
            {
                // Slots are added when each player object wakes, so extra inventory exists before
                // any item code reads it.
                SixSlotInventoryManager.EnsurePlayerSlots(__instance);
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        public static void StartOfRound_Start_Postfix(StartOfRound __instance)
        {
            try
            {
                if (__instance == null || __instance.allPlayerScripts == null)
                {
                    return;
                }
                // Catches player objects that already existed before the patch ran.
                // EnsurePlayerSlots is expected to be idempotent, because Awake has usually run
                // already.
                for (int i = 0; i < __instance.allPlayerScripts.Length; i++)
                {
                    var player = __instance.allPlayerScripts[i];
                    if (player != null)
                    {
                        SixSlotInventoryManager.EnsurePlayerSlots(player);
                    }
                }
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(HUDManager), "Start")]
        [HarmonyPostfix]
        public static void HUDManager_Start_Postfix(HUDManager __instance)
        {
            try
            {
                // Called from both Awake and Start, so ExtendHUDHotbar must tolerate being run
                // twice on the same HUD.
                SixSlotInventoryManager.ExtendHUDHotbar(__instance);
            }
            catch
            {
            }
        }

        [HarmonyPatch(typeof(HUDManager), "Awake")]
        [HarmonyPostfix]
        public static void HUDManager_Awake_Postfix(HUDManager __instance)
        {
            try
            {
                SixSlotInventoryManager.ExtendHUDHotbar(__instance);
            }
            catch
            {
            }
        }
    }
}
