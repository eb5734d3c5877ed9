/*
 * Replicates a kick on an enemy across clients by carrying it over the game chat. BroadcastKick
 * applies the knockdown locally through ExecuteKickLocally, then sends a tagged, colon-separated
 * text payload through HUDManager's server chat call. On the receiving side,
 * CheckAndInterceptNetworkKick recognises the tag, drops the sender's own echo, resolves the enemy
 * by network object id through FindEnemyByNetworkId and applies the same knockdown.
 */
using System;
using System.Globalization;
using Unity.Netcode;
using UnityEngine;

namespace DungeonSizeLimiter.Combat
{
    public static class CombatSyncManager
    {
        /// <summary>
        /// Prefix that marks a chat line as a kick event. It ends in a colon, so stripping it
        /// leaves exactly the colon-separated fields.
        /// </summary>
        private const string KICK_MESSAGE_TAG = "DSL_KICK_EVENT:";
        /// <summary>
        /// Makes the activation message log only once per process, on the first kick.
        /// </summary>
        private static bool heartbeatLogged = false;

        /// <summary>
        /// Broadcasts or handles sync for the kick.
        /// </summary>
        public static void BroadcastKick(EnemyAI enemy, Vector3 pushDir, float force, float stunDuration)
        {
            if (enemy == null)
            {
                return;
            }

            if (!heartbeatLogged)
            {
                heartbeatLogged = true;
                Plugin.Log?.LogInfo("[CombatSync] Spartan Kick multiplayer synchronization active.");
            }

            // Execute locally first
            ExecuteKickLocally(enemy, pushDir, force, stunDuration);

            // Failures from here on are only logged, because the local knockdown has already been
            // applied.
            try
            {
                // Broadcast to others using HUDManager AddTextToChatOnServer with all components on single line
                ulong netId = 0;
                // Prefers the enemy's NetworkObject id, falls back to thisNetworkObject, and sends
                // 0 when neither exists.
                if (enemy.NetworkObject != null)
                {
                    netId = enemy.NetworkObjectId;
                }
                else if (enemy.thisNetworkObject != null)
                {
                    netId = enemy.thisNetworkObject.NetworkObjectId;
                }

                // Receivers compare this sender id to their own to spot the echo. With no
                // NetworkManager it is 0.
                ulong localId = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 0;
                // Seven fields follow the tag, joined by colons and formatted with invariant
                // culture so decimals use points and never add separators. Direction is rounded to
                // two decimals, force and stun to one. Example: client 1 kicking object 42 along
                // (0.5, 0, -0.866) with force 12 and stun 2 sends
                // DSL_KICK_EVENT:1:42:0.50:0.00:-0.87:12.0:2.0.
                string payload = string.Format(CultureInfo.InvariantCulture, "{0}{1}:{2}:{3:F2}:{4:F2}:{5:F2}:{6:F1}:{7:F1}", 
                    KICK_MESSAGE_TAG, localId, netId, pushDir.x, pushDir.y, pushDir.z, force, stunDuration);

                if (HUDManager.Instance != null)
                {
                    // The payload is sent only when a HUDManager exists; otherwise the kick stays
                    // local.
                    HUDManager.Instance.AddTextToChatOnServer(payload, -1);
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[CombatSync] Error broadcasting kick payload: {e.Message}");
            }
        }

        /// <summary>
        /// Intercepts and parses incoming chat payloads to execute remote kicks.
        /// </summary>
        public static bool CheckAndInterceptNetworkKick(string chatMessage)
        {
            if (string.IsNullOrEmpty(chatMessage) || !chatMessage.StartsWith(KICK_MESSAGE_TAG))
            {
                return false;
            }

            try
            {
                // Splitting on ':' yields [sender, target, x, y, z, force, stun]; any fields
                // beyond seven are ignored.
                string[] parts = chatMessage.Substring(KICK_MESSAGE_TAG.Length).Split(':');
                if (parts.Length >= 7)
                {
                    ulong senderId = ulong.Parse(parts[0], CultureInfo.InvariantCulture);
                    ulong targetNetId = ulong.Parse(parts[1], CultureInfo.InvariantCulture);
                    float px = float.Parse(parts[2], CultureInfo.InvariantCulture);
                    float py = float.Parse(parts[3], CultureInfo.InvariantCulture);
                    float pz = float.Parse(parts[4], CultureInfo.InvariantCulture);
                    float force = float.Parse(parts[5], CultureInfo.InvariantCulture);
                    float stunDuration = float.Parse(parts[6], CultureInfo.InvariantCulture);

                    ulong localId = NetworkManager.Singleton != null ? NetworkManager.Singleton.LocalClientId : 999999;
                    if (senderId == localId)
                    {
                        return true; // This client initiated the kick, safely intercept and ignore the echo
                    }

                    Vector3 pushDir = new Vector3(px, py, pz);
                    EnemyAI targetEnemy = FindEnemyByNetworkId(targetNetId);
                    if (targetEnemy != null)
                    {
                        // Only the server writes stunNormalizedTimer, and it does so before the
                        // local knockdown runs; clients apply just the knockdown.
                        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                        {
                            targetEnemy.stunNormalizedTimer = stunDuration;
                        }
                        ExecuteKickLocally(targetEnemy, pushDir, force, stunDuration);
                    }
                    // An unknown target still counts as handled, so the message is consumed even
                    // though nothing is kicked.
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[CombatSync] Error parsing kick network payload: {e.Message}");
            }

            return false;
        }

        /// <summary>
        /// Injects a knockdown component into an entity locally.
        /// </summary>
        public static void ExecuteKickLocally(EnemyAI enemy, Vector3 pushDir, float force, float stunDuration)
        {
            if (enemy == null)
            {
                return;
            }

            try
            {
                // Reuses the enemy's EnemyRagdollController or attaches one on the first kick, so
                // repeated kicks drive the same component.
                var controller = enemy.GetComponent<EnemyRagdollController>();
                if (controller == null)
                {
                    controller = enemy.gameObject.AddComponent<EnemyRagdollController>();
                }

                controller.TriggerKnockdown(pushDir, force, stunDuration);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[CombatSync] Error executing kick locally: {e.Message}");
            }
        }

        /// <summary>
        /// Resolves a network object id to its EnemyAI, first through the spawn manager's
        /// SpawnedObjects table and then by scanning every EnemyAI in the scene. Any exception is
        /// swallowed and, like a missed match, returns null.
        /// </summary>
        private static EnemyAI FindEnemyByNetworkId(ulong networkObjectId)
        {
            try
            {
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.SpawnManager != null)
                {
                    NetworkObject networkObject;
                    if (NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out networkObject) && networkObject != null)
                    {
                        EnemyAI ai = networkObject.GetComponent<EnemyAI>();
                        if (ai != null)
                        {
                            return ai;
                        }
                    }
                }

                // The fallback covers ids missing from SpawnedObjects or objects without an
                // EnemyAI. FindObjectsOfType walks the whole scene, so it is much slower than the
                // table lookup.
                EnemyAI[] allEnemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
                if (allEnemies != null)
                {
                    foreach (var e in allEnemies)
                    {
                        if (e != null && e.NetworkObjectId == networkObjectId)
                        {
                            return e;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
