using System;
using UnityEngine;
using UnityEngine.AI;

namespace DungeonSizeLimiter.Radar
{
    /// <summary>
    /// Finds the facility's main entrance, keeps its position plus a NavMesh-snapped copy, and
    /// places a scan node above it. Vector3.zero means "not found" throughout.
    /// </summary>
    public static class EntranceManager
    {
        public static Vector3 MainEntrancePosition { get; private set; } = Vector3.zero;
        public static Vector3 MainEntranceNavPosition { get; private set; } = Vector3.zero;
        public static bool HasValidEntrance { get; private set; } = false;
        public static ScanNodeProperties ActiveScanNode { get; private set; } = null;
        public static EntranceTeleport BestEntrance { get; private set; } = null;

        private static GameObject scanNodeObject = null;
        private static Sprite fallbackReticleSprite = null;

        public static void Clear()
        {
            HasValidEntrance = false;
            MainEntrancePosition = Vector3.zero;
            MainEntranceNavPosition = Vector3.zero;
            BestEntrance = null;

            // Destroying the scan node lets the next successful refresh create a fresh one at the
            // new entrance position.
            if (scanNodeObject != null)
            {
                UnityEngine.Object.Destroy(scanNodeObject);
                scanNodeObject = null;
                ActiveScanNode = null;
            }
        }

        public static bool RefreshEntrances()
        {
            Vector3 found = Vector3.zero;
            BestEntrance = null;

            // Search scene for entrance teleports
            var teleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            EntranceTeleport external = null;
            // An outside entrance with entranceId 0 is preferred. Otherwise the first outside
            // entrance in FindObjectsOfType order is used, and that order is not guaranteed to be
            // stable.
            if (teleports != null && teleports.Length > 0)
            {
                // Look for external entrance (isEntranceToBuilding with entranceId == 0)
                for (int i = 0; i < teleports.Length; i++)
                {
                    var tp = teleports[i];
                    if (tp != null && tp.isEntranceToBuilding && tp.entranceId == 0)
                    {
                        external = tp;
                        break;
                    }
                }

                // If none with id 0, look for any that are isEntranceToBuilding
                if (external == null)
                {
                    for (int i = 0; i < teleports.Length; i++)
                    {
                        var tp = teleports[i];
                        if (tp != null && tp.isEntranceToBuilding)
                        {
                            external = tp;
                            break;
                        }
                    }
                }
            }

            if (external != null)
            {
                BestEntrance = external;
                // entrancePoint is where a player arrives through the door. The teleport's own
                // transform is used only when that point is unset.
                found = external.entrancePoint != null ? external.entrancePoint.position : external.transform.position;
                Plugin.Log?.LogInfo($"[EntranceRadar] Found door via EntranceTeleport '{external.name}' (entranceId: {external.entranceId}) at {found}");
            }
            else
            {
                // Fallback: RoundManager method
                if (RoundManager.Instance != null)
                {
                    try
                    {
                        found = RoundManager.FindMainEntrancePosition(true, true);
                        Plugin.Log?.LogInfo($"[EntranceRadar] Found door via RoundManager.FindMainEntrancePosition at {found}");
                    }
                    catch { }
                }
            }

            // Fallback 2: Search for entrance gameobjects by name
            if (found == Vector3.zero)
            {
                GameObject mainGo = GameObject.Find("EntranceTeleportA") ?? GameObject.Find("EntranceTeleportB") ?? GameObject.Find("MainEntrance");
                if (mainGo != null)
                {
                    found = mainGo.transform.position;
                    Plugin.Log?.LogInfo($"[EntranceRadar] Found door via GameObject search '{mainGo.name}' at {found}");
                }
            }

            if (found == Vector3.zero)
            {
                Plugin.Log?.LogWarning("[EntranceRadar] Unable to find main entrance door position in this scene.");
                HasValidEntrance = false;
                return false;
            }

            MainEntrancePosition = found;
            // Snaps to the nearest NavMesh point within 15 units. If none is found, the raw
            // position is kept so callers always get a usable value.
            if (NavMesh.SamplePosition(found, out NavMeshHit hit, 15f, NavMesh.AllAreas))
            {
                MainEntranceNavPosition = hit.position;
            }
            else
            {
                MainEntranceNavPosition = found;
            }

            HasValidEntrance = true;
            // The scan node is created only for the first valid entrance. A later refresh to a new
            // position leaves the old node where it is unless Clear ran first.
            EnsureScanNode();
            return true;
        }

