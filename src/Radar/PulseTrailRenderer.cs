/*
 * Shows the way to a facility entrance for a limited time, from one hidden component that survives
 * scene loads. Awake builds a disabled LineRenderer and a hidden sprite beacon. TriggerPulse picks
 * the target, records the start time and draws the first frame. Tick is then expected every frame:
 * it redraws through UpdateVisuals until PulseDuration runs out or the player dies or goes inside,
 * and then calls StopPulse. UpdateVisuals writes distanceToTarget, which OnGUI reads to print the
 * readout while IsPulsing holds.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace DungeonSizeLimiter.Radar
{
    /// <summary>
    /// Draws the entrance radar: on a scan outside the facility, a trail along the NavMesh path
    /// from the local player to the entrance, with a wave running along it for PulseDuration
    /// seconds, a camera-facing beacon over the door and a distance readout at the bottom right
    /// of the visor. HUDScanPatch starts a pulse and ticks it; ship leave stops it.
    /// </summary>
    public class PulseTrailRenderer : MonoBehaviour
    {
        /// <summary>
        /// Set both in GetOrCreate and in Awake, which runs inside AddComponent.
        /// </summary>
        public static PulseTrailRenderer Instance { get; private set; }

        public bool IsPulsing { get; private set; }

        private LineRenderer trail;
        private GameObject beacon;
        private SpriteRenderer beaconRenderer;
        private GUIStyle distanceStyle;
        /// <summary>
        /// Reused on every frame. CalculatePath overwrites its corners each time.
        /// </summary>
        private readonly NavMeshPath navPath = new NavMeshPath();
        private Vector3 targetPosition;
        private bool targetIsFireExit;
        private float pulseStartTime;
        /// <summary>
        /// The length of the drawn path, not the straight-line distance.
        /// </summary>
        private float distanceToTarget;

        public static PulseTrailRenderer GetOrCreate()
        {
            if (Instance != null) return Instance;

            GameObject obj = new GameObject("DungeonSizeLimiter_PulseTrailRenderer");
            obj.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(obj);
            Instance = obj.AddComponent<PulseTrailRenderer>();
            return Instance;
        }

        private void Awake()
        {
            Instance = this;

            GameObject trailObj = new GameObject("EntranceRadar_Trail");
            trailObj.transform.SetParent(transform, false);
            trail = trailObj.AddComponent<LineRenderer>();
            // World-space points, so moving this object does not move the trail.
            trail.useWorldSpace = true;
            trail.positionCount = 0;
            trail.numCapVertices = 4;
            // Sprites/Default uses vertex colours, which lets the trail's colours and gradient
            // show.
            trail.material = new Material(Shader.Find("Sprites/Default"));
            trail.enabled = false;

            beacon = new GameObject("EntranceRadar_Beacon");
            beacon.transform.SetParent(transform, false);
            beaconRenderer = beacon.AddComponent<SpriteRenderer>();
            beacon.SetActive(false);
        }

        /// <summary>
        /// Starts a pulse toward the entrance TargetMode names, if the local player is outside and
        /// an entrance is known.
        /// </summary>
        public void TriggerPulse()
        {
            try
            {
                PlayerControllerB player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                if (player == null || player.isPlayerDead || player.isInsideFactory) return;

                Vector3 target = EntranceManager.GetEntranceNavPosition(player.transform.position);
                // Vector3.zero is treated as "no entrance known", so an entrance exactly at the
                // world origin would be ignored.
                if (target == Vector3.zero) return;

                targetPosition = target;
                // Fire exit or main entrance is decided by the nearest entrance teleporter, which
                // also picks the beacon icon and the label text.
                targetIsFireExit = IsFireExitAt(target);
                beaconRenderer.sprite = targetIsFireExit ? EntranceManager.GetFireExitIconSprite() : EntranceManager.GetEntranceIconSprite();
                beaconRenderer.color = Configuration.TrailColor;

                // Calling TriggerPulse again while a pulse is running restarts it with a fresh
                // start time and target.
                pulseStartTime = Time.time;
                IsPulsing = true;
                trail.enabled = true;
                beacon.SetActive(true);
                // Draws straight away, so the trail is not empty before the first Tick.
                UpdateVisuals(player);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[EntranceRadar] TriggerPulse error: {ex.Message}");
            }
        }

        /// <summary>Called every frame for the local player; keeps the pulse following them.</summary>
        public void Tick(PlayerControllerB player)
        {
            if (!IsPulsing) return;
            try
            {
                // Ends on the first Tick after the duration has passed. With a PulseDuration of 10
                // and a start at t = 100, it ends on the first Tick after t = 110.
                if (player == null || player.isPlayerDead || player.isInsideFactory || Time.time - pulseStartTime > Configuration.PulseDuration.Value)
                {
                    StopPulse();
                    return;
                }
                UpdateVisuals(player);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[EntranceRadar] Tick error: {ex.Message}");
                // Stops the pulse on any error, so a failing pulse does not log on every frame.
                StopPulse();
            }
        }

        public void StopPulse()
        {
            IsPulsing = false;
            if (trail != null)
            {
                trail.positionCount = 0;
                trail.enabled = false;
            }
            if (beacon != null) beacon.SetActive(false);
        }

        private void UpdateVisuals(PlayerControllerB player)
        {
            Vector3 start = player.transform.position;
            // Falls back to a straight line when no path is found or it has fewer than two
            // corners.
            Vector3[] corners = NavMesh.CalculatePath(start, targetPosition, NavMesh.AllAreas, navPath) && navPath.corners.Length >= 2
                ? navPath.corners
                : new[] { start, targetPosition };

            float lift = Configuration.HeightOffset.Value;
            float length = 0f;
            trail.positionCount = corners.Length;
            for (int i = 0; i < corners.Length; i++)
            {
                trail.SetPosition(i, corners[i] + Vector3.up * lift);
                // The length is summed over the unlifted corners, and an equal lift on every point
                // does not change it. For corners (0,0,0), (3,0,4) and (3,0,10) it is 5 + 6 = 11
                // m.
                if (i > 0) length += Vector3.Distance(corners[i - 1], corners[i]);
            }
            distanceToTarget = length;

            float width = Configuration.TrailWidth.Value;
            trail.startWidth = width;
            trail.endWidth = width;
            Color color = Configuration.TrailColor;
            trail.startColor = color;
            trail.endColor = color;

            // The wave is a bright band whose head runs along the path at PulseSpeed m/s and
            // starts over from the player when it reaches the door.
            float travelled = (Time.time - pulseStartTime) * Configuration.PulseSpeed.Value;
            // head is the wave's position as a fraction of the path. With PulseSpeed 10 and 1.5 s
            // elapsed, it has travelled 15 m; on an 11 m path, 15 % 11 = 4, so head = 4/11 ≈ 0.36.
            // A path of 0.01 m or less puts the band at the door.
            float head = length > 0.01f ? (travelled % length) / length : 1f;
            // Alpha is 0.35 along the path. It rises to 1 over 0.08 of the length behind the head
            // and falls back within 0.02 ahead of it. The gradient is rebuilt every frame.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(0.35f, 0f), new GradientAlphaKey(0.35f, Mathf.Max(0f, head - 0.08f)), new GradientAlphaKey(1f, head), new GradientAlphaKey(0.35f, Mathf.Min(1f, head + 0.02f)) });
            trail.colorGradient = gradient;

            // The beacon hangs 2.5 m above the entrance.
            beacon.transform.position = targetPosition + Vector3.up * 2.5f;
            Camera cam = player.gameplayCamera;
            // The equality check avoids calling LookRotation with a zero vector. The rotation
            // keeps the sprite turned toward the camera.
            if (cam != null && beacon.transform.position != cam.transform.position)
            {
                beacon.transform.rotation = Quaternion.LookRotation(beacon.transform.position - cam.transform.position);
            }
        }

        /// <summary>
        /// Only teleporters marked isEntranceToBuilding count. The one nearest the target decides:
        /// ID 0 means the main entrance, and any other ID a fire exit. With no teleporters at all,
        /// the answer is false.
        /// </summary>
        private static bool IsFireExitAt(Vector3 target)
        {
            EntranceTeleport nearest = null;
            float best = float.MaxValue;
            foreach (EntranceTeleport tp in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (tp == null || !tp.isEntranceToBuilding) continue;
                Vector3 pos = tp.entrancePoint != null ? tp.entrancePoint.position : tp.transform.position;
                float d = (pos - target).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = tp;
                }
            }
            return nearest != null && nearest.entranceId != 0;
        }

        private void OnGUI()
        {
            if (!IsPulsing) return;
            // The style is created inside OnGUI because GUI.skin is only usable there. Its colour
            // is taken once, so later TrailColor changes do not reach the label.
            if (distanceStyle == null)
            {
                distanceStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerRight };
                distanceStyle.normal.textColor = Configuration.TrailColor;
            }
            string label = targetIsFireExit ? "FIRE EXIT" : "MAIN ENTRANCE";
            // The 300 × 60 box sits 20 px from the right edge and 30 px above the bottom. F0
            // rounds the distance to whole metres, so 11.6 shows as 12 m.
            GUI.Label(new Rect(Screen.width - 320f, Screen.height - 90f, 300f, 60f), $"{label}\n{distanceToTarget:F0} m", distanceStyle);
        }
    }
}
