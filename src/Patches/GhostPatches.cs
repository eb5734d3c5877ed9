/*
 * Harmony patches that let living players hear dead players as ghosts placed in the world. When
 * the speaking player is dead and the local player is alive, the position getters of both voice
 * player components are redirected to the ghost position. A postfix on the game's voice-effects
 * update then reconfigures each dead remote player's audio source: positional 3D at the ghost for
 * living listeners, flat 2D for dead listeners. Other patches blank the spectating label in
 * free-fly, tell GhostManager when the local player dies, and reset ghost state and voice effects
 * on revive and ship leave. Every patch swallows exceptions, so a failure falls back to the game's
 * own behavior.
 */
using DungeonSizeLimiter.Ghost;
using UnityEngine;
using HarmonyLib;
using TMPro;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class GhostPatches
    {
        /// <summary>
        /// Prefix on the voice component's position getter. Returning false skips the original
        /// getter and hands back __result; returning true keeps the real position. The owning
        /// player is found by a parent lookup first, then by a scan of allPlayerScripts.
        /// </summary>
        [HarmonyPatch(typeof(Dissonance.Integrations.Unity_NFGO.NfgoPlayer), "get_Position")]
        [HarmonyPrefix]
        public static bool NfgoPlayer_get_Position_Prefix(Dissonance.Integrations.Unity_NFGO.NfgoPlayer __instance, ref Vector3 __result)
        {
            try
            {
                // Both the ghost system and ghost proximity voice must be enabled, or the original
                // getter runs unchanged.
                if (!Configuration.EnablePeakGhostSystem.Value || !Configuration.EnableGhostProximityVoice.Value)
                {
                    return true;
                }

                // A dead listener keeps real positions, because the voice postfix plays ghosts to
                // dead players flat in 2D, where position does not matter.
                var localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer != null && localPlayer.isPlayerDead)
                {
                    return true;
                }

                var pc = __instance.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                // Fallback for a voice component that is not under the player object: the first
                // player whose child component is this exact instance wins.
                if (pc == null && StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                {
                    for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                    {
                        var p = StartOfRound.Instance.allPlayerScripts[i];
                        if (p != null && p.GetComponentInChildren<Dissonance.Integrations.Unity_NFGO.NfgoPlayer>() == __instance)
                        {
                            pc = p;
                            break;
                        }
                    }
                }

                if (pc != null && pc.isPlayerDead)
                {
                    var ghostPos = GhostManager.GetGhostPosition(pc);
                    // GetGhostPosition returning Vector3.zero is treated as "no ghost yet", so the
                    // original position is used.
                    if (ghostPos != Vector3.zero)
                    {
                        __result = ghostPos;
                        return false;
                    }
                }
            }
            catch
            {
            }
            // Also reached after any exception, so an error never suppresses the original getter.
            return true;
        }

        /// <summary>
        /// Same logic as the prefix above, for the modified voice component type; a change to one
        /// should be mirrored in the other.
        /// </summary>
        [HarmonyPatch(typeof(Dissonance.Integrations.Unity_NFGO.NfgoPlayerModified), "get_Position")]
        [HarmonyPrefix]
        public static bool NfgoPlayerModified_get_Position_Prefix(Dissonance.Integrations.Unity_NFGO.NfgoPlayerModified __instance, ref Vector3 __result)
        {
            try
            {
                if (!Configuration.EnablePeakGhostSystem.Value || !Configuration.EnableGhostProximityVoice.Value)
                {
                    return true;
                }

                var localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer != null && localPlayer.isPlayerDead)
                {
                    return true;
                }

                var pc = __instance.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>();
                if (pc == null && StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts != null)
                {
                    for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                    {
                        var p = StartOfRound.Instance.allPlayerScripts[i];
                        if (p != null && p.GetComponentInChildren<Dissonance.Integrations.Unity_NFGO.NfgoPlayerModified>() == __instance)
                        {
                            pc = p;
                            break;
                        }
                    }
                }

                if (pc != null && pc.isPlayerDead)
                {
                    var ghostPos = GhostManager.GetGhostPosition(pc);
                    if (ghostPos != Vector3.zero)
                    {
                        __result = ghostPos;
                        return false;
                    }
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Static flag so the heartbeat message is logged once per session; nothing resets it.
        /// </summary>
        private static bool voiceHeartbeatLogged = false;

        /// <summary>
        /// Runs after the game's own voice-effect update, so the settings below override whatever
        /// that update applied to dead players, and they are reapplied on every call.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "UpdatePlayerVoiceEffects")]
        [HarmonyPostfix]
        public static void UpdatePlayerVoiceEffects_Postfix(StartOfRound __instance)
        {
            try
            {
                if (!Configuration.EnablePeakGhostSystem.Value || !Configuration.EnableGhostProximityVoice.Value)
                {
                    return;
                }

                var localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer == null || __instance == null || __instance.allPlayerScripts == null)
                {
                    return;
                }

                if (!voiceHeartbeatLogged)
                {
                    Plugin.Log?.LogInfo("[GhostSystem] Ghost 3D proximity voice patch active and running.");
                    voiceHeartbeatLogged = true;
                }

                for (int i = 0; i < __instance.allPlayerScripts.Length; i++)
                {
                    var remote = __instance.allPlayerScripts[i];
                    if (remote == null || remote == localPlayer)
                    {
                        continue;
                    }

                    // Only dead remote players that have both a voice state and an audio source
                    // are changed; living remote players keep the game's settings.
                    if (remote.isPlayerDead && remote.voicePlayerState != null && remote.currentVoiceChatAudioSource != null)
                    {
                        if (!localPlayer.isPlayerDead)
                        {
                            // A living listener hears the ghost at the configured volume, and a
                            // local mute is cleared.
                            remote.voicePlayerState.Volume = Configuration.GhostVoiceVolume.Value;
                            remote.voicePlayerState.IsLocallyMuted = false;

                            var source = remote.currentVoiceChatAudioSource;
                            // Fully 3D with linear rolloff: full volume within 2 units, fading to
                            // silence at 25. For example, at 13.5 units the distance is
                            // (13.5-2)/(25-2) = 0.5 of the range, so the voice plays at about half
                            // volume.
                            source.spatialBlend = 1.0f;
                            source.minDistance = 2.0f;
                            source.maxDistance = 25.0f;
                            source.rolloffMode = AudioRolloffMode.Linear;

                            if (remote.currentVoiceChatIngameSettings != null)
                            {
                                remote.currentVoiceChatIngameSettings.set2D = false;
                            }

                            // A mixer group is assigned only when the source has none, chosen by
                            // playerClientId. The bounds check skips ids outside the mixer array.
                            if (source.outputAudioMixerGroup == null && SoundManager.Instance != null && SoundManager.Instance.playerVoiceMixers != null)
                            {
                                int playerID = (int)remote.playerClientId;
                                if (playerID >= 0 && playerID < SoundManager.Instance.playerVoiceMixers.Length)
                                {
                                    source.outputAudioMixerGroup = SoundManager.Instance.playerVoiceMixers[playerID];
                                }
                            }

                            // Effects are bypassed, and occlusion and low/high-pass components are
                            // disabled, so walls and filters do not muffle the ghost voice.
                            source.bypassListenerEffects = true;
                            source.bypassEffects = true;

                            var occlude = source.GetComponent<OccludeAudio>();
                            if (occlude != null && occlude.enabled)
                            {
                                occlude.enabled = false;
                            }
                            var lpFilter = source.GetComponent<AudioLowPassFilter>();
                            if (lpFilter != null && lpFilter.enabled)
                            {
                                lpFilter.enabled = false;
                            }
                            var hpFilter = source.GetComponent<AudioHighPassFilter>();
                            if (hpFilter != null && hpFilter.enabled)
                            {
                                hpFilter.enabled = false;
                            }
                        }
                        else
                        {
                            // A dead listener hears other dead players at full volume as centered
                            // 2D audio, independent of where either is.
                            remote.voicePlayerState.Volume = 1.0f;
                            remote.voicePlayerState.IsLocallyMuted = false;

                            var source = remote.currentVoiceChatAudioSource;
                            source.spatialBlend = 0.0f;
                            source.panStereo = 0.0f;
                            source.bypassListenerEffects = true;
                            source.bypassEffects = true;

                            if (remote.currentVoiceChatIngameSettings != null)
                            {
                                remote.currentVoiceChatIngameSettings.set2D = true;
                            }

                            var occlude = source.GetComponent<OccludeAudio>();
                            if (occlude != null && occlude.enabled)
                            {
                                occlude.enabled = false;
                            }
                            var lpFilter = source.GetComponent<AudioLowPassFilter>();
                            if (lpFilter != null && lpFilter.enabled)
                            {
                                lpFilter.enabled = false;
                            }
                            var hpFilter = source.GetComponent<AudioHighPassFilter>();
                            if (hpFilter != null && hpFilter.enabled)
                            {
                                hpFilter.enabled = false;
                            }
                        }

                        // While the local player is alive, move the ghost's voice source to the ghost position
                        // so it is heard in 3D from there.
                        if (!localPlayer.isPlayerDead)
                        {
                            // The audio source is moved only for living listeners; a zero ghost
                            // position is skipped, so the source stays where the game put it.
                            Vector3 ghostPos = GhostManager.GetGhostPosition(remote);
                            if (ghostPos != Vector3.zero)
                            {
                                remote.currentVoiceChatAudioSource.transform.position = ghostPos;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefix on the spectating label. While the ghost is in free-fly, the text is cleared and
        /// the original is skipped so no player name is shown. In every other case, including after
        /// an exception, the original runs.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "SetSpectatingTextToPlayer")]
        [HarmonyPrefix]
        public static bool SetSpectatingTextToPlayer_Prefix(HUDManager __instance)
        {
            try
            {
                if (GhostManager.Instance != null && GhostManager.Instance.IsFreeFly)
                {
                    if (__instance != null && __instance.spectatingPlayerText != null)
                    {
                        __instance.spectatingPlayerText.text = "";
                    }
                    return false;
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Only the local player's death is reported; deaths of remote players are ignored.
        /// GetOrCreate makes the manager on demand if none exists yet.
        /// </summary>
        [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayer")]
        [HarmonyPostfix]
        public static void KillPlayer_Postfix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            try
            {
                if (!Configuration.EnablePeakGhostSystem.Value)
                {
                    return;
                }

                var localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer != null && __instance == localPlayer)
                {
                    GhostManager.GetOrCreate()?.NotifyLocalPlayerDied(localPlayer);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Not gated by the enable setting, so ghost state and voice effects are reset on revive
        /// even when the ghost system is turned off.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ReviveDeadPlayers")]
        [HarmonyPostfix]
        public static void ReviveDeadPlayers_Postfix()
        {
            try
            {
                GhostManager.Instance?.OnReviveAll();
                GhostManager.ResetAllPlayerVoiceEffectsCleanly();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Like the revive patch, this runs regardless of settings, so ghost state and voice
        /// effects are reset whenever the ship leaves.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ShipLeave")]
        [HarmonyPostfix]
        public static void ShipLeave_Postfix()
        {
            try
            {
                GhostManager.Instance?.OnShipLeave();
                GhostManager.ResetAllPlayerVoiceEffectsCleanly();
            }
            catch
            {
            }
        }
    }
}
