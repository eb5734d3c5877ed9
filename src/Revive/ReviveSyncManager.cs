/*
 * Carries out a CPR revive on the local client and relays it to other clients through the chat
 * channel. The reviving client runs ExecuteRevive directly, then sends a tagged chat line. A
 * client that reads that line through CheckAndInterceptNetworkRevive parses it and runs the same
 * ExecuteRevive. ExecuteRevive restores the dead player's flags, health, position, model, animator
 * and HUD, updates the round's living count and removes the leftover corpse through
 * CleanupDeadBody. Every step is wrapped so that a failure is logged rather than thrown into the
 * caller.
 */
using HarmonyLib;
using System;
using Unity.Netcode;
using UnityEngine;
using GameNetcodeStuff;

namespace DungeonSizeLimiter.Revive
{
    public static class ReviveSyncManager
    {
        /// <summary>
        /// Any chat line starting with this prefix is treated as a revive event and not as ordinary
        /// text.
        /// </summary>
        private const string REVIVE_MESSAGE_TAG = "DSL_REVIVE_EVENT:";

        public static void BroadcastRevive(int targetPlayerId, Vector3 revivePosition, string reviverName)
        {
            // Runs locally before sending, so the reviver sees the result even if the chat send
            // fails or HUDManager is missing. If this client later handles its own chat line,
            // ExecuteRevive returns early because the target is no longer dead.
            ExecuteRevive(targetPlayerId, revivePosition, reviverName);

            try
            {
                if (HUDManager.Instance != null)
                {
                    // Invariant culture keeps '.' as the decimal mark so the receiver's invariant
                    // parse matches. For example, player 2 at (1.234, -3, 10.256) revived by
                    // "Medic" gives the tag followed by "2:1.23:-3.00:10.26:Medic", so coordinates
                    // reach other clients rounded to two decimals.
                    string payload = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}:{2:F2}:{3:F2}:{4:F2}:{5}", REVIVE_MESSAGE_TAG, targetPlayerId, revivePosition.x, revivePosition.y, revivePosition.z, reviverName);
                    HUDManager.Instance.AddTextToChatOnServer(payload, -1);
                }
            }
            catch (Exception ex)
            {
                // Only the relay is lost here; the local revive has already happened.
                Plugin.Log?.LogWarning($"[ReviveSync] Error sending chat network payload: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only when the line carried the tag and was parsed and handed to
        /// ExecuteRevive. A tagged line that is too short or fails to parse returns false as well,
        /// so the caller cannot tell it apart from ordinary chat.
        /// </summary>
        public static bool CheckAndInterceptNetworkRevive(string chatMessage)
        {
            if (string.IsNullOrEmpty(chatMessage) || !chatMessage.StartsWith(REVIVE_MESSAGE_TAG))
            {
                return false;
            }

            try
            {
                string payload = chatMessage.Substring(REVIVE_MESSAGE_TAG.Length);
                // The name comes last and may hold colons itself.
                string[] parts = payload.Split(new[] { ':' }, 5);
                // With a split limit of 5, fewer than four colons after the tag gives fewer parts,
                // and the message is not handled.
                if (parts.Length >= 5)
                {
                    // The id is parsed with the current culture; parse errors drop to the catch
                    // below and return false.
                    int targetId = int.Parse(parts[0]);
                    float x = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                    float y = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                    float z = float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                    string reviverName = parts[4];

                    Vector3 position = new Vector3(x, y, z);
                    // Returns true even if ExecuteRevive then exits early, for example because the
                    // target is already alive.
                    ExecuteRevive(targetId, position, reviverName);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[ReviveSync] Error parsing revive payload: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Precondition: the target index must be in range and that player must still be dead;
        /// otherwise nothing changes. This early exit is what makes a repeated call for the same
        /// player harmless. The steps run in the order shown, and any exception stops the remaining
        /// steps and is logged.
        /// </summary>
        public static void ExecuteRevive(int targetPlayerId, Vector3 revivePosition, string reviverName)
        {
            try
            {
                if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return;
                if (targetPlayerId < 0 || targetPlayerId >= StartOfRound.Instance.allPlayerScripts.Length) return;

                PlayerControllerB target = StartOfRound.Instance.allPlayerScripts[targetPlayerId];
                if (target == null || !target.isPlayerDead) return;

                Plugin.Log?.LogInfo($"[ReviveSync] Executing full revival on player #{targetPlayerId} ({target.playerUsername}) at {revivePosition}!");

                // 0. Cancel enemy grip animations
                if (target.inAnimationWithEnemy != null)
                {
                    try
                    {
                        // Must run before step 4 clears inAnimationWithEnemy, since that reference
                        // is the only way to reach the enemy holding the player.
                        if (target.inAnimationWithEnemy is CentipedeAI centipedeAI)
                        {
                            centipedeAI.CancelSpecialAnimationWithPlayer();
                        }
                        else if (target.inAnimationWithEnemy is MouthDogAI mouthDog)
                        {
                            mouthDog.StopKillAnimationServerRpc();
                        }
                        else
                        {
                            // Fallback reflection for custom modded enemies
                            var stopMethod = AccessTools.Method(target.inAnimationWithEnemy.GetType(), "StopKillAnimation");
                            stopMethod?.Invoke(target.inAnimationWithEnemy, null);
                        }
                    }
                    catch { }
                }

                // 1. Reset player blood objects and skins
                target.ResetPlayerBloodObjects(true);

                // 2. Revert flags and controller states
                target.isPlayerDead = false;
                // Together with the dead flag above, these return control and the normal camera to
                // the player.
                target.isPlayerControlled = true;
                target.isFreeCamera = false;

                // 3. Reset health and critical injury states
                target.health = 20;
                // The player comes back at 20 HP and marked critically injured, which matches the
                // "(20% HP)" text shown to the revived player.
                target.criticallyInjured = true;
                target.hasBeenCriticallyInjured = true;
                target.bleedingHeavily = false;

                // 4. Reset animations, climbing and controller flags
                target.isClimbingLadder = false;
                target.inSpecialInteractAnimation = false;
                // Clears every reference that could keep the player locked in an enemy, trigger or
                // vehicle animation after revival.
                target.inAnimationWithEnemy = null;
                target.enemyWaitingForBodyRagdoll = null;
                target.currentTriggerInAnimationWith = null;
                target.clampLooking = false;
                target.inVehicleAnimation = false;
                target.overridePoisonValue = false;
                target.disableMoveInput = false;
                target.disableLookInput = false;
                target.disableInteract = false;

                // Reset camera and rotation tilts (head, arms, torso lean)
                target.ResetZAndXRotation();

                if (target.thisController != null)
                {
                    // The controller is switched back on before the teleport below moves the
                    // player.
                    target.thisController.enabled = true;
                }
                // Cleared first so the dead-player position logic no longer sets where the player
                // is, then the teleport places them at the revive point.
                target.setPositionOfDeadPlayer = false;
                target.TeleportPlayer(revivePosition, false, 0f, false, true);

                // 5. Make player model and visor visible
                if (StartOfRound.Instance.allPlayerObjects != null && targetPlayerId < StartOfRound.Instance.allPlayerObjects.Length)
                {
                    GameObject playerObj = StartOfRound.Instance.allPlayerObjects[targetPlayerId];
                    if (playerObj != null)
                    {
                        // Indexed by the same id as allPlayerScripts; the bounds check guards
                        // against the two arrays differing in length.
                        target.DisablePlayerModel(playerObj, true, true);
                    }
                }

                // 6. Turn on helmet light spotlight if present
                if (target.helmetLight != null)
                {
                    target.helmetLight.enabled = true;
                }

                // 7. Reset Animator triggers and parameters
                if (target.playerBodyAnimator != null)
                {
                    // Leaves the dead pose and switches to the limping state that goes with the
                    // critically injured flag.
                    target.playerBodyAnimator.SetBool("cancelHolding", true);
                    target.playerBodyAnimator.SetBool("dead", false);
                    target.playerBodyAnimator.SetBool("Limp", true);
                }

                // 8. Reset GUI and client-side spectate states for owner client
                if (target.IsOwner)
                {
                    // Only the client that owns the revived player resets its own spectating, HUD
                    // and camera state; other clients only see a notice.
                    target.hasBegunSpectating = false;
                    target.spectatedPlayerScript = null;

                    if (HUDManager.Instance != null)
                    {
                        HUDManager.Instance.RemoveSpectateUI();
                        HUDManager.Instance.UpdateHealthUI(20, false);
                        HUDManager.Instance.SetCracksOnVisor(0f);

                        if (HUDManager.Instance.audioListenerLowPass != null)
                        {
                            HUDManager.Instance.audioListenerLowPass.enabled = false;
                        }

                        if (HUDManager.Instance.gameOverAnimator != null)
                        {
                            // Plays the game-over animator's "revive" trigger to take down the
                            // death overlay.
                            HUDManager.Instance.gameOverAnimator.SetTrigger("revive");
                        }

                        // The reviver name comes straight from the call or from the chat payload.
                        HUDManager.Instance.DisplayTip("REVIVED!", reviverName + " revived you with CPR! (20% HP)", false, false, "DSL_CPR");
                    }

                    // Switch back to player gameplay camera
                    if (target.gameplayCamera != null && StartOfRound.Instance != null)
                    {
                        StartOfRound.Instance.SwitchCamera(target.gameplayCamera);
                    }

                    // Taken out of game-over spectate mode after the camera is switched back to
                    // the player's own view.
                    StartOfRound.Instance?.SetSpectateCameraToGameOverMode(false, target);
                }
                else
                {
                    // For other players (non-owner), show a notification that someone got revived
                    if (HUDManager.Instance != null)
                    {
                        // Every other client shows a notice naming both players.
                        HUDManager.Instance.DisplayTip("TEAMMATE REVIVED", reviverName + " revived " + target.playerUsername + " with CPR!", false, false, "DSL_CPR");
                    }
                }

                // 9. Sync round StartOfRound living counts & spectating audio
                StartOfRound.Instance.allPlayersDead = false;
                // Capped at the connected count so a repeated revive cannot push it too high. For
                // example, 1 living of 4 connected becomes 2, but 4 of 4 stays 4.
                StartOfRound.Instance.livingPlayers = Mathf.Min(StartOfRound.Instance.livingPlayers + 1, StartOfRound.Instance.connectedPlayersAmount);
                try
                {
                    // Errors here are swallowed so the corpse cleanup and noise still run.
                    StartOfRound.Instance.UpdatePlayerVoiceEffects();
                }
                catch { }

                // 10. Destroy dead body ragdoll (so there are not two bodies, handling grabbed/held bodies)
                CleanupDeadBody(targetPlayerId);

                // 11. Play revival noise
                if (target.movementAudio != null)
                {
                    // The noise is made at the revive point with range 20 and loudness 0.9, and
                    // only when the player has a movementAudio source.
                    RoundManager.Instance?.PlayAudibleNoise(revivePosition, 20f, 0.9f, 0, false, 0);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[ReviveSync] Error during ExecuteRevive: {ex}");
            }
        }

        /// <summary>
        /// Removes the corpse in two passes: first through the player's own deadBody reference,
        /// then by searching every DeadBodyInfo, including inactive ones, for a matching
        /// playerObjectId.
        /// </summary>
        private static void CleanupDeadBody(int playerObjectId)
        {
            try
            {
                // 1. Direct cleanup on the PlayerControllerB reference we just revived
                if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null &&
                    playerObjectId >= 0 && playerObjectId < StartOfRound.Instance.allPlayerScripts.Length)
                {
                    var playerScript = StartOfRound.Instance.allPlayerScripts[playerObjectId];
                    if (playerScript != null && playerScript.deadBody != null)
                    {
                        try
                        {
                            if (playerScript.deadBody.grabBodyObject != null)
                            {
                                // If someone is carrying the body, they drop everything they hold,
                                // not just the body, so nothing keeps a reference to it.
                                if (playerScript.deadBody.grabBodyObject.isHeld && playerScript.deadBody.grabBodyObject.playerHeldBy != null)
                                {
                                    playerScript.deadBody.grabBodyObject.playerHeldBy.DropAllHeldItems(true, false, false, false, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
                                }

                                // Only the server may despawn a network object. Clients skip this
                                // and only destroy their local copy below.
                                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer &&
                                    playerScript.deadBody.grabBodyObject.NetworkObject != null &&
                                    playerScript.deadBody.grabBodyObject.NetworkObject.IsSpawned)
                                {
                                    playerScript.deadBody.grabBodyObject.NetworkObject.Despawn(true);
                                }
                                UnityEngine.Object.Destroy(playerScript.deadBody.grabBodyObject.gameObject);
                            }
                            // The ragdoll is destroyed after its grabbable object.
                            UnityEngine.Object.Destroy(playerScript.deadBody.gameObject);
                        }
                        catch { }
                        // Cleared even if destroying threw, so the revived player no longer points
                        // at a corpse.
                        playerScript.deadBody = null;
                    }
                }

                // 2. Fallback for any other DeadBodyInfo objects matching playerObjectId
                var bodies = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>(true);
                foreach (var body in bodies)
                {
                    // A match here catches bodies that were not linked to the player's deadBody
                    // field.
                    if (body != null && body.playerObjectId == playerObjectId)
                    {
                        if (body.grabBodyObject != null)
                        {
                            if (body.grabBodyObject.isHeld && body.grabBodyObject.playerHeldBy != null)
                            {
                                body.grabBodyObject.playerHeldBy.DropAllHeldItems(true, false, false, false, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero);
                            }

                            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer &&
                                body.grabBodyObject.NetworkObject != null &&
                                body.grabBodyObject.NetworkObject.IsSpawned)
                            {
                                body.grabBodyObject.NetworkObject.Despawn(true);
                            }
                            UnityEngine.Object.Destroy(body.grabBodyObject.gameObject);
                        }
                        UnityEngine.Object.Destroy(body.gameObject);
                        // Logged once for each body matched in this pass.
                        Plugin.Log?.LogInfo($"[ReviveSync] Cleaned up dead body ragdoll for player #{playerObjectId}.");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves the revive itself in place; only the corpse may remain.
                Plugin.Log?.LogWarning($"[ReviveSync] Error cleaning up dead body: {ex.Message}");
            }
        }
    }
}
