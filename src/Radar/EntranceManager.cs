/*
 * Finds the building's main entrance and fire exits among the scene's EntranceTeleport objects,
 * stores the chosen main entrance in shared static properties, and places one scan node above it.
 * GetDoors is the entry point, and RefreshEntrances just calls it and discards the lists. On
 * success GetDoors fills the position properties and BestEntrance before calling EnsureScanNode,
 * which reads HasValidEntrance and MainEntrancePosition. Clear resets that state and destroys the
 * node, so the next successful GetDoors builds a fresh one. The two icon methods paint 64-pixel
 * sprites once and cache them in static fields.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace DungeonSizeLimiter.Radar
{
    // ONE vanilla ScanNodeProperties object at the entrance world position; the vanilla game handles
    // scanning and display of the node.
    public static partial class EntranceManager
    {
        /// <summary>
        /// World position of the chosen main entrance; it is zero until GetDoors succeeds and Clear
        /// sets it back to zero.
        /// </summary>
        public static Vector3 MainEntrancePosition { get; private set; } = Vector3.zero;
        /// <summary>
        /// Same point snapped to the NavMesh within 15 units, or the raw world position when
        /// sampling finds nothing there.
        /// </summary>
        public static Vector3 MainEntranceNavPosition { get; private set; } = Vector3.zero;
        public static bool HasValidEntrance { get; private set; } = false;

        public static ScanNodeProperties ActiveScanNode { get; private set; } = null;
        public static EntranceTeleport BestEntrance { get; private set; } = null;

        /// <summary>
        /// The GameObject that carries the scan node; while it is non-null, EnsureScanNode moves it
        /// instead of creating another.
        /// </summary>
        private static GameObject scanNodeObject = null;
        private static Sprite mainDoorSprite = null;
        private static Sprite fireExitSprite = null;
        /// <summary>
        /// Keeps the "no entrance" message to one log line until Clear runs again.
        /// </summary>
        private static bool hasLoggedNoEntrance = false;

        /// <summary>
        /// Resets entrance state for a new area; the cached icon sprites are kept because they do
        /// not depend on the level.
        /// </summary>
        public static void Clear()
        {
            HasValidEntrance = false;
            hasLoggedNoEntrance = false;
            MainEntrancePosition = Vector3.zero;
            MainEntranceNavPosition = Vector3.zero;
            BestEntrance = null;
            // ActiveScanNode lives on scanNodeObject, so both references are dropped together with
            // the destroyed object.
            if (scanNodeObject != null)
            {
                Object.Destroy(scanNodeObject);
                scanNodeObject = null;
                ActiveScanNode = null;
            }
        }

        /// <summary>
        /// Identifies main entrance and fire exits. Creates single vanilla ScanNodeProperties.
        /// </summary>
        public static bool GetDoors(out DoorInfo mainDoor, out List<DoorInfo> fireExits)
        {
            // Both out parameters are set first so every return path leaves them assigned;
            // fireExits is never null, only possibly empty.
            mainDoor = null;
            fireExits = new List<DoorInfo>();

            EntranceTeleport[] all = Object.FindObjectsOfType<EntranceTeleport>();
            if (all != null && all.Length > 0)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    EntranceTeleport teleport = all[i];
                    // Teleports not flagged as entrances to the building are skipped entirely and
                    // appear in neither result.
                    if (teleport == null || !teleport.isEntranceToBuilding) continue;

                    // Prefers the teleport's entrancePoint transform and falls back to the
                    // teleport's own position when it has none.
                    Vector3 worldPos = (teleport.entrancePoint != null)
                        ? teleport.entrancePoint.position
                        : teleport.transform.position;

                    Vector3 navPos = worldPos;
                    // A 15-unit search radius gives a walkable point near the door; if none is
                    // found, navPos keeps the raw position.
                    if (NavMesh.SamplePosition(worldPos, out NavMeshHit hit, 15f, NavMesh.AllAreas))
                    {
                        navPos = hit.position;
                    }

                    DoorInfo info = new DoorInfo
                    {
                        Teleport = teleport,
                        WorldPosition = worldPos,
                        NavPosition = navPos,
                        EntranceId = teleport.entranceId,
                        IsFireExit = teleport.entranceId != 0,
                        IsEntranceToBuilding = true,
                        DoorName = teleport.name
                    };

                    // Only the first teleport with id 0 becomes the main door. For example, ids 0,
                    // 0 and 1 make the first the main door and send the other two to fireExits,
                    // where the second id-0 door still has IsFireExit false.
                    if (teleport.entranceId == 0 && mainDoor == null)
                    {
                        mainDoor = info;
                    }
                    else
                    {
                        fireExits.Add(info);
                    }
                }
            }

            // The fallbacks below run only when no building-entrance teleport had id 0.
            if (mainDoor == null)
            {
                // Fallback 1: RoundManager API
                if (RoundManager.Instance != null)
                {
                    try
                    {
                        // A zero vector is taken as "not found", and any exception is swallowed so
                        // the name search can still run.
                        Vector3 mainEntPos = RoundManager.FindMainEntrancePosition(true, true);
                        if (mainEntPos != Vector3.zero)
                        {
                            Vector3 navPos = mainEntPos;
                            if (NavMesh.SamplePosition(mainEntPos, out NavMeshHit hit, 15f, NavMesh.AllAreas))
                            {
                                navPos = hit.position;
                            }

                            mainDoor = new DoorInfo
                            {
                                Teleport = null,
                                WorldPosition = mainEntPos,
                                NavPosition = navPos,
                                EntranceId = 0,
                                IsFireExit = false,
                                IsEntranceToBuilding = true,
                                DoorName = "RoundManager_MainEntrance"
                            };
                        }
                    }
                    catch { /* Ignore */ }
                }

                // Fallback 2: Named scene objects
                if (mainDoor == null)
                {
                    // The names are tried in order and the first object found wins; its Teleport
                    // can be null if it has no EntranceTeleport component.
                    GameObject mainEnt = GameObject.Find("EntranceTeleportA")
                                      ?? GameObject.Find("EntranceTeleportB")
                                      ?? GameObject.Find("MainEntrance");
                    if (mainEnt != null)
                    {
                        Vector3 worldPos = mainEnt.transform.position;
                        Vector3 navPos = worldPos;
                        if (NavMesh.SamplePosition(worldPos, out NavMeshHit hit, 15f, NavMesh.AllAreas))
                        {
                            navPos = hit.position;
                        }

                        mainDoor = new DoorInfo
                        {
                            Teleport = mainEnt.GetComponent<EntranceTeleport>(),
                            WorldPosition = worldPos,
                            NavPosition = navPos,
                            EntranceId = 0,
                            IsFireExit = false,
                            IsEntranceToBuilding = true,
                            DoorName = mainEnt.name
                        };
                    }
                }
            }

            // Last resort: the first fire exit is promoted to main door, keeping its nonzero
            // EntranceId and IsFireExit true.
            if (mainDoor == null && fireExits.Count > 0)
            {
                mainDoor = fireExits[0];
                fireExits.RemoveAt(0);
            }

            if (mainDoor != null)
            {
                // These properties must be set before EnsureScanNode, which requires
                // HasValidEntrance and places the node at MainEntrancePosition.
                MainEntrancePosition = mainDoor.WorldPosition;
                MainEntranceNavPosition = mainDoor.NavPosition;
                BestEntrance = mainDoor.Teleport;
                HasValidEntrance = true;

                // Create single vanilla scan node programmatically
                EnsureScanNode();
                return true;
            }

            if (!hasLoggedNoEntrance)
            {
                hasLoggedNoEntrance = true;
                Plugin.Log?.LogInfo("[EntranceRadar] No valid entrance doors found in current area.");
            }
            // On failure only the flag is cleared; positions and BestEntrance from an earlier
            // success stay as they were.
            HasValidEntrance = false;
            return false;
        }

        public static bool RefreshEntrances()
        {
            // Runs the full lookup, including the scan-node update, and keeps only the success
            // flag.
            return GetDoors(out _, out _);
        }

        /// <summary>
        /// Creates ONE vanilla ScanNodeProperties at the entrance, or moves the existing one.
        /// </summary>
        private static void EnsureScanNode()
        {
            if (scanNodeObject != null)
            {
                // An existing node is moved 1.5 units above the entrance and returns before the
                // HasValidEntrance check.
                scanNodeObject.transform.position = MainEntrancePosition + Vector3.up * 1.5f;
                return;
            }
            if (!HasValidEntrance) return;
            try
            {
                scanNodeObject = new GameObject("GuidedCompany_EntranceScanNode");
                scanNodeObject.transform.position = MainEntrancePosition + Vector3.up * 1.5f;

                // Scannode layer (same as game)
                int layer = LayerMask.NameToLayer("ScanNode");
                // NameToLayer returns -1 when no layer has that name, and the object then stays on
                // the default layer.
                if (layer != -1) scanNodeObject.layer = layer;

                BoxCollider collider = scanNodeObject.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                // The trigger box gives the node an 8-unit volume centred 1.5 units above the
                // entrance.
                collider.size = new Vector3(8f, 8f, 8f);

                ActiveScanNode = scanNodeObject.AddComponent<ScanNodeProperties>();
                ActiveScanNode.headerText = "FACILITY MAIN ENTRANCE";
                ActiveScanNode.subText = "Entry Door";
                ActiveScanNode.nodeType = 0;
                ActiveScanNode.minRange = 0;
                // The node is scannable from 0 to 250 units and does not need line of sight.
                ActiveScanNode.maxRange = 250;
                ActiveScanNode.requiresLineOfSight = false;

                Plugin.Log?.LogInfo($"[EntranceRadar] Scan node created at {scanNodeObject.transform.position}");
            }
            catch (System.Exception e)
            {
                Plugin.Log?.LogWarning($"[EntranceRadar] Could not create scan node: {e.Message}");
            }
        }

        public static Sprite GetEntranceIconSprite()
        {
            // The texture is built on the first call only; later calls return the cached sprite.
            if (mainDoorSprite != null) return mainDoorSprite;

            int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color clear = new Color(0f, 0f, 0f, 0f);
            Color solid = new Color(1f, 0.45f, 0.05f, 0.95f);
            Color glow = new Color(1f, 0.65f, 0.2f, 0.35f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Every pixel starts fully transparent so that only the ring and door below
                    // are visible.
                    tex.SetPixel(x, y, clear);
                }
            }

            // 31.5 is the exact centre of a 0–63 pixel grid. Pixels 21 to 26 from it form the
            // ring, with alpha equal to the distance to the nearer edge clamped to 1, so dist 22
            // gives min(1, 4) = 1 and dist 21.4 gives 0.4.
            Vector2 center = new Vector2(31.5f, 31.5f);
            float outerR = 26f;
            float innerR = 21f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);
                    if (dist >= innerR && dist <= outerR)
                    {
                        float alpha = Mathf.Clamp01(Mathf.Min(dist - innerR, outerR - dist));
                        tex.SetPixel(x, y, Color.Lerp(clear, solid, alpha));
                    }
                    else if (dist >= innerR - 2.5f && dist <= outerR + 2.5f)
                    {
                        tex.SetPixel(x, y, glow);
                    }
                }
            }

            // Door rectangle spans x 23–39 and y 16–45. Rows 16–17 are the sill, columns 23–25 and
            // 37–39 the sides, and rows 43–45 the top, all solid. The rest gets a faint
            // translucent fill.
            for (int y = 16; y <= 45; y++)
            {
                for (int x = 23; x <= 39; x++)
                {
                    bool isSill = (y <= 17);
                    bool isFrame = (x <= 25 || x >= 37 || y >= 43);
                    if (isSill || isFrame)
                    {
                        tex.SetPixel(x, y, solid);
                    }
                    else
                    {
                        tex.SetPixel(x, y, new Color(1f, 0.5f, 0.1f, 0.25f));
                    }
                }
            }

            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    // A 3×3 white block centred on pixel (28, 29), inside the door's fill area.
                    tex.SetPixel(28 + dx, 29 + dy, Color.white);
                }
            }

            // Apply uploads the painted pixels. The sprite has a centred pivot and 64 pixels per
            // unit, so it is one unit wide.
            tex.Apply();
            mainDoorSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return mainDoorSprite;
        }

        /// <summary>
        /// Uses the same ring-and-door layout as the main-door icon, painted in red, and adds a
        /// white diagonal stroke across the door.
        /// </summary>
        public static Sprite GetFireExitIconSprite()
        {
            if (fireExitSprite != null) return fireExitSprite;

            int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color clear = new Color(0f, 0f, 0f, 0f);
            Color edge = new Color(0.85f, 0.08f, 0.12f, 0.95f);
            Color glow = new Color(0.65f, 0.02f, 0.05f, 0.4f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    tex.SetPixel(x, y, clear);
                }
            }

            Vector2 center = new Vector2(31.5f, 31.5f);
            float outerR = 26f;
            float innerR = 21f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);
                    if (dist >= innerR && dist <= outerR)
                    {
                        float alpha = Mathf.Clamp01(Mathf.Min(dist - innerR, outerR - dist));
                        tex.SetPixel(x, y, Color.Lerp(clear, edge, alpha));
                    }
                    else if (dist >= innerR - 2.5f && dist <= outerR + 2.5f)
                    {
                        tex.SetPixel(x, y, glow);
                    }
                }
            }

            for (int y = 16; y <= 45; y++)
            {
                for (int x = 23; x <= 39; x++)
                {
                    bool isSill = (y <= 17);
                    bool isFrame = (x <= 25 || x >= 37 || y >= 43);
                    if (isSill || isFrame)
                    {
                        tex.SetPixel(x, y, edge);
                    }
                    else
                    {
                        tex.SetPixel(x, y, new Color(0.6f, 0.05f, 0.08f, 0.35f));
                    }
                }
            }

            for (int i = 0; i < 16; i++)
            {
                // Integer division spaces 16 points along a line. For example, i = 0 gives (25,
                // 20), i = 7 gives (30, 29) and i = 15 gives (36, 40).
                int x = 25 + (i * 11 / 15);
                int y = 20 + (i * 20 / 15);
                if (x >= 24 && x <= 38 && y >= 18 && y <= 43)
                {
                    tex.SetPixel(x, y, Color.white);
                    // Each point and its right-hand neighbour are painted, so the stroke is two
                    // pixels wide.
                    tex.SetPixel(x + 1, y, Color.white);
                }
            }

            // Same upload and sprite settings as the main-door icon, cached after the first build.
            tex.Apply();
            fireExitSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return fireExitSprite;
        }
    }
}
