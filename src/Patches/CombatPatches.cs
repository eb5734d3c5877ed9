using HarmonyLib;
using GameNetcodeStuff;
using DungeonSizeLimiter.Combat;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// Game-side patches for unarmed combat: while brawling, the left mouse button punches, so it
    /// does not also use the held item.
    /// </summary>
    [HarmonyPatch]
    public static class CombatPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
        [HarmonyPrefix]
        public static bool PlayerControllerB_ActivateItem_performed_Prefix(PlayerControllerB __instance)
        {
            if (__instance == null || !__instance.IsOwner) return true;
            return UnarmedCombatController.Instance == null || !UnarmedCombatController.Instance.IsBrawling;
        }
    }
}
