using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// Ladders: climbing while holding two-handed scrap, Half-Life 1 style auto-climb when the
    /// player walks into a ladder, and a horizontal push when jumping off with Space.
    /// </summary>
    [HarmonyPatch]
    public static class LadderPatches
    {
        private static bool loggedHeartbeat = false;
        private static readonly List<InteractTrigger> ladders = new List<InteractTrigger>();
        private static float nextLadderScanTime = 0f;
        // After letting go, the same ladder does not grab the player again straight away.
        private static float autoClimbBlockedUntil = 0f;

        private static void EnsureHeartbeat()
        {
            if (!loggedHeartbeat)
            {
                loggedHeartbeat = true;
                Plugin.Log?.LogInfo("[Ladders] Heartbeat: Two-handed ladder climbing & HL1 auto-climb active.");
            }
        }

        // 1. Two-handed ladders: for this use, the ladder does not refuse players whose hands are
        // full. The ladder's own flag is put back afterwards, so turning the setting off restores
        // the game's refusal.
        [HarmonyPatch(typeof(InteractTrigger), "Interact")]
        [HarmonyPrefix]
        public static void InteractTrigger_Interact_Prefix(InteractTrigger __instance, out bool __state)
        {
            __state = __instance != null && __instance.twoHandedItemAllowed;
            if (__instance == null || !__instance.isLadder || !Configuration.EnableTwoHandedLadders.Value) return;
            EnsureHeartbeat();
            __instance.twoHandedItemAllowed = true;
        }

        [HarmonyPatch(typeof(InteractTrigger), "Interact")]
        [HarmonyFinalizer]
        public static void InteractTrigger_Interact_Finalizer(InteractTrigger __instance, bool __state)
        {
            if (__instance != null) __instance.twoHandedItemAllowed = __state;
        }

        // 2 & 3. Auto-climb and Space jump-off, for the local player only.
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        public static void PlayerControllerB_Update_Postfix(PlayerControllerB __instance)
        {
            try
            {
                if (__instance == null || !__instance.IsOwner || __instance.isPlayerDead || !__instance.isPlayerControlled) return;

                if (__instance.isClimbingLadder)
                {
                    if (Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame)
                    {
                        JumpOffLadder(__instance);
                    }
                    return;
                }

                if (Configuration.EnableAutoLadderClimb.Value && !__instance.inSpecialInteractAnimation &&
                    !__instance.isTypingChat && __instance.moveInputVector.y > 0.1f && Time.time >= autoClimbBlockedUntil)
                {
                    InteractTrigger ladder = FindLadderInFront(__instance);
                    if (ladder != null)
                    {
                        EnsureHeartbeat();
                        ladder.Interact(__instance.transform);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[Ladders] Update postfix error: {ex.Message}");
            }
        }

        private static void JumpOffLadder(PlayerControllerB player)
        {
            InteractTrigger ladder = player.currentTriggerInAnimationWith;
            if (ladder != null) ladder.StopSpecialAnimation();
            player.isClimbingLadder = false;
            autoClimbBlockedUntil = Time.time + 1f;

            // The push points away from the ladder; the player faces it while climbing.
            Vector3 away = ladder != null ? player.transform.position - ladder.transform.position : -player.transform.forward;
            away.y = 0f;
            if (away.sqrMagnitude < 0.0001f) away = -player.transform.forward;
            player.externalForces += away.normalized * Configuration.LadderBoostForce.Value;
            Plugin.Log?.LogInfo($"[Ladders] Jumped off ladder with a {Configuration.LadderBoostForce.Value:F1} push.");
        }

        /// <summary>
        /// A ladder within 1 m whose base the player faces. The list of ladders is rebuilt at most
        /// once a second.
        /// </summary>
        private static InteractTrigger FindLadderInFront(PlayerControllerB player)
        {
            if (Time.time >= nextLadderScanTime)
            {
                nextLadderScanTime = Time.time + 1f;
                ladders.Clear();
                foreach (InteractTrigger trigger in UnityEngine.Object.FindObjectsOfType<InteractTrigger>())
                {
                    if (trigger != null && trigger.isLadder) ladders.Add(trigger);
                }
            }

            Vector3 pos = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            foreach (InteractTrigger ladder in ladders)
            {
                if (ladder == null || !ladder.interactable) continue;
                Vector3 basePos = ladder.bottomOfLadderPosition != null ? ladder.bottomOfLadderPosition.position : ladder.transform.position;
                Vector3 toLadder = basePos - pos;
                toLadder.y = 0f;
                if (toLadder.magnitude > 1f || Mathf.Abs(basePos.y - pos.y) > 1.5f) continue;
                if (toLadder.sqrMagnitude < 0.0001f || Vector3.Dot(forward.normalized, toLadder.normalized) > 0.5f) return ladder;
            }
            return null;
        }
    }
}