        /// <summary>
        /// In NearestEntrance mode this picks the closest outside entrance to the player by squared
        /// distance, which gives the same order without a square root. Any other mode, or finding
        /// no entrance, returns the main entrance and refreshes it if it is not yet known.
        /// </summary>
        public static Vector3 GetEntrancePosition(Vector3 playerPosition)
        {
            if (Configuration.TargetMode.Value == "NearestEntrance")
            {
                var teleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                if (teleports != null && teleports.Length > 0)
                {
                    EntranceTeleport best = null;
                    float bestDist = float.MaxValue;
                    for (int i = 0; i < teleports.Length; i++)
                    {
                        var tp = teleports[i];
                        if (tp != null && tp.isEntranceToBuilding)
                        {
                            Vector3 pos = tp.entrancePoint != null ? tp.entrancePoint.position : tp.transform.position;
                            float dist = (pos - playerPosition).sqrMagnitude;
                            if (dist < bestDist)
                            {
                                bestDist = dist;
                                best = tp;
                            }
                        }
                    }
                    if (best != null)
                    {
                        return best.entrancePoint != null ? best.entrancePoint.position : best.transform.position;
                    }
                }
            }

            // Default: Main Exit
            if (!HasValidEntrance)
            {
                RefreshEntrances();
            }
            // Returns Vector3.zero when no entrance can be found.
            return MainEntrancePosition;
        }

        public static Vector3 GetEntranceNavPosition(Vector3 playerPosition)
        {
            Vector3 pos = GetEntrancePosition(playerPosition);
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 15f, NavMesh.AllAreas))
            {
                return hit.position;
            }
            return pos;
        }

        private static void EnsureScanNode()
        {
            if (scanNodeObject != null) return;
            if (!HasValidEntrance) return;

            try
            {
                scanNodeObject = new GameObject("GuidedCompany_EntranceScanNode");
                // The node sits 1.5 units above the door, inside an 8-unit trigger box, and is
                // visible up to 250 units without needing line of sight.
                scanNodeObject.transform.position = MainEntrancePosition + Vector3.up * 1.5f;

                int scanLayer = LayerMask.NameToLayer("ScanNode");
                // NameToLayer returns -1 for an unknown layer name. In that case the object stays
                // on the default layer.
                if (scanLayer != -1)
                {
                    scanNodeObject.layer = scanLayer;
                }

                BoxCollider collider = scanNodeObject.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.size = new Vector3(8.0f, 8.0f, 8.0f);

                ActiveScanNode = scanNodeObject.AddComponent<ScanNodeProperties>();
                ActiveScanNode.headerText = "FACILITY MAIN ENTRANCE";
                ActiveScanNode.subText = "Entry Door";
                ActiveScanNode.nodeType = 0;
                ActiveScanNode.minRange = 0;
                ActiveScanNode.maxRange = 250;
                ActiveScanNode.requiresLineOfSight = false;

                Plugin.Log?.LogInfo($"[EntranceRadar] Created scan node at {scanNodeObject.transform.position}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[EntranceRadar] Could not create scan node: {ex.Message}");
            }
        }

        public static Sprite GetEntranceIconSprite()
        {
            // The 64x64 texture is built once and cached for all later callers.
            if (fallbackReticleSprite != null) return fallbackReticleSprite;

            int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            Color transparent = new Color(0f, 0f, 0f, 0f);
            Color orange = new Color(1f, 0.45f, 0.05f, 0.95f); // Safety orange
            Color lightOrange = new Color(1f, 0.65f, 0.20f, 0.35f); // Soft glow

            // Clear the texture to transparent
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    texture.SetPixel(x, y, transparent);
                }
            }

            // 31.5 is the exact middle of pixels 0..63, so the ring is symmetric.
            Vector2 center = new Vector2(31.5f, 31.5f);
            float outerRadius = 26f;
            float innerRadius = 21f;

            // 1. Draw solid orange outer ring with antialiasing
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);
                    if (dist >= innerRadius && dist <= outerRadius)
                    {
                        // Alpha rises by 1 per pixel away from either edge. For example, at dist
                        // 23.5 the value is min(2.5, 2.5) = 2.5, clamped to full orange; at dist
                        // 21.4 it is 0.4.
                        float alpha = Mathf.Clamp01(Mathf.Min(dist - innerRadius, outerRadius - dist) / 1.0f);
                        texture.SetPixel(x, y, Color.Lerp(transparent, orange, alpha));
                    }
                    else if (dist >= innerRadius - 2.5f && dist <= outerRadius + 2.5f)
                    {
                        texture.SetPixel(x, y, lightOrange);
                    }
                }
            }

            // 2. Draw an outlined door rectangle inside
            for (int y = 16; y <= 45; y++)
            {
                for (int x = 23; x <= 39; x++)
                {
                    // Side walls are 3 pixels wide (x 23–25 and 37–39), with the top and bottom
                    // edges 3 and 2 rows thick. The inside gets a translucent fill.
                    bool onOutline = (x <= 25 || x >= 37 || y >= 43 || y <= 17);
                    if (onOutline)
                    {
                        texture.SetPixel(x, y, orange);
                    }
                    else
                    {
                        texture.SetPixel(x, y, new Color(1f, 0.5f, 0.1f, 0.25f));
                    }
                }
            }

            // 3. White center point
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    texture.SetPixel(28 + dx, 29 + dy, Color.white);
                }
            }

            texture.Apply();
            // 64 pixels per unit makes the sprite one world unit wide, with its pivot at the
            // center.
            fallbackReticleSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 64f);
            return fallbackReticleSprite;
        }
    }
}
