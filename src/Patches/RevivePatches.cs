/*
 * Adds a hold-to-revive CPR interaction for dead players to the local player's controls, and
 * routes incoming chat messages to network-sync handlers. TryGetReviveTarget is the shared query
 * behind the other hooks. The hover-tip postfix uses it to rewrite the cursor text, and the grab
 * prefix uses it to block the normal grab. The per-frame Update postfix uses it to time the hold,
 * emit noise and broadcast the revive through ReviveSyncManager. The hold timer, noise timer,
 * pulse count and hold flag are static fields shared by these hooks, and isInternalGrabCall lets a
 * short tap re-enter the blocked grab on purpose.
 */
using System;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using DungeonSizeLimiter.Revive;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class RevivePatches
    {
        /// <summary>
        /// Set on first use, so the activation message is logged once per process rather than on
        /// every frame a target is seen.
        /// </summary>
        private static bool heartbeatLogged = false;
        /// <summary>
        /// Seconds that Interact has been held while a revive target was found; it is compared
        /// against the configured hold duration and reset on success, on release, or when the
        /// target is lost.
        /// </summary>
        private static float cprHoldTimer = 0f;
        /// <summary>
        /// Counts up toward the 1.5 s noise interval during a hold, and is reset to zero on each
        /// pulse and on release.
        /// </summary>
        private static float cprNoiseTimer = 0f;
        /// <summary>
        /// Incremented on every noise pulse and never reset in this class, so it keeps rising
        /// across holds and rounds.
        /// </summary>
        private static int cprPulseCount = 0;
        /// <summary>
        /// Records that Interact was held on a target in an earlier frame, so the release and
        /// lost-target branches run their cleanup once instead of every idle frame.
        /// </summary>
        private static bool wasHoldingLastFrame = false;
        /// <summary>
        /// True only while this class invokes BeginGrabObject itself, so the grab prefix lets that
        /// one call through instead of blocking it.
        /// </summary>
        private static bool isInternalGrabCall = false;
        /// <summary>
        /// Resolved once by name through reflection; if it comes back null, a tap does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo beginGrabObjectMethod = AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");

        private static void EnsureHeartbeat()
        {
            if (!heartbeatLogged)
            {
                heartbeatLogged = true;
                Plugin.Log?.LogInfo("[CPRRevive] Diagnostic Heartbeat: Permissive field CPR Revive system active (Consumed/decapitated players supported).");
            }
        }

        /// <summary>
        /// Finds the dead player the local camera is aimed at, within 5 m. A sphere cast is tried
        /// first and returns the first hit, in array order, that resolves to an unoccluded dead
        /// player other than the caller. Otherwise every player script is scanned and the one
        /// closest to the view direction wins. Returns false, with target left at default, when
        /// neither path finds one.
        /// </summary>
        public static bool TryGetReviveTarget(PlayerControllerB localPlayer, out ReviveTargetInfo target)
        {
            // Defaulted up front so that every false return hands back an empty struct.
            target = default;
            if (localPlayer == null || localPlayer.gameplayCamera == null || !localPlayer.isPlayerControlled)
                return false;

            Vector3 eyePos = localPlayer.gameplayCamera.transform.position;
            Vector3 forward = localPlayer.gameplayCamera.transform.forward;

            // Walls and floors block both paths.
            int mask = LayerMask.GetMask("Room", "Colliders");
            // Falls back to a fixed layer mask if the named layers resolve to zero, so the
            // occlusion linecasts still test against geometry.
            if (mask == 0) mask = 768;

            // --- PATH 1: SPHERE CAST (COLLIDERS) ---
            Ray ray = new Ray(eyePos, forward);
            // No layer mask is passed here, so any collider within the 0.6 m radius along the 5 m
            // path counts; occlusion is checked separately below.
            RaycastHit[] hits = Physics.SphereCastAll(ray, 0.6f, 5f);
            foreach (var hit in hits)
            {
                Collider col = hit.collider;
                if (col == null) continue;

                // The body component may sit above or below the hit collider in the hierarchy, so
                // both directions are searched before trying the ragdoll wrapper's reference.
                DeadBodyInfo dbInfo = col.GetComponentInParent<DeadBodyInfo>() ?? col.GetComponentInChildren<DeadBodyInfo>();
                if (dbInfo == null)
                {
                    RagdollGrabbableObject ragdoll = col.GetComponentInParent<RagdollGrabbableObject>() ?? col.GetComponentInChildren<RagdollGrabbableObject>();
                    if (ragdoll != null)
                        dbInfo = ragdoll.ragdoll;
                }

                if (dbInfo != null)
                {
                    PlayerControllerB deadPlayer = dbInfo.playerScript;
                    // When the body has no player reference, its playerObjectId indexes
                    // allPlayerScripts, bounds-checked so a negative or out-of-range id is
                    // ignored.
                    if (deadPlayer == null && StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                    {
                        if (dbInfo.playerObjectId >= 0 && dbInfo.playerObjectId < StartOfRound.Instance.allPlayerScripts.Length)
                            deadPlayer = StartOfRound.Instance.allPlayerScripts[dbInfo.playerObjectId];
                    }

                    // As in the fallback, a body behind a wall or floor is not a target.
                    if (Physics.Linecast(eyePos, dbInfo.transform.position + Vector3.up * 0.25f, mask)) continue;

                    // Permissive: accept any target where isPlayerDead is true, even if consumed/decapitated!
                    if (deadPlayer != null && deadPlayer != localPlayer && deadPlayer.isPlayerDead)
                    {
                        // IsGrabbable is true only when the body has a grab object, which enables
                        // the tap-to-grab hint and action.
                        target.Player = deadPlayer;
                        target.Body = dbInfo;
                        target.Position = dbInfo.transform.position;
                        target.Name = deadPlayer.playerUsername;
                        target.IsGrabbable = dbInfo.grabBodyObject != null;
                        return true;
                    }
                }
            }

            // --- PATH 2: RELIABLE KNOWN PLAYER SCRIPTS FALLBACK (PERMISSIVE) ---
            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
            {
                PlayerControllerB bestFallback = null;
                DeadBodyInfo bestFallbackBody = null;
                Vector3 bestFallbackPos = Vector3.zero;
                // Starting value is the minimum acceptance. A dot above 0.58 means the target lies
                // within about 54 degrees of the camera's forward, and each accepted candidate
                // raises the bar, so the most centred one wins.
                float bestDot = 0.58f;

                for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                {
                    PlayerControllerB ps = StartOfRound.Instance.allPlayerScripts[i];
                    if (ps == null || ps == localPlayer)
                        continue;

                    // Permissive: target if isPlayerDead is true even if deadBody is null (consumed/decapitated)
                    if (ps.isPlayerDead)
                    {
                        Vector3 targetPos = Vector3.zero;
                        bool hasPos = false;

                        if (ps.deadBody != null)
                        {
                            targetPos = ps.deadBody.transform.position;
                            hasPos = true;
                        }

                        // A body position within 0.1 m of the world origin (sqrMagnitude under
                        // 0.01) or with a NaN x is treated as unusable. placeOfDeath is tried
                        // next, and the player's own transform is the last resort, so a dead
                        // player with no body still gets a position.
                        if (!hasPos || targetPos.sqrMagnitude < 0.01f || float.IsNaN(targetPos.x))
                        {
                            if (ps.placeOfDeath.sqrMagnitude > 0.01f)
                            {
                                targetPos = ps.placeOfDeath;
                                hasPos = true;
                            }
                            else
                            {
                                targetPos = ps.transform.position;
                                hasPos = true;
                            }
                        }

                        // Distance is measured from the eyes, so a target 5.1 m away is skipped
                        // even when it is centred in view.
                        if (Vector3.Distance(eyePos, targetPos) > 5f)
                            continue;

                        // Worked case: looking straight at a target gives a dot of 1.0, while a
                        // target 60 degrees off gives 0.5, which is below 0.58, so it is not
                        // chosen.
                        Vector3 toTarget = (targetPos - eyePos).normalized;
                        float dot = Vector3.Dot(forward, toTarget);
                        if (dot > bestDot)
                        {
                            // Wall occlusion check
                            // The line ends 0.25 m above the target so that a point lying on the
                            // floor is not reported as blocked by the floor itself.
                            if (!Physics.Linecast(eyePos, targetPos + Vector3.up * 0.25f, mask))
                            {
                                bestDot = dot;
                                bestFallback = ps;
                                // May be null for a player with no body, in which case the
                                // returned Body is null and IsGrabbable is false.
                                bestFallbackBody = ps.deadBody;
                                bestFallbackPos = targetPos;
                            }
                        }
                    }
                }

                if (bestFallback != null)
                {
                    target.Player = bestFallback;
                    target.Body = bestFallbackBody;
                    target.Position = bestFallbackPos;
                    target.Name = bestFallback.playerUsername;
                    target.IsGrabbable = bestFallbackBody != null && bestFallbackBody.grabBodyObject != null;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null both when no target exists and when the target came from the fallback scan
        /// with no body.
        /// </summary>
        public static DeadBodyInfo GetLookedAtDeadBody(PlayerControllerB player)
        {
            if (TryGetReviveTarget(player, out ReviveTargetInfo target))
                return target.Body;
            return null;
        }

        /// <summary>
        /// A postfix, so it runs after the game sets its own hover text and overwrites cursorTip
        /// whenever a revive target is in view; on other frames the game's text is left as it is.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "SetHoverTipAndCurrentInteractTrigger")]
        [HarmonyPostfix]
        public static void SetHoverTipAndCurrentInteractTrigger_Postfix(PlayerControllerB __instance)
        {
            // Exceptions are swallowed so that a failure here never interrupts the player's
            // per-frame hover update.
            try
            {
                if (__instance == null || !__instance.IsOwner || !__instance.isPlayerControlled || __instance.cursorTip == null)
                    return;

                if (TryGetReviveTarget(__instance, out ReviveTargetInfo target))
                {
                    EnsureHeartbeat();
                    if (target.IsGrabbable)
                        __instance.cursorTip.text = $"Hold [E] to Revive {target.Name} (CPR) / Tap to Grab";
                    else
                        __instance.cursorTip.text = $"Hold [E] to Revive {target.Name} (CPR)";
                }
            }
            catch { }
        }

        /// <summary>
        /// Returning false skips the original grab, so while a revive target is found a normal
        /// press does not pick up the body; the tap path in the Update postfix calls the grab
        /// deliberately instead.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "BeginGrabObject")]
        [HarmonyPrefix]
        public static bool BeginGrabObject_Prefix(PlayerControllerB __instance)
        {
            try
            {
                // Lets the reflective call made by the tap logic reach the original method.
                if (isInternalGrabCall)
                    return true;

                if (__instance == null || !__instance.IsOwner || !__instance.isPlayerControlled)
                    return true;

                if (TryGetReviveTarget(__instance, out ReviveTargetInfo target))
                {
                    return false;
                }
            }
            catch { }
            // On an error or with no target, the original grab runs unchanged.
            return true;
        }

        /// <summary>
        /// Drives the CPR hold each frame for the owning player. Holding Interact accumulates time,
        /// fills the HUD bar and emits a noise at the target every 1.5 s; reaching the hold
        /// duration broadcasts the revive. Releasing after a short press on a grabbable body
        /// performs the grab instead, and any other release, or losing the target, clears the
        /// timers and HUD fill.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        [HarmonyPostfix]
        public static void PlayerUpdate_CPR_Postfix(PlayerControllerB __instance)
        {
            try
            {
                if (__instance == null || !__instance.IsOwner || !__instance.isPlayerControlled)
                    return;

                if (TryGetReviveTarget(__instance, out ReviveTargetInfo target))
                {
                    // Each link is null-checked, and FindAction is called with throwIfNotFound
                    // false, so a missing input setup or action reads as not held instead of
                    // throwing.
                    bool isInteractHeld = IngamePlayerSettings.Instance != null &&
                                         IngamePlayerSettings.Instance.playerInput != null &&
                                         IngamePlayerSettings.Instance.playerInput.actions != null &&
                                         IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact", false) != null &&
                                         IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact", false).IsPressed();

                    float requiredHold = Configuration.CPRHoldDuration != null ? Configuration.CPRHoldDuration.Value : 3.0f;
                    // Clamped to at least 0.5 s. With the default of 3.0 s, noise pulses fall at
                    // roughly 1.5 s and 3.0 s into the hold.
                    if (requiredHold < 0.5f) requiredHold = 0.5f;

                    if (isInteractHeld)
                    {
                        cprHoldTimer += Time.deltaTime;
                        wasHoldingLastFrame = true;

                        if (HUDManager.Instance != null)
                        {
                            HUDManager.Instance.HoldInteractionFill(requiredHold, 1f);
                        }

                        cprNoiseTimer += Time.deltaTime;
                        if (cprNoiseTimer >= 1.5f)
                        {
                            cprNoiseTimer = 0f;
                            cprPulseCount++;

                            Vector3 bodyPos = target.Position;
                            // Whether the body lies inside the ship bounds is passed along with
                            // the noise.
                            bool isInsideShip = StartOfRound.Instance != null && StartOfRound.Instance.shipBounds != null && StartOfRound.Instance.shipBounds.bounds.Contains(bodyPos);
                            
                            RoundManager.Instance?.PlayAudibleNoise(bodyPos, 25f, 0.75f, cprPulseCount, isInsideShip, 0);
                        }

                        // The timer is reset before broadcasting, so the next frame starts a fresh
                        // hold rather than firing again.
                        if (cprHoldTimer >= requiredHold)
                        {
                            // CONFIRMED! Execute revival!
                            cprHoldTimer = 0f;
                            wasHoldingLastFrame = false;

                            if (HUDManager.Instance != null)
                            {
                                HUDManager.Instance.holdFillAmount = 0f;
                                if (HUDManager.Instance.holdInteractionFillAmount != null)
                                {
                                    HUDManager.Instance.holdInteractionFillAmount.fillAmount = 0f;
                                }
                                HUDManager.Instance.DisplayTip("CPR SUCCESSFUL!", $"Revived {target.Name}!", false, false, "DSL_CPR");
                            }

                            // Revive using our synchronized multiplayer revive system
                            int clientId = (int)target.Player.playerClientId;
                            // Starts from playerClientId but is replaced by the target's index in
                            // allPlayerScripts when that index is found, so the broadcast carries
                            // the array index.
                            if (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                            {
                                for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                                {
                                    if (StartOfRound.Instance.allPlayerScripts[i] == target.Player)
                                    {
                                        clientId = i;
                                        break;
                                    }
                                }
                            }

                            // Raised 0.35 m so the revived player is placed slightly above the
                            // recorded body position.
                            Vector3 spawnPos = target.Position + Vector3.up * 0.35f;

                            // Safeguard: If the body's position is corrupted (y < -300 or too far from rev source), 
                            // spawn the revived player safely in front of the rev source!
                            if (spawnPos.y < -300f || Vector3.Distance(spawnPos, __instance.transform.position) > 10f)
                            {
                                // Example: a body recorded at y = -400, or 12 m from the reviver,
                                // is replaced by a point 1 m in front of the reviver and 0.2 m up.
                                spawnPos = __instance.transform.position + __instance.transform.forward * 1.0f + Vector3.up * 0.2f;
                            }

                            // The revive itself is applied through the sync manager rather than
                            // locally here, using the resolved index, the spawn point and the
                            // reviver's name.
                            DungeonSizeLimiter.Revive.ReviveSyncManager.BroadcastRevive(clientId, spawnPos, __instance.playerUsername);
                        }
                    }
                    else
                    {
                        // Tap logic: if hold was shorter than 0.35s, trigger tap action!
                        if (wasHoldingLastFrame)
                        {
                            // Runs on the first frame after release. Example: a 0.2 s press on a
                            // grabbable body grabs it, while a 0.01 s or 0.5 s press only resets.
                            if (cprHoldTimer > 0.02f && cprHoldTimer < 0.35f && target.IsGrabbable)
                            {
                                // The flag must be set before invoking, so that
                                // BeginGrabObject_Prefix returns true; the finally clears it even
                                // if the invoke throws.
                                isInternalGrabCall = true;
                                try
                                {
                                    if (beginGrabObjectMethod != null)
                                    {
                                        beginGrabObjectMethod.Invoke(__instance, null);
                                    }
                                }
                                finally
                                {
                                    isInternalGrabCall = false;
                                }
                            }

                            cprHoldTimer = 0f;
                            cprNoiseTimer = 0f;
                            wasHoldingLastFrame = false;
                            if (HUDManager.Instance != null)
                            {
                                HUDManager.Instance.holdFillAmount = 0f;
                                if (HUDManager.Instance.holdInteractionFillAmount != null)
                                {
                                    HUDManager.Instance.holdInteractionFillAmount.fillAmount = 0f;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The target was lost mid-hold, for example by turning away or moving out of
                    // range, so partial progress is cleared and the next hold starts from zero.
                    if (wasHoldingLastFrame)
                    {
                        cprHoldTimer = 0f;
                        cprNoiseTimer = 0f;
                        wasHoldingLastFrame = false;
                        if (HUDManager.Instance != null)
                        {
                            HUDManager.Instance.holdFillAmount = 0f;
                            if (HUDManager.Instance.holdInteractionFillAmount != null)
                            {
                                HUDManager.Instance.holdInteractionFillAmount.fillAmount = 0f;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Chat messages double as a transport for synced events. Each interceptor is asked in
        /// turn, and the first that claims the message hides it by returning false; on an exception
        /// the message is shown normally.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "AddChatMessage")]
        [HarmonyPrefix]
        public static bool HUDManager_AddChatMessage_Prefix(string chatMessage)
        {
            try
            {
                if (DungeonSizeLimiter.Events.MoonEventManager.CheckAndInterceptNetworkEvent(chatMessage))
                    return false;

                if (DungeonSizeLimiter.Revive.ReviveSyncManager.CheckAndInterceptNetworkRevive(chatMessage))
                    return false;

                if (DungeonSizeLimiter.Combat.CombatSyncManager.CheckAndInterceptNetworkKick(chatMessage))
                    return false;
            }
            catch { }
            return true;
        }

        [HarmonyPatch(typeof(StartOfRound), "StartGame")]
        [HarmonyPostfix]
        public static void StartOfRound_StartGame_Postfix()
        {
            // Called at round start and again when the ship leaves, so per-round CPR tracking does
            // not carry over between rounds.
            CPRTrigger.ResetRoundTracking();
        }

        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        public static void StartOfRound_ShipLeave_Postfix()
        {
            CPRTrigger.ResetRoundTracking();
        }
    }
}
