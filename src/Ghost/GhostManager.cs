using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace DungeonSizeLimiter.Ghost
{
    /// <summary>
    /// Implements native PEAK Ghost Mode (Free-Fly Spectator).
    /// When the local player dies, this manager enters Ghost free-flight (WASD + mouse),
    /// synchronizes spatial position via PlayerControllerB.UpdatePlayerPositionRpc, and keeps
    /// floating ghost visuals above every dead player so survivors can see and follow them.
    /// </summary>
    public class GhostManager : MonoBehaviour
    {
        public static GhostManager Instance { get; private set; }

        // Core state
        public bool IsFreeFly { get; private set; } = true;
        public Vector3 LocalGhostPosition { get; private set; } = Vector3.zero;

        private float ghostYaw = 0f;
        private float ghostPitch = 0f;

        private bool wasDeadLastFrame = false;
        private float nextSyncTime = 0f;
        private Vector3 lastSyncedPos = Vector3.zero;
        private int teammateSnapIndex = 0;

        // Subtle ambient light for free-fly camera
        private Light freecamSubtleLight;

        // Cached Ghost Visual Entities (Client ID -> Ghost visual)
        private readonly Dictionary<ulong, GhostVisualEntity> activeGhostEntities = new Dictionary<ulong, GhostVisualEntity>();

        // Reflection caches
        private static readonly MethodInfo updatePlayerPositionRpcMethod = typeof(PlayerControllerB).GetMethod("UpdatePlayerPositionRpc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo spectateNextPlayerMethod = typeof(PlayerControllerB).GetMethod("SpectateNextPlayer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo positionOfDeathField = typeof(PlayerControllerB).GetField("placeOfDeath", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // Pre-allocated array for syncing ghost position via UpdatePlayerPositionRpc
        // Signature: UpdatePlayerPositionRpc(Vector3 newPos, bool exhausted, bool sink, bool hauling, bool isInFactory)
        private static readonly object[] rpcArgs = new object[5];

        // IMGUI Style caches
        private Texture2D ghostIconTex;
        private Texture2D pillBgTex;
        private GUIStyle nameBadgeStyle;
        private GUIStyle hudInstructionStyle;
        private bool stylesInitialized = false;
        private bool heartbeatLogged = false;

        /// <summary>
        /// The manager is created lazily as one hidden object that survives scene loads. Later
        /// calls return the existing instance.
        /// </summary>
        public static GhostManager GetOrCreate()
        {
            if (Instance != null) return Instance;

            GameObject obj = new GameObject("DungeonSizeLimiter_GhostManager");
            obj.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(obj);
            Instance = obj.AddComponent<GhostManager>();
            return Instance;
        }

        private void Awake()
        {
            // Awake sets Instance, so a component added some other way also becomes the instance
            // that is returned.
            Instance = this;

            // Pre-generate beautiful ghost sprite and semi-transparent rounded pill background
            ghostIconTex = GenerateGhostTexture();
            pillBgTex = GeneratePillBackground();
        }

        private void Start()
        {
            if (!heartbeatLogged)
            {
                Plugin.Log?.LogInfo("[GhostSystem] GhostManager runtime controller initialized successfully.");
                heartbeatLogged = true;
            }
        }

        /// <summary>
        /// Resolves the world position of a player's ghost: the local free-fly position,
        /// the ghost visual's position, the last synced server position, or the player transform.
        /// </summary>
        public static Vector3 GetGhostPosition(PlayerControllerB player)
        {
            if (player == null) return Vector3.zero;

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            // A zero LocalGhostPosition means there is no local ghost, so this falls through to
            // the other sources. A ghost flown to the exact world origin is treated the same way.
            if (player == localPlayer && Instance != null && Instance.LocalGhostPosition != Vector3.zero)
            {
                return Instance.LocalGhostPosition;
            }

            if (Instance != null && Instance.activeGhostEntities.TryGetValue(player.playerClientId, out GhostVisualEntity ghostEntity) && ghostEntity != null)
            {
                return ghostEntity.GetWorldPosition();
            }

            // Fallback to last synced server position
            if (player.serverPlayerPosition != Vector3.zero)
            {
                return player.serverPlayerPosition;
            }

            return player.transform.position;
        }

        /// <summary>
        /// Called when the local player dies.
        /// Moves the ghost above the death position, switches camera to SpectateCamera,
        /// and activates Free-Fly movement.
        /// </summary>
        public void NotifyLocalPlayerDied(PlayerControllerB localPlayer)
        {
            if (localPlayer == null || !Configuration.EnablePeakGhostSystem.Value) return;

            Vector3 deathPos = localPlayer.transform.position;
            try
            {
                if (positionOfDeathField != null)
                {
                    object val = positionOfDeathField.GetValue(localPlayer);
                    // placeOfDeath is only used when it is non-zero. A zero value is taken to
                    // mean unset and falls back to the transform position.
                    if (val is Vector3 v && v != Vector3.zero) deathPos = v;
                }
            }
            catch { }

            // The ghost starts 1.2 m above the death point.
            deathPos += Vector3.up * 1.2f;
            LocalGhostPosition = deathPos;
            IsFreeFly = true; // Default to free-fly on death

            // Orient ghost camera from player's forward look angles
            Camera gameplayCam = localPlayer.gameplayCamera;
            if (gameplayCam != null)
            {
                ghostYaw = gameplayCam.transform.eulerAngles.y;
                float rawPitch = gameplayCam.transform.eulerAngles.x;
                // Euler x comes back in the range 0 to 360, so looking up reads as about 300.
                // Mapping it to -180 to 180 makes the clamp to ±88 work; for example 300 becomes
                // -60.
                if (rawPitch > 180f) rawPitch -= 360f;
                // Pitch stays 2° short of straight up or down, so the Euler rotation never reaches
                // the gimbal flip at ±90.
                ghostPitch = Mathf.Clamp(rawPitch, -88f, 88f);
            }

            // Activate spectate camera and bind free-fly override
            if (StartOfRound.Instance != null)
            {
                Camera spectateCam = StartOfRound.Instance.spectateCamera;
                if (spectateCam != null)
                {
                    if (StartOfRound.Instance.activeCamera != spectateCam)
                    {
                        StartOfRound.Instance.SwitchCamera(spectateCam);
                    }

                    spectateCam.transform.SetParent(null, true);
                    spectateCam.transform.position = deathPos;
                    spectateCam.transform.rotation = Quaternion.Euler(ghostPitch, ghostYaw, 0f);
                }
                StartOfRound.Instance.overrideSpectateCamera = true;
            }

            // Clear vanilla spectator HUD text to draw our custom ghost UI
            if (HUDManager.Instance != null && HUDManager.Instance.spectatingPlayerText != null)
            {
                HUDManager.Instance.spectatingPlayerText.text = "";
            }

            Plugin.Log?.LogInfo($"[GhostSystem] Local player died -> Activated Ghost Free-Fly mode at {deathPos}.");
        }

        private void Update()
        {
            if (!Configuration.EnablePeakGhostSystem.Value) return;

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || StartOfRound.Instance == null) return;

            // Do NOT overwrite positions, override cameras, or apply ghost logic when survey ends or crew is in Orbit.
            if (StartOfRound.Instance.allPlayersDead) return;

            bool isDead = localPlayer.isPlayerDead;

            // Detect local player's transition from alive -> dead
            if (isDead && !wasDeadLastFrame)
            {
                NotifyLocalPlayerDied(localPlayer);
            }
            else if (!isDead && wasDeadLastFrame)
            {
                OnReviveAll();
            }

            // The previous state must be stored after both transition checks have read it.
            wasDeadLastFrame = isDead;

            // Move details for ghost free-flight
            if (isDead)
            {
                HandleDeadPlayerFlight(localPlayer);
            }

            // Update ghost visuals and proximity voice for all players
            UpdateAllGhostEntities(localPlayer);
        }

        private void LateUpdate()
        {
            if (!Configuration.EnablePeakGhostSystem.Value) return;

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || StartOfRound.Instance == null) return;

            // Do NOT overwrite positions, override cameras, or apply ghost logic when survey ends or crew is in Orbit.
            if (StartOfRound.Instance.allPlayersDead) return;

            // 1. Enforce Ghost Position AFTER vanilla game updates (which move cameras to target spectators)
            if (localPlayer.isPlayerDead && IsFreeFly)
            {
                Camera specCam = StartOfRound.Instance.spectateCamera;
                if (specCam != null)
                {
                    // The override is set again every frame because the flag is also cleared
                    // elsewhere, for example by the Q toggle and by OnReviveAll.
                    StartOfRound.Instance.overrideSpectateCamera = true;

                    // Unparenting with worldPositionStays keeps the world pose, so a camera still
                    // attached to a spectated player no longer follows that player.
                    if (specCam.transform.parent != null)
                    {
                        specCam.transform.SetParent(null, true);
                    }

                    // This runs after Update, so it overwrites any camera position the vanilla
                    // spectator logic set earlier in the same frame. Without it the camera would
                    // snap back to the spectated player.
                    specCam.transform.position = LocalGhostPosition;
                    specCam.transform.rotation = Quaternion.Euler(ghostPitch, ghostYaw, 0f);

                    // 2. Attach Subtle Ambient Light Source
                    if (freecamSubtleLight == null)
                    {
                        // The light is created once, as a child of the spectate camera, and after
                        // that is only enabled or disabled.
                        GameObject lightObj = new GameObject("FreecamSubtleOrbLight");
                        lightObj.transform.SetParent(specCam.transform, false);
                        lightObj.transform.localPosition = Vector3.zero;
                        freecamSubtleLight = lightObj.AddComponent<Light>();
                        freecamSubtleLight.type = LightType.Point;
                        freecamSubtleLight.color = new Color(0.55f, 0.88f, 1f);
                        // The light has a short 5 m range and no shadows, so it lights the area
                        // near the ghost at little cost.
                        freecamSubtleLight.intensity = 55f;
                        freecamSubtleLight.range = 5f;
                        freecamSubtleLight.shadows = LightShadows.None;
                    }
                    else if (!freecamSubtleLight.enabled)
                    {
                        freecamSubtleLight.enabled = true;
                    }
                }

                // Ensure the vanilla spectate text stays hidden while in Free-Fly
                if (HUDManager.Instance != null && HUDManager.Instance.spectatingPlayerText != null)
                {
                    HUDManager.Instance.spectatingPlayerText.text = "";
                }
            }
            else
            {
                // Disable ghost light when not in free-fly
                if (freecamSubtleLight != null && freecamSubtleLight.enabled)
                {
                    freecamSubtleLight.enabled = false;
                }
            }
        }

        public static void SendGhostPosition(PlayerControllerB player, Vector3 pos)
        {
            // The method is found by name through reflection. If the game does not have it,
            // syncing turns into a silent no-op.
            if (player == null || updatePlayerPositionRpcMethod == null) return;

            try
            {
                // Invoke vanilla RPC signature: (Vector3 newPos, bool exhausted, bool sink, bool hauling, bool isInFactory)
                rpcArgs[0] = pos;
                rpcArgs[1] = false;
                rpcArgs[2] = false;
                rpcArgs[3] = false;
                rpcArgs[4] = player.isInsideFactory;

                // Any reflection or RPC failure is swallowed. A failed send leaves remote clients
                // at the last position they received.
                updatePlayerPositionRpcMethod.Invoke(player, rpcArgs);
            }
            catch { }
        }

        private void HandleDeadPlayerFlight(PlayerControllerB localPlayer)
        {
            var spectateCam = StartOfRound.Instance?.spectateCamera;
            if (spectateCam == null) return;

            var keyboard = Keyboard.current;
            var mouse = Mouse.current;

            if (keyboard == null) return;

            // Ghost flight should never hijack the cursor away from chat, the terminal, or the quick menu.
            if (localPlayer.isTypingChat || (localPlayer.quickMenuManager != null && localPlayer.quickMenuManager.isMenuOpen))
            {
                if (Cursor.lockState != CursorLockMode.None)
                {
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                }
                return;
            }

            // Always suppress vanilla spectate text while in Free-Fly
            if (IsFreeFly && HUDManager.Instance != null && HUDManager.Instance.spectatingPlayerText != null)
            {
                HUDManager.Instance.spectatingPlayerText.text = "";
            }

            // 1. Toggle mode with 'Q'
            if (keyboard.qKey.wasPressedThisFrame)
            {
                // Q only switches modes while the player is dead, because this method is only
                // called for a dead player.
                IsFreeFly = !IsFreeFly;
                if (!IsFreeFly)
                {
                    // Return control to standard spectator camera
                    StartOfRound.Instance.overrideSpectateCamera = false;
                    try
                    {
                        // SpectateNextPlayer is invoked through reflection with false. Any failure
                        // is ignored, and the vanilla spectator then keeps whatever target it had.
                        spectateNextPlayerMethod?.Invoke(localPlayer, new object[] { false });
                    }
                    catch { }
                    Plugin.Log?.LogInfo("[GhostSystem] Switched to Spectator Camera mode.");
                }
                else
                {
                    // Return to Ghost Free-Fly
                    StartOfRound.Instance.overrideSpectateCamera = true;
                    spectateCam.transform.SetParent(null, true);
                    // On returning to free-fly, flight starts from wherever the spectator camera
                    // currently is, not from the old ghost position.
                    LocalGhostPosition = spectateCam.transform.position;
                    ghostYaw = spectateCam.transform.eulerAngles.y;
                    float rawPitch = spectateCam.transform.eulerAngles.x;
                    // This uses the same 0–360 to signed mapping as on death, but it is not
                    // clamped here; the next mouse-look step clamps it to ±88.
                    if (rawPitch > 180f) rawPitch -= 360f;
                    ghostPitch = rawPitch;
                    Plugin.Log?.LogInfo("[GhostSystem] Switched to Ghost Free-Fly mode.");
                }
            }

            if (!IsFreeFly) return;

            // Bind free-fly override
            StartOfRound.Instance.overrideSpectateCamera = true;
            if (spectateCam.transform.parent != null)
            {
                spectateCam.transform.SetParent(null, true);
            }

            if (Cursor.lockState != CursorLockMode.Locked)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            // 2. Mouse Look
            if (mouse != null)
            {
                Vector2 mouseDelta = mouse.delta.ReadValue();
                // Mouse delta is in pixels per frame and scaled by 0.14°, so a 100-pixel swipe
                // turns the view 14°. Yaw is not wrapped.
                ghostYaw += mouseDelta.x * 0.14f;
                ghostPitch = Mathf.Clamp(ghostPitch - mouseDelta.y * 0.14f, -88f, 88f);
                spectateCam.transform.rotation = Quaternion.Euler(ghostPitch, ghostYaw, 0f);
            }

            // 3. WASD + Space/Ctrl Free-Flight
            Vector3 move = Vector3.zero;
            if (keyboard.wKey.isPressed) move += spectateCam.transform.forward;
            if (keyboard.sKey.isPressed) move -= spectateCam.transform.forward;
            if (keyboard.dKey.isPressed) move += spectateCam.transform.right;
            if (keyboard.aKey.isPressed) move -= spectateCam.transform.right;
            if (keyboard.spaceKey.isPressed) move += Vector3.up;
            if (keyboard.leftCtrlKey.isPressed || keyboard.cKey.isPressed) move -= Vector3.up;

            bool isSprinting = keyboard.leftShiftKey.isPressed;

            // The threshold skips normalizing a zero or cancelled vector, for example W and S
            // pressed together, which would otherwise give NaN.
            if (move.sqrMagnitude > 0.001f)
            {
                // After normalizing, diagonal or vertical combinations move at the same speed as a
                // single key.
                move.Normalize();
                float speed = Configuration.GhostFlySpeed.Value;
                if (isSprinting) speed *= Configuration.GhostBoostMultiplier.Value;

                // Example: at speed 10 with boost 2 while sprinting at 60 fps, the ghost moves
                // about 0.33 m per frame.
                LocalGhostPosition += move * (speed * Time.deltaTime);
            }

            // Update camera transform
            spectateCam.transform.position = LocalGhostPosition;

            // 4. Snap/Door Teleport ('E')
            if (keyboard.eKey.wasPressedThisFrame)
            {
                HandleSnapOrDoorTeleport(localPlayer, spectateCam);
            }

            // 5. Position Sync to server
            if (Time.time >= nextSyncTime)
            {
                // Movements of 4 cm or less are not sent, so a ghost that is hovering still sends
                // no RPC traffic at all.
                if (Vector3.Distance(LocalGhostPosition, lastSyncedPos) > 0.04f)
                {
                    SendGhostPosition(localPlayer, LocalGhostPosition);
                    // The local serverPlayerPosition is kept equal to what was just sent, so
                    // GetGhostPosition and the badge code read the same value as remote clients.
                    localPlayer.serverPlayerPosition = LocalGhostPosition;
                    // lastSyncedPos only moves when a send happens, so small drifts add up until
                    // together they pass 4 cm and then get sent.
                    lastSyncedPos = LocalGhostPosition;
                }
                // The next sync is scheduled whether or not a send happened, so sends go out at
                // most once every 0.08 s, about 12.5 per second.
                nextSyncTime = Time.time + 0.08f;
            }
        }

        private void HandleSnapOrDoorTeleport(PlayerControllerB localPlayer, Camera specCam)
        {
            // A. Find nearest valid EntranceTeleport within range
            EntranceTeleport[] doors = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            EntranceTeleport nearestDoor = null;
            // Only doors whose entrancePoint is closer than 4 m count. When no door is in range, E
            // cycles through teammates instead.
            float nearestDoorDist = 4.0f;

            foreach (var door in doors)
            {
                if (door == null || door.entrancePoint == null) continue;
                float d = Vector3.Distance(LocalGhostPosition, door.entrancePoint.position);
                if (d < nearestDoorDist)
                {
                    nearestDoorDist = d;
                    nearestDoor = door;
                }
            }

            if (nearestDoor != null && nearestDoor.exitScript != null && nearestDoor.exitScript.entrancePoint != null)
            {
                // Teleport through door
                Vector3 targetPos = nearestDoor.exitScript.entrancePoint.position + Vector3.up * 1.0f;
                LocalGhostPosition = targetPos;
                specCam.transform.position = targetPos;

                // The factory flag is taken from the door used (true on the outside door) so that
                // the inside/outside state matches the side the ghost lands on. It is set before
                // the RPC, which sends it as isInFactory.
                localPlayer.isInsideFactory = nearestDoor.isEntranceToBuilding;
                SendGhostPosition(localPlayer, targetPos);
                lastSyncedPos = targetPos;
                Plugin.Log?.LogInfo($"[GhostSystem] Ghost passed through facility entrance to {targetPos}.");
            }
            else
            {
                // B. Snap directly next to next available alive player
                List<PlayerControllerB> aliveTargets = new List<PlayerControllerB>();
                for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                {
                    var p = StartOfRound.Instance.allPlayerScripts[i];
                    if (p != null && p != localPlayer && !p.isPlayerDead && p.isPlayerControlled)
                    {
                        aliveTargets.Add(p);
                    }
                }

                if (aliveTargets.Count > 0)
                {
                    // The index moves forward before it is used, so the first press after death
                    // goes to list entry 1, not 0. The modulo keeps it in range when the living
                    // count shrinks; with 3 targets, presses pick 1, 2, 0, 1 in turn.
                    teammateSnapIndex = (teammateSnapIndex + 1) % aliveTargets.Count;
                    var target = aliveTargets[teammateSnapIndex];

                    // Position ghost 1.6m behind and 0.4m above target's eye position
                    Vector3 eyePos = target.gameplayCamera != null ? target.gameplayCamera.transform.position : target.transform.position + Vector3.up * 1.6f;
                    Vector3 targetForward = target.gameplayCamera != null ? target.gameplayCamera.transform.forward : target.transform.forward;
                    // Example: eye at (0, 1.6, 0) looking along +Z gives a snap point of (0, 2.0,
                    // -1.6), which is 1.6 m behind and 0.4 m above.
                    Vector3 snapPos = eyePos - (targetForward * 1.6f) + (Vector3.up * 0.4f);

                    LocalGhostPosition = snapPos;
                    specCam.transform.position = snapPos;

                    // Look at our teammate
                    ghostYaw = target.transform.eulerAngles.y;
                    ghostPitch = 12f;
                    specCam.transform.rotation = Quaternion.Euler(ghostPitch, ghostYaw, 0f);

                    // The ghost takes on the teammate's inside/outside state, so audio and
                    // visibility treat the ghost as being in the same area.
                    localPlayer.isInsideFactory = target.isInsideFactory;
                    SendGhostPosition(localPlayer, snapPos);
                    lastSyncedPos = snapPos;
                    Plugin.Log?.LogInfo($"[GhostSystem] Ghost snapped directly to teammate {target.playerUsername}.");
                }
            }
        }

        private void UpdateAllGhostEntities(PlayerControllerB localPlayer)
        {
            HashSet<ulong> livingPlayerIds = new HashSet<ulong>();

            for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
            {
                var p = StartOfRound.Instance.allPlayerScripts[i];
                if (p == null || !p.isPlayerControlled) continue;

                ulong playerId = p.playerClientId;

                if (!p.isPlayerDead)
                {
                    livingPlayerIds.Add(playerId);

                    // Sync spatial audio transform for voice chat
                    if (p.currentVoiceChatAudioSource != null && p != localPlayer)
                    {
                        Transform camTrans = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
                        p.currentVoiceChatAudioSource.transform.position = camTrans.position;
                    }
                }
                else
                {
                    // Player is Dead. Resolve Ghost Position.
                    Vector3 ghostPos;
                    if (p == localPlayer)
                    {
                        ghostPos = LocalGhostPosition;
                    }
                    else if (p.serverPlayerPosition != Vector3.zero)
                    {
                        ghostPos = p.serverPlayerPosition;
                    }
                    else
                    {
                        ghostPos = p.transform.position;
                    }

                    // Spawn or reposition ghost visual
                    if (!activeGhostEntities.TryGetValue(playerId, out GhostVisualEntity entity) || entity == null)
                    {
                        // An empty username falls back to a label built from the client id.
                        string displayName = string.IsNullOrEmpty(p.playerUsername) ? $"Player #{playerId}" : p.playerUsername;
                        entity = GhostVisualEntity.Create(playerId, displayName, ghostPos);
                        activeGhostEntities[playerId] = entity;
                    }
                    else
                    {
                        entity.UpdateTargetPosition(ghostPos);
                    }

                    // Proximity / Global Voice Adjustments
                    if (p != localPlayer && Configuration.EnableGhostProximityVoice.Value)
                    {
                        if (p.voicePlayerState != null)
                        {
                            // NEVER query p.IsMuted — it may return true due to external lobby locks
                            // or stale voice chat state, which would silence dead teammates entirely.
                            p.voicePlayerState.IsLocallyMuted = false;

                            // Living listeners hear ghosts at the configured volume with 3D
                            // falloff; dead listeners hear them at full volume.
                            if (!localPlayer.isPlayerDead)
                            {
                                // Living listener: Proximity 3D audio (fades out over distance)
                                p.voicePlayerState.Volume = Configuration.GhostVoiceVolume.Value;
                                p.voicePlayerState.IsLocallyMuted = false;
                            }
                            else
                            {
                                // Dead listener: Global spectral voice (hear all dead teammates at full volume)
                                p.voicePlayerState.Volume = 1.0f;
                                p.voicePlayerState.IsLocallyMuted = false;
                            }
                        }

                        if (p.currentVoiceChatAudioSource != null)
                        {
                            if (localPlayer.isPlayerDead)
                            {
                                // Play audio as 2D for dead listener to hear them globally without any spatialization or filtering.
                                if (p.currentVoiceChatIngameSettings != null)
                                {
                                    p.currentVoiceChatIngameSettings.set2D = true; // Force 2D playback
                                }
                                // A spatialBlend of 0 makes the source fully 2D, so distance and
                                // panning no longer affect it.
                                p.currentVoiceChatAudioSource.spatialBlend = 0f;
                                p.currentVoiceChatAudioSource.panStereo = 0f;
                                p.currentVoiceChatAudioSource.bypassListenerEffects = true;
                                p.currentVoiceChatAudioSource.bypassEffects = true;
                            }
                            else
                            {
                                // Living listener: Position audio at this ghost's spectral position
                                if (ghostPos != Vector3.zero)
                                {
                                    p.currentVoiceChatAudioSource.transform.position = ghostPos;
                                }
                                // Restore spatialization
                                p.currentVoiceChatAudioSource.spatialBlend = 1f;
                                // With linear rolloff the voice is at full volume within 2 m and
                                // silent beyond 25 m.
                                p.currentVoiceChatAudioSource.minDistance = 2f;
                                p.currentVoiceChatAudioSource.maxDistance = 25f;
                                p.currentVoiceChatAudioSource.rolloffMode = AudioRolloffMode.Linear;
                                p.currentVoiceChatAudioSource.bypassListenerEffects = true;
                                p.currentVoiceChatAudioSource.bypassEffects = true;
                                if (p.currentVoiceChatIngameSettings != null)
                                {
                                    p.currentVoiceChatIngameSettings.set2D = false; // Restore 3D spatial setting
                                }
                            }
                        }
                    }
                }
            }

            // Clean up ghost entities for players who are alive again
            List<ulong> revivedEntityIds = new List<ulong>();
            // Ids are gathered first and removed in a second loop because removing from a
            // Dictionary while enumerating it throws.
            foreach (var kvp in activeGhostEntities)
            {
                if (livingPlayerIds.Contains(kvp.Key))
                {
                    // Entities are removed here only when their owner is alive again this frame;
                    // an id that leaves allPlayerScripts or stops being controlled keeps its
                    // entity until OnReviveAll or OnDestroy.
                    revivedEntityIds.Add(kvp.Key);
                }
            }

            for (int i = 0; i < revivedEntityIds.Count; i++)
            {
                ulong id = revivedEntityIds[i];
                if (activeGhostEntities.TryGetValue(id, out GhostVisualEntity entity) && entity != null)
                {
                    entity.SafeDestroy();
                }
                activeGhostEntities.Remove(id);
            }
        }

        /// <summary>
        /// This is called both on the local revive and when the ship leaves. It clears all ghost
        /// state and returns voices to their normal settings.
        /// </summary>
        public void OnReviveAll()
        {
            // Destroy ghost light if present
            if (freecamSubtleLight != null)
            {
                // The light sits on the spectate camera, so its GameObject is destroyed and not
                // just disabled. LateUpdate makes a new one when it is needed.
                UnityEngine.Object.Destroy(freecamSubtleLight.gameObject);
                freecamSubtleLight = null;
            }

            // Destroy all ghost entities
            foreach (var obj in activeGhostEntities.Values)
            {
                if (obj != null)
                {
                    obj.SafeDestroy();
                }
            }
            activeGhostEntities.Clear();

            if (StartOfRound.Instance != null)
            {
                StartOfRound.Instance.overrideSpectateCamera = false;
            }

            // Setting this to zero marks that there is no local ghost, which is the value
            // GetGhostPosition checks.
            LocalGhostPosition = Vector3.zero;
            // Free-fly is set again so the next death starts in free-fly mode.
            IsFreeFly = true;
            ResetAllPlayerVoiceEffectsCleanly();
            Plugin.Log?.LogInfo("[GhostSystem] All dead players revived -> Reset ghost state.");
        }

        public static void ResetAllPlayerVoiceEffectsCleanly()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.allPlayerScripts == null) return;

            // First, restore audio listener back to living player cam or spectate cam so that
            // all voice audio sources resume their correct spatial position / velocity calculations.
            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer != null)
            {
                try
                {
                    if (!localPlayer.isPlayerDead && localPlayer.gameplayCamera != null)
                    {
                        localPlayer.ChangeAudioListenerToObject(localPlayer.gameplayCamera.gameObject);
                    }
                    else if (localPlayer.isPlayerDead && StartOfRound.Instance != null && StartOfRound.Instance.spectateCamera != null)
                    {
                        localPlayer.ChangeAudioListenerToObject(StartOfRound.Instance.spectateCamera.gameObject);
                    }
                }
                catch { }
            }

            for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
            {
                var p = StartOfRound.Instance.allPlayerScripts[i];
                if (p == null) continue;

                // 1. Clear voice muffling flag
                p.voiceMuffledByEnemy = false;

                // 2. Clean up spatial processors on their voice audio source
                if (p.currentVoiceChatAudioSource != null)
                {
                    var src = p.currentVoiceChatAudioSource;

                    // Hard-snap audio source position to their ghost/living position so cached
                    // spatial-blending distance is correct on next UpdatePlayerVoiceEffects tick.
                    Transform camTrans = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
                    // Living players snap to their head camera; dead players without one snap to
                    // their body transform.
                    src.transform.position = camTrans.position;

                    src.bypassListenerEffects = false;
                    src.bypassEffects = false;
                    src.spatialBlend = 1.0f;
                    src.panStereo = 0f;

                    // Restore OccludeAudio processor if present
                    var occlude = src.GetComponent<OccludeAudio>();
                    if (occlude != null)
                    {
                        occlude.enabled = true;
                        occlude.overridingLowPass = false;
                        // 20000 Hz is about the top of human hearing, so the low-pass is
                        // effectively open.
                        occlude.lowPassOverride = 20000f;
                    }

                    // Restore AudioLowPassFilter
                    var lp = src.GetComponent<AudioLowPassFilter>();
                    if (lp != null)
                    {
                        lp.enabled = true;
                        lp.cutoffFrequency = 20000f;
                        lp.lowpassResonanceQ = 1f;
                    }

                    // Restore AudioHighPassFilter if it is attached
                    var hp = src.GetComponent<AudioHighPassFilter>();
                    if (hp != null)
                    {
                        hp.enabled = true;
                        // A 10 Hz high-pass leaves the voice effectively untouched.
                        hp.cutoffFrequency = 10f; // Minimal cutoff
                    }
                }

                // 3. Restore spectral spatial settings
                if (p.currentVoiceChatIngameSettings != null)
                {
                    p.currentVoiceChatIngameSettings.set2D = false;
                }

                // 4. Clear locally muted state and restore full volume
                if (p.voicePlayerState != null)
                {
                    p.voicePlayerState.Volume = 1.0f;
                    p.voicePlayerState.IsLocallyMuted = false;
                }
            }

            // 5. Force a synchronous vanilla effect update so the next frame has correct velocities
            try
            {
                // Running the vanilla voice-effects pass right away reapplies occlusion and
                // muffling before the next frame. Failures are ignored.
                StartOfRound.Instance.UpdatePlayerVoiceEffects();
            }
            catch { }
        }

        public void OnShipLeave()
        {
            OnReviveAll();
        }

        private void OnGUI()
        {
            if (!Configuration.EnablePeakGhostSystem.Value) return;

            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || StartOfRound.Instance == null) return;

            // Do NOT draw ghost HUD badges or pill bars when survey ends or everyone is in Orbit.
            if (StartOfRound.Instance.allPlayersDead) return;

            // GUI.skin can only be read inside OnGUI, so styles are built lazily here instead of
            // in Awake.
            if (!stylesInitialized) InitStyles();

            // Badges are projected through whichever camera is actually rendering: the gameplay
            // camera while alive, otherwise the spectate camera.
            Camera renderCam = !localPlayer.isPlayerDead && localPlayer.gameplayCamera != null && localPlayer.gameplayCamera.enabled
                             ? localPlayer.gameplayCamera
                             : StartOfRound.Instance.spectateCamera;

            if (renderCam == null) return;

            // 1. Draw floating HUD badges above dead players
            if (Configuration.ShowGhostHudIcons.Value)
            {
                for (int i = 0; i < StartOfRound.Instance.allPlayerScripts.Length; i++)
                {
                    var p = StartOfRound.Instance.allPlayerScripts[i];
                    if (p == null || !p.isPlayerDead || !p.isPlayerControlled) continue;
                    // The local badge is hidden in free-fly because it would sit right at the
                    // camera position.
                    if (p == localPlayer && IsFreeFly) continue; // Don't draw badge for ourselves if in free-fly mode

                    Vector3 pos = GetGhostPosition(p) + Vector3.up * 0.4f;
                    Vector3 screenPt = renderCam.WorldToScreenPoint(pos);

                    // A positive z means the point is in front of the camera. Badges closer than
                    // 0.45 m are skipped so they do not fill the screen.
                    if (screenPt.z > 0.45f)
                    {
                        int dist = Mathf.RoundToInt(Vector3.Distance(renderCam.transform.position, pos));
                        // WorldToScreenPoint counts y from the bottom but IMGUI counts from the
                        // top, so y is flipped.
                        Vector2 drawPos = new Vector2(screenPt.x, Screen.height - screenPt.y);
                        DrawGhostBadge(drawPos, p.playerUsername, dist);
                    }
                }
            }

            // 2. Draw Custom Free-Fly HUD Instruction Bar
            if (localPlayer.isPlayerDead)
            {
                DrawGhostHudBar();
            }
        }

        private void DrawGhostBadge(Vector2 screenPos, string username, int distanceMeters)
        {
            string nameLabel = $"{username} • {distanceMeters}m";
            GUIContent content = new GUIContent(nameLabel);
            Vector2 nameSize = nameBadgeStyle.CalcSize(content);

            float iconSize = 24f;
            float padding = 8f;
            // Example: a 100-pixel label gives a pill width of 24 + 100 + 20 = 144 pixels.
            float pillWidth = iconSize + nameSize.x + (padding * 2.5f);
            float pillHeight = Mathf.Max(iconSize, nameSize.y) + 6f;

            Rect pillRect = new Rect(screenPos.x - pillWidth * 0.5f, screenPos.y - pillHeight * 0.5f, pillWidth, pillHeight);

            // Draw semi-transparent pill background
            if (pillBgTex != null)
            {
                GUI.DrawTexture(pillRect, pillBgTex);
            }

            // Draw ghost icon sprite inside the pill
            if (ghostIconTex != null)
            {
                Rect iconRect = new Rect(pillRect.x + padding, pillRect.y + (pillHeight - iconSize) * 0.5f, iconSize, iconSize);
                GUI.DrawTexture(iconRect, ghostIconTex, ScaleMode.ScaleToFit);
            }

            // Draw username and distance label
            Rect nameRect = new Rect(pillRect.x + iconSize + (padding * 1.5f), pillRect.y + (pillHeight - nameSize.y) * 0.5f, nameSize.x, nameSize.y);
            GUI.Label(nameRect, nameLabel, nameBadgeStyle);
        }

        private void DrawGhostHudBar()
        {
            // Draw nice HUD instructions at bottom center
            float barWidth = 640f;
            float barHeight = 36f;
            float x = (Screen.width - barWidth) * 0.5f;
            float y = Screen.height - barHeight - 20f;

            Rect barRect = new Rect(x, y, barWidth, barHeight);
            if (pillBgTex != null)
            {
                GUI.DrawTexture(barRect, pillBgTex);
            }

            string label = IsFreeFly
                ? "👻 [PEAK GHOST] WASD: Fly | Shift: Sprint | Space/Ctrl: Up/Down | [E]: Snap to Friend/Door | [Q]: Spectate"
                : "🎥 [SPECTATING] Press [Q] to switch back to Ghost Free-Fly Mode";

            GUI.Label(barRect, label, hudInstructionStyle);
        }

        private void InitStyles()
        {
            if (stylesInitialized) return;

            // Badge name style: modern, compact, bold, glowing spectral cyan
            nameBadgeStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            nameBadgeStyle.normal.textColor = new Color(0.72f, 0.95f, 1f, 1f);

            // HUD Instruction bar style: sleek and centered
            hudInstructionStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            hudInstructionStyle.normal.textColor = new Color(0.9f, 0.96f, 1f, 0.95f);

            stylesInitialized = true;
        }

        /// <summary>
        /// Generates a stylized, high-resolution pixel-art ghost sprite in RGBA.
        /// </summary>
        private Texture2D GenerateGhostTexture()
        {
            int size = 48;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);

            Color blank = new Color(0, 0, 0, 0);
            Color ghostWhite = new Color(0.9f, 0.97f, 1f, 0.96f);   // Crisp white-cyan majority
            Color haloCyan = new Color(0.4f, 0.85f, 1f, 0.5f);     // Soft cyan outline halo
            Color dark = new Color(0.08f, 0.12f, 0.18f, 0.95f); // Sharp eyes / mouth outline
            Color highlight = new Color(1f, 1f, 1f, 0.95f);        // Pupils / highlight

            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    // The loops treat x as the vertical axis and y as the horizontal one, so
                    // pixels are written with SetPixel(y, x). The head is centred at row 31,
                    // column 24, and the eyes at columns 19 and 29.
                    float dy = y - 24f; // offset from head center (24,31)
                    float dx = x - 31f;
                    float distHead = Mathf.Sqrt(dy * dy + dx * dx);

                    // The head is the upper half-disc of radius 15. Below row 31 the body widens
                    // linearly from 15 to 17 as it goes down to row 12.
                    bool insideHead = (x >= 31 && distHead <= 15f);
                    float edgeWidth = Mathf.Lerp(15f, 17.0f, ((31f - x) / 19f)); // Tapers off toward bottom
                    bool insideBody = (x >= 12 && x <= 31 && Mathf.Abs(dy) <= edgeWidth);

                    // Wavy bottom edge
                    float bottomWave = Mathf.Sin((dy + 17f) / 34f * Mathf.PI * 4f) * 3f;
                    bool insideWave = (x >= 8 && x < 12 && Mathf.Abs(dy) <= 17f && x >= 8f + bottomWave);

                    if (insideHead || insideBody || insideWave)
                    {
                        // Hollow black eyes
                        float distEye1 = ((y - 19f) * (y - 19f) / 4.84f) + ((x - 29f) * (x - 29f) / 14.44f);
                        float distEye2 = ((y - 29f) * (y - 29f) / 4.84f) + ((x - 29f) * (x - 29f) / 14.44f);

                        if (distEye1 <= 1.0f || distEye2 <= 1.0f)
                        {
                            if ((y == 20 && x == 31) || (y == 30 && x == 31))
                            {
                                tex.SetPixel(y, x, highlight);
                            }
                            else
                            {
                                tex.SetPixel(y, x, dark);
                            }
                        }
                        else
                        {
                            tex.SetPixel(y, x, ghostWhite);
                        }
                    }
                    else
                    {
                        // Outer glow outline
                        bool nearHead = Mathf.Abs(distHead - 15f) < 3.0f;
                        bool nearBody = Mathf.Abs(Mathf.Abs(dy) - edgeWidth) < 3.0f;
                        if ((nearHead || nearBody) && x >= 6 && x <= 47)
                        {
                            tex.SetPixel(y, x, haloCyan);
                        }
                        else
                        {
                            tex.SetPixel(y, x, blank);
                        }
                    }
                }
            }

            tex.Apply();
            return tex;
        }

        private Texture2D GeneratePillBackground()
        {
            // A single pixel is enough because DrawTexture stretches it over any rectangle.
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            Color bg = new Color(0.04f, 0.08f, 0.14f, 0.72f); // Nice dark translucent blue-black glass
            tex.SetPixel(0, 0, bg);
            tex.Apply();
            return tex;
        }

        private void OnDestroy()
        {
            // Entities are separate objects, so they are destroyed here along with the manager.
            foreach (var entity in activeGhostEntities.Values)
            {
                if (entity != null) entity.SafeDestroy();
            }
            activeGhostEntities.Clear();
        }
    }
}
