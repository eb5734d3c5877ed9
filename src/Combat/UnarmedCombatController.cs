/*
 * Runs the local player's unarmed fighting from one hidden component that survives scene loads and
 * polls input every frame in Update. Update gates everything through CanFight, then handles the
 * Alt toggle, the punch and the kick in that order, pacing each attack with a next-allowed
 * timestamp. Punch and Kick both pick their target with FindEnemyInFront, a distance-and-angle
 * scan of every live EnemyAI. A kick that finds no enemy falls back to FindLockedDoorInFront. The
 * arm and leg viewmodels are built under the player's gameplay camera the first time they are
 * needed, and are only shown or hidden after that.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DungeonSizeLimiter.Combat
{
    /// <summary>
    /// Brutal Half-Life melee for the local player: ALT toggles brawl (arm viewmodel, LMB punches
    /// for PunchDamage), MMB kicks for KickDamage with a synced knockback and stun, and a kick
    /// opens a locked door, one attempt per player per door.
    /// </summary>
    public class UnarmedCombatController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake as well as in GetOrCreate. Awake runs inside AddComponent, so Instance
        /// already points at the new component before AddComponent returns.
        /// </summary>
        public static UnarmedCombatController Instance { get; private set; }

        /// <summary>
        /// Gates punches only. Kicks work whether or not brawl mode is on.
        /// </summary>
        public bool IsBrawling { get; private set; }

        /// <summary>
        /// Ranges are measured from the camera position to the enemy's transform position, not to
        /// its collider.
        /// </summary>
        private const float PunchRange = 2.2f;
        private const float KickRange = 2.6f;
        /// <summary>
        /// Cooldowns are enforced by storing the next allowed time: a punch at t = 10.0 blocks
        /// further punches until t = 10.45.
        /// </summary>
        private const float PunchCooldown = 0.45f;
        private const float KickCooldown = 0.9f;
        /// <summary>
        /// Written straight into the enemy's stunNormalizedTimer and also sent with the kick
        /// broadcast.
        /// </summary>
        private const float KickStunDuration = 2.5f;

        /// <summary>
        /// Starts at zero, so the first press is always allowed because Time.time is never
        /// negative.
        /// </summary>
        private float nextPunchTime = 0f;
        private float nextKickTime = 0f;
        /// <summary>
        /// The time at which Update hides the leg again after a kick.
        /// </summary>
        private float legHideTime = 0f;
        private AudioSource audioSource;
        /// <summary>
        /// Built once, then reused for every later toggle while it exists.
        /// </summary>
        private GameObject armsViewModel;
        private GameObject legViewModel;
        // Doors this player has already tried to kick open.
        private readonly HashSet<int> kickedDoors = new HashSet<int>();

        public static UnarmedCombatController GetOrCreate()
        {
            if (Instance != null) return Instance;

            GameObject obj = new GameObject("DungeonSizeLimiter_UnarmedCombatController");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps it alive across level loads.
            obj.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(obj);
            Instance = obj.AddComponent<UnarmedCombatController>();
            return Instance;
        }

        private void Awake()
        {
            Instance = this;
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            // A spatialBlend of 0 makes the source 2D, so every effect plays at full volume
            // wherever the object sits.
            audioSource.spatialBlend = 0f;
        }

        private void Update()
        {
            // An exception is logged with its message only, and the rest of that frame's steps are
            // skipped. The next frame tries again from the top.
            try
            {
                PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (!CanFight(player))
                {
                    // Losing the ability to fight, for example by dying or opening the menu,
                    // forces brawl mode off and hides the arms.
                    if (IsBrawling) SetBrawling(false, null);
                    return;
                }

                Keyboard keyboard = Keyboard.current;
                Mouse mouse = Mouse.current;

                // Either Alt key toggles, and pressing both in the same frame still toggles only
                // once.
                if (keyboard != null && (keyboard.leftAltKey.wasPressedThisFrame || keyboard.rightAltKey.wasPressedThisFrame))
                {
                    SetBrawling(!IsBrawling, player);
                }

                // The toggle is handled first, so pressing Alt and clicking in the same frame
                // punches if the toggle just turned brawl mode on.
                if (IsBrawling && mouse != null && mouse.leftButton.wasPressedThisFrame && Time.time >= nextPunchTime)
                {
                    nextPunchTime = Time.time + PunchCooldown;
                    Punch(player);
                }

                // Not gated on IsBrawling.
                if (mouse != null && mouse.middleButton.wasPressedThisFrame && Time.time >= nextKickTime)
                {
                    nextKickTime = Time.time + KickCooldown;
                    Kick(player);
                }

                if (legViewModel != null && legViewModel.activeSelf && Time.time >= legHideTime)
                {
                    legViewModel.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[UnarmedCombat] Update error: {ex.Message}");
            }
        }

        /// <summary>
        /// Fighting is refused while the player is not controlled, is dead, is typing, is in a
        /// special animation, is on a ladder or has the quick menu open.
        /// </summary>
        private static bool CanFight(PlayerControllerB player)
        {
            if (player == null || !player.isPlayerControlled || player.isPlayerDead) return false;
            if (player.isTypingChat || player.inSpecialInteractAnimation || player.isClimbingLadder) return false;
            if (player.quickMenuManager != null && player.quickMenuManager.isMenuOpen) return false;
            return true;
        }

        private void SetBrawling(bool brawling, PlayerControllerB player)
        {
            IsBrawling = brawling;
            if (brawling)
            {
                // The arms are only built when a camera exists. If it is missing, brawl mode still
                // turns on, but no arms are shown.
                if (armsViewModel == null && player != null && player.gameplayCamera != null)
                {
                    armsViewModel = new GameObject("UnarmedCombat_Arms");
                    armsViewModel.transform.SetParent(player.gameplayCamera.transform, false);
                    // Positions are in camera space: 0.25 m to each side, 0.3 m below and 0.45 m
                    // ahead of the camera.
                    CreateViewModelPart(armsViewModel.transform, "LeftArm", CombatAssetLoader.GetLeftArmMesh(), CombatAssetLoader.GetArmsAtlasTexture(), new Vector3(-0.25f, -0.3f, 0.45f));
                    CreateViewModelPart(armsViewModel.transform, "RightArm", CombatAssetLoader.GetRightArmMesh(), CombatAssetLoader.GetArmsAtlasTexture(), new Vector3(0.25f, -0.3f, 0.45f));
                }
                if (armsViewModel != null) armsViewModel.SetActive(true);
                PlaySfx(CombatAssetLoader.GetKnuckleSFX());
                Plugin.Log?.LogInfo("[UnarmedCombat] Brawl mode ON.");
            }
            else
            {
                if (armsViewModel != null) armsViewModel.SetActive(false);
                Plugin.Log?.LogInfo("[UnarmedCombat] Brawl mode OFF.");
            }
        }

        /// <summary>
        /// worldPositionStays is false, so localPosition is relative to the parent. Each call
        /// creates a fresh Material.
        /// </summary>
        private static GameObject CreateViewModelPart(Transform parent, string name, Mesh mesh, Texture2D atlas, Vector3 localPosition)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.AddComponent<MeshFilter>().mesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.material = new Material(Shader.Find("HDRP/Lit"));
            renderer.material.mainTexture = atlas;
            return part;
        }

        private void Punch(PlayerControllerB player)
        {
            // The swing sound always plays; the hit sound plays only when an enemy is found.
            PlaySfx(CombatAssetLoader.GetPunchSwingSFX());
            EnemyAI enemy = FindEnemyInFront(player, PunchRange);
            if (enemy == null) return;

            // The hit direction is the full camera forward, vertical part included, unlike the
            // kick's flattened direction.
            enemy.HitEnemyOnLocalClient(Configuration.PunchDamage.Value, player.gameplayCamera.transform.forward, player, true, -1);
            PlaySfx(CombatAssetLoader.GetRandomPunchSFX());
            Plugin.Log?.LogInfo($"[UnarmedCombat] Punch hit {enemy.enemyType?.enemyName ?? enemy.name} for {Configuration.PunchDamage.Value}.");
        }

        private void Kick(PlayerControllerB player)
        {
            if (legViewModel == null && player.gameplayCamera != null)
            {
                // The leg is parented straight to the camera, with no container object as the arms
                // have.
                legViewModel = CreateViewModelPart(player.gameplayCamera.transform, "UnarmedCombat_Leg", CombatAssetLoader.GetLegMesh(), CombatAssetLoader.GetLegAtlasTexture(), new Vector3(0.1f, -0.6f, 0.5f));
            }
            if (legViewModel != null)
            {
                legViewModel.SetActive(true);
                // The leg is shown for 0.4 s. The 0.9 s kick cooldown is longer, so the leg is
                // always hidden before the next kick.
                legHideTime = Time.time + 0.4f;
            }
            PlaySfx(CombatAssetLoader.GetKickSFX());

            Vector3 pushDir = player.gameplayCamera.transform.forward;
            pushDir.y = 0f;
            // The push is kept horizontal. Looking straight up gives forward (0,1,0), which
            // flattens to (0,0,0) with a squared length of 0, so the body's forward is used
            // instead.
            pushDir = pushDir.sqrMagnitude > 0.0001f ? pushDir.normalized : player.transform.forward;

            EnemyAI enemy = FindEnemyInFront(player, KickRange);
            if (enemy != null)
            {
                enemy.HitEnemyOnLocalClient(Configuration.KickDamage.Value, pushDir, player, true, -1);
                // isEnemyDead is read right after the hit. Whether it has already turned true
                // depends on the enemy's own HitEnemy.
                PlaySfx(enemy.isEnemyDead ? CombatAssetLoader.GetBoneSnapSFX() : CombatAssetLoader.GetHitHeavySFX());
                // Replaces any stun already running, even a longer one. The broadcast carries the
                // same duration to the other clients.
                enemy.stunNormalizedTimer = KickStunDuration;
                CombatSyncManager.BroadcastKick(enemy, pushDir, Configuration.KickKnockbackForce.Value, KickStunDuration);
                Plugin.Log?.LogInfo($"[UnarmedCombat] Kick hit {enemy.enemyType?.enemyName ?? enemy.name} for {Configuration.KickDamage.Value}.");
                // A kick that hits an enemy never tries a door.
                return;
            }

            DoorLock door = FindLockedDoorInFront(player);
            // HashSet.Add returns false on a second try, so each door gets one kick attempt. The
            // set is never cleared in this class. The door checked is the first locked one found
            // in range, so a door that was already tried can take the kick while another locked
            // door stays shut.
            if (door != null && kickedDoors.Add(door.GetInstanceID()))
            {
                // The door is unlocked before it is opened, because it is still locked at this
                // point.
                door.UnlockDoorSyncWithServer();
                door.OpenOrCloseDoor(player);
                PlaySfx(CombatAssetLoader.GetHitHeavySFX());
                Plugin.Log?.LogInfo("[UnarmedCombat] Kicked a locked door open.");
            }
        }

        /// <summary>
        /// The nearest live enemy within range and 60 degrees of the view direction. Found by
        /// distance and angle, with no physics cast, as RevivePatches' fallback does.
        /// </summary>
        private static EnemyAI FindEnemyInFront(PlayerControllerB player, float range)
        {
            Transform view = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            EnemyAI best = null;
            // Starts at the range, so only enemies inside it qualify, and each match shrinks the
            // limit so the nearest one wins.
            float bestDist = range;
            // Scans every active EnemyAI on each call.
            foreach (EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>())
            {
                if (enemy == null || enemy.isEnemyDead) continue;
                Vector3 to = enemy.transform.position - view.position;
                float dist = to.magnitude;
                if (dist > bestDist) continue;
                // Within 0.3 m the angle test is skipped. An enemy 0.2 m away is taken at any
                // angle, while one 1.5 m away and 70° off the view is skipped.
                if (dist > 0.3f && Vector3.Angle(view.forward, to) > 60f) continue;
                best = enemy;
                bestDist = dist;
            }
            return best;
        }

        /// <summary>
        /// Returns the first match in FindObjectsOfType order, not the nearest. It uses the same
        /// 60° cone with no close-range exception.
        /// </summary>
        private static DoorLock FindLockedDoorInFront(PlayerControllerB player)
        {
            Transform view = player.gameplayCamera != null ? player.gameplayCamera.transform : player.transform;
            foreach (DoorLock door in UnityEngine.Object.FindObjectsOfType<DoorLock>())
            {
                if (door == null || !door.isLocked) continue;
                Vector3 to = door.transform.position - view.position;
                if (to.magnitude <= KickRange && Vector3.Angle(view.forward, to) <= 60f) return door;
            }
            return null;
        }

        private void PlaySfx(AudioClip clip)
        {
            // PlayOneShot lets clips overlap, so a swing and a hit sound can play together.
            if (clip != null && audioSource != null) audioSource.PlayOneShot(clip);
        }
    }
}
