/*
 * Harmony prefixes on the player controller that change death and damage only while the round is
 * in its ship phase. Kill calls are cancelled and handed to RescueOrbitPlayer; damage from falls,
 * gravity, suffocation or unknown causes is dropped.
 */
using HarmonyLib;
using GameNetcodeStuff;

namespace DungeonSizeLimiter.Patches
{
    public static partial class ShipAndEnemyPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        [HarmonyPrefix]
        public static bool PlayerControllerB_KillPlayer_Orbit_Prefix(PlayerControllerB __instance)
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase)
            {
                RescueOrbitPlayer(__instance);
                // Returning false skips the original KillPlayer, so the player is not killed.
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        public static bool PlayerControllerB_DamagePlayer_Orbit_Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool fallDamage)
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase)
            {
                if (fallDamage || causeOfDeath == CauseOfDeath.Gravity || causeOfDeath == CauseOfDeath.Suffocation || causeOfDeath == CauseOfDeath.Unknown)
                {
                    // Other causes, such as enemy hits, still reach the original method.
                    return false;
                }
            }
            // Outside the ship phase, or before StartOfRound exists, damage behaves normally.
            return true;
        }
    }
}
