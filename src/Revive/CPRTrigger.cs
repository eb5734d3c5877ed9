/*
 * Holds the eligibility checks and diagnostic logging for the CPR revive interaction. The
 * revivable checks log a one-time heartbeat the first time either is asked. Apart from a shared
 * flag that makes the heartbeat log only once, it keeps no per-round state. Only the player check
 * can refuse, and it refuses only when the player is missing or alive.
 */
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;

namespace DungeonSizeLimiter.Revive
{
    public static class CPRTrigger
    {
        /// <summary>
        /// Process-wide and never reset by ResetRoundTracking, so the heartbeat appears once per
        /// session.
        /// </summary>
        private static bool heartbeatLogged = false;

        public static void ResetRoundTracking()
        {
            Plugin.Log?.LogInfo("[CPRRevive] Diagnostic: CPR tracking active for round/orbit.");
        }

        public static bool HasAttemptedBody(int playerId)
        {
            return false;
        }

        public static void MarkAttemptUsed(int playerId)
        {
            Plugin.Log?.LogInfo($"[CPRRevive] CPR executed on player #{playerId}.");
        }

        /// <summary>
        /// A null player and a living player get the same reason text; any dead player passes with
        /// a null reason.
        /// </summary>
        public static bool IsPlayerRevivable(PlayerControllerB player, out string unrevivableReason)
        {
            EnsureHeartbeat();
            if (player == null || !player.isPlayerDead)
            {
                unrevivableReason = "Player is not dead";
                return false;
            }
            unrevivableReason = null;
            return true;
        }

        public static bool IsBodyRevivable(DeadBodyInfo body, out string unrevivableReason)
        {
            EnsureHeartbeat();
            unrevivableReason = null;
            return true;
        }

        /// <summary>
        /// The flag is set before logging, so repeated checks in one session add no further log
        /// lines.
        /// </summary>
        private static void EnsureHeartbeat()
        {
            if (!heartbeatLogged)
            {
                heartbeatLogged = true;
                Plugin.Log?.LogInfo("[CPRRevive] Diagnostic Heartbeat: Field CPR Revive interaction system active (Consumed player revival enabled).");
            }
        }
    }
}
