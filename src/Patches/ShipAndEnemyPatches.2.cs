using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TMPro;
using Unity.Netcode;
using GameNetcodeStuff;
using UnityEngine.AI;

namespace DungeonSizeLimiter.Patches
{
    public static class ShipAndEnemyPatches
    {
        private static bool hasLoggedDoorHeartbeat = false;
        private static bool hasLoggedSpawnHeartbeat = false;
        private static bool hasLoggedBlockerHeartbeat = false;
        private static bool hasLoggedYuleHeartbeat = false;
        private static bool hasLoggedWormHeartbeat = false;
        private static bool hasLoggedOrbitHeartbeat = false;

        // Ship Doorway Enemy Barrier State
        private static GameObject doorBarrierObject = null;
        private static NavMeshObstacle doorNavObstacle = null;
        private static BoxCollider doorBarrierCollider = null;

        // Monster Door Barging State
        private static float impactAudioTimer = 0f;
        private static float doorScanTimer = 0f;
        private static int cachedAttackingCount = 0;
        private static float cachedDps = 0f;
        private static int lastDisplayedMeter = -1;
        private static MethodInfo setScreenDisplayMethod = typeof(HangarShipDoor).GetMethod("SetScreenDisplay", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// Checks if the current level's weather is Eclipsed.
        /// </summary>
        public static bool IsEclipsed()
        {
            RoundManager rm = RoundManager.Instance;
            if (rm is null) return false;
            return rm.currentLevel?.currentWeather == LevelWeatherType.Eclipsed;
        }

        /// <summary>
        /// Checks if the current time of day is before 4:00 PM in-game time (16:00).
        /// </summary>
        public static bool IsBefore4PM()
        {
            // With the time block turned off in configuration this always returns false, so every
            // spawn gate keyed on it lets spawns through.
            if (!Configuration.BlockOutsideEnemiesBefore4PM.Value) return false;
            // Eclipsed weather always allows outside spawns, even with the time block configured
            // on.
            if (IsEclipsed()) return false; // Disable time-blocking during Eclipsed

            if (TimeOfDay.Instance == null) return false;
            
            // Get current in-game hour (e.g. 18 hours day from 6 AM to 12 AM = 1080 minutes)
            float normalizedTime = TimeOfDay.Instance.normalizedTimeOfDay;
            // Falls back to an 18-hour day when numberOfHours is zero or negative, so the minute
            // count never collapses to zero.
            int totalDayMinutes = TimeOfDay.Instance.numberOfHours > 0 ? TimeOfDay.Instance.numberOfHours * 60 : 18 * 60;
            
            // Maps normalized day progress onto clock minutes with the day starting at 6:00 AM
            // (360 minutes). Example: 18 hours gives 1080 minutes, so normalized 0.5 is 540 + 360
            // = 900 minutes, hour 15, still blocked; 0.56 gives 964 minutes, hour 16, allowed.
            int currentMinute = (int)(normalizedTime * totalDayMinutes) + 360;
            int currentHour = currentMinute / 60;
            
            // 16:00 (4:00 PM) = 16
            return currentHour < 16;
        }

        /// <summary>
        /// Checks if the monster is a sand worm (Earth Titan / Giant-Worm)
        /// </summary>
        public static bool IsSandWorm(EnemyType type)
        {
            // Returns false whenever worm disabling is turned off, so every worm block in this
            // file depends on that setting. The Yule check has no such setting.
            if (!Configuration.DisableEarthTitanWorm.Value || type == null) return false;
            // Compares enemy name, asset name and prefab name, all lowercased, using substring
            // matches. Any type whose names contain one of these fragments is also treated as a
            // worm.
            string name = type.enemyName?.ToLower() ?? "";
            string objName = type.name?.ToLower() ?? "";
            string prefabName = type.enemyPrefab != null ? type.enemyPrefab.name.ToLower() : "";
            
            return name.Contains("sandworm") || name.Contains("earth titan") || name.Contains("earthtitan") || name.Contains("giant worm") || name.Contains("giant-worm") ||
                   objName.Contains("sandworm") || objName.Contains("earthtitan") ||
                   prefabName.Contains("sandworm") || prefabName.Contains("earthtitan");
        }

        /// <summary>
        /// Checks if the monster is SCP-4666 (Yule Monster)
        /// </summary>
        public static bool IsYuleMonster(EnemyType type)
        {
            if (type == null) return false;
            string name = type.enemyName?.ToLower() ?? "";
            string objName = type.name?.ToLower() ?? "";
            string prefabName = type.enemyPrefab != null ? type.enemyPrefab.name.ToLower() : "";
            
            // Substring match on "4666" or "yule" in any of the three lowercased names, so
            // unrelated types with those fragments are caught too.
            return name.Contains("4666") || name.Contains("yule") || 
                   objName.Contains("4666") || objName.Contains("yule") ||
                   prefabName.Contains("4666") || prefabName.Contains("yule");
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnEnemiesOutside")]
        [HarmonyPrefix]
        public static bool SpawnEnemiesOutside_Prefix(RoundManager __instance)
        {
            if (IsBefore4PM())
            {
                if (!hasLoggedSpawnHeartbeat)
                {
                    hasLoggedSpawnHeartbeat = true;
                    Plugin.Log?.LogInfo("[EnemySpawns] Diagnostic Heartbeat: Outside enemy spawn blocked before 4:00 PM.");
                }
                return false; // Skip outside enemy spawn
            }
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnDaytimeEnemiesOutside")]
        [HarmonyPrefix]
        public static bool SpawnDaytimeEnemiesOutside_Prefix(RoundManager __instance)
        {
            if (IsBefore4PM())
            {
                if (!hasLoggedSpawnHeartbeat)
                {
                    hasLoggedSpawnHeartbeat = true;
                    Plugin.Log?.LogInfo("[EnemySpawns] Diagnostic Heartbeat: Daytime outside enemy spawn blocked before 4:00 PM.");
                }
                return false; // Skip daytime outside enemy spawn
            }
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnRandomOutsideEnemy")]
        [HarmonyPrefix]
        public static bool SpawnRandomOutsideEnemy_Prefix(ref bool __result)
        {
            if (IsBefore4PM())
            {
                // Reports that no enemy spawned, and skipping the original means the roll never
                // happens.
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnRandomDaytimeEnemy")]
        [HarmonyPrefix]
        public static bool SpawnRandomDaytimeEnemy_Prefix(ref bool __result)
        {
            if (IsBefore4PM())
            {
                // Same as the outside variant: reports no spawn and skips the original roll.
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs for every spawn path. The Yule and worm blocks apply at any time of day, while the
        /// outside block applies only before 4 PM. A blocked spawn returns a default
        /// NetworkObjectReference instead of a spawned object.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnEnemyGameObject")]
        [HarmonyPrefix]
        public static bool SpawnEnemyGameObject_Prefix(RoundManager __instance, Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType, ref NetworkObjectReference __result)
        {
            // Block SCP-4666 (Yule Monster) permanently
            if (IsYuleMonster(enemyType))
            {
                if (!hasLoggedYuleHeartbeat)
                {
                    hasLoggedYuleHeartbeat = true;
                    Plugin.Log?.LogInfo("[EnemySpawns] Diagnostic Heartbeat: Blocked SCP-4666 (Yule Monster) from spawning.");
                }
                __result = default(NetworkObjectReference);
                return false;
            }

            // Block SandWorm / Giant-Worm permanently
            if (IsSandWorm(enemyType))
            {
                if (!hasLoggedWormHeartbeat)
                {
                    hasLoggedWormHeartbeat = true;
                    Plugin.Log?.LogInfo("[EnemySpawns] Diagnostic Heartbeat: Blocked Giant-Worm (Earth Titan / SandWorm) from spawning.");
                }
                __result = default(NetworkObjectReference);
                return false;
            }

            // Treats enemyNumber -2 and -3 as outside spawns. Either the enemy type flags or the
            // spawn height can also mark it outside, and no check ever clears the flag once set.
            bool isOutsideSpawn = (enemyNumber == -2 || enemyNumber == -3);
            
            if (enemyType != null)
            {
                if (enemyType.isOutsideEnemy || enemyType.isDaytimeEnemy)
                {
                    isOutsideSpawn = true;
                }
            }

            // Any spawn above y = -200 counts as outside, so an interior spawn above that height
            // is also blocked before 4 PM.
            if (spawnPosition.y > -200f)
            {
                isOutsideSpawn = true;
            }

            if (isOutsideSpawn && IsBefore4PM())
            {
                __result = default(NetworkObjectReference);
                return false; // Block spawn
            }
            return true;
        }

        /// <summary>
        /// Prefix on the worm's own Start, so the worm is removed before its Start body runs. Only
        /// the server asks RoundManager to despawn the network object; every peer deactivates and
        /// destroys it locally.
        /// </summary>
        [HarmonyPatch(typeof(SandWormAI), "Start")]
        [HarmonyPrefix]
        public static bool SandWormAI_Start_Prefix(SandWormAI __instance)
        {
            if (!Configuration.DisableEarthTitanWorm.Value || __instance == null) return true;
            
            // Deactivating first stops the object from doing anything in the rest of this frame,
            // before Destroy takes effect at the end of the frame.
            __instance.gameObject.SetActive(false);
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && __instance.NetworkObject != null)
            {
                RoundManager.Instance?.DespawnEnemyOnServer(__instance.NetworkObject);
            }
            UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }

        /// <summary>
        /// Postfix runs after the enemy's Start. It is a last line of defence for enemies that got
        /// past the spawn prefixes, such as ones spawned by other paths.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "Start")]
        [HarmonyPostfix]
        public static void EnemyAI_Start_Postfix(EnemyAI __instance)
        {
            if (__instance == null) return;

            // 1. Hard-disable SCP-4666 (Yule Monster) at EnemyAI level
            if (IsYuleMonster(__instance.enemyType) || __instance.gameObject.name.ToLower().Contains("4666") || __instance.gameObject.name.ToLower().Contains("yule"))
            {
                __instance.gameObject.SetActive(false);
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && __instance.NetworkObject != null)
                {
                    RoundManager.Instance?.DespawnEnemyOnServer(__instance.NetworkObject);
                }
                UnityEngine.Object.Destroy(__instance.gameObject);
                return;
            }

            // 2. Hard-disable SandWorm / Giant-Worm at EnemyAI level
            if (IsSandWorm(__instance.enemyType) || __instance.gameObject.name.ToLower().Contains("sandworm"))
            {
                __instance.gameObject.SetActive(false);
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && __instance.NetworkObject != null)
                {
                    RoundManager.Instance?.DespawnEnemyOnServer(__instance.NetworkObject);
                }
                UnityEngine.Object.Destroy(__instance.gameObject);
                return;
            }

            // 3. Check timing block
            if (IsBefore4PM())
            {
                // If it's an outside enemy, destroy it immediately
                // This leaves inside enemies untouched
                if (__instance.isOutside || __instance.transform.position.y > -200f || (__instance.enemyType != null && (__instance.enemyType.isOutsideEnemy || __instance.enemyType.isDaytimeEnemy)))
                {
                    __instance.gameObject.SetActive(false);
                    if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && __instance.NetworkObject != null)
                    {
                        RoundManager.Instance?.DespawnEnemyOnServer(__instance.NetworkObject);
                    }
                    UnityEngine.Object.Destroy(__instance.gameObject);
                    return;
                }
            }
        }

        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        [HarmonyPostfix]
        public static void FinishGeneratingNewLevelClientRpc_Postfix(RoundManager __instance)
        {
            if (__instance == null || __instance.currentLevel == null) return;

            var level = __instance.currentLevel;

            // Clean Enemies list
            level.Enemies?.RemoveAll(e => e != null && (IsYuleMonster(e.enemyType) || IsSandWorm(e.enemyType)));
            level.OutsideEnemies?.RemoveAll(e => e != null && (IsYuleMonster(e.enemyType) || IsSandWorm(e.enemyType)));
            level.DaytimeEnemies?.RemoveAll(e => e != null && (IsYuleMonster(e.enemyType) || IsSandWorm(e.enemyType)));
        }

        [HarmonyPatch(typeof(HangarShipDoor), "Update")]
        [HarmonyPrefix]
        public static bool HangarShipDoor_Update_Prefix(HangarShipDoor __instance)
        {
            if (__instance == null) return true;
            
            // Skip the door update until the local player exists
            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
            {
                return false;
            }

            if (!Configuration.ShipDoorInfinitePower.Value)
            {
                return true; // Run vanilla door logic
            }

            if (!hasLoggedDoorHeartbeat)
            {
                hasLoggedDoorHeartbeat = true;
                Plugin.Log?.LogInfo("[ShipDoor] Diagnostic Heartbeat: Dynamic door integrity health pool & monster battering active.");
            }

            // The screen update is invoked through reflection, so a null lookup or an exception
            // thrown inside it is ignored and the door logic still runs.
            try
            {
                setScreenDisplayMethod?.Invoke(__instance, null);
            }
            catch
            {
            }

            // Forces the door to stay usable every frame: never overheated, buttons on, and the
            // trigger interactable.
            __instance.overheated = false;
            __instance.buttonsEnabled = true;
            if (__instance.triggerScript != null)
            {
                __instance.triggerScript.interactable = true;
            }

            bool shipIsLanded = StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded;
            
            // Door health only drains while the door is closed on a landed ship. In every other
            // state the power is reset to full and the barrier hidden.
            if (StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed && shipIsLanded)
            {
                // Keep the physical barrier active whenever the door is closed and ship is landed
                UpdateDoorBarrierState();

                // The enemy scan uses FindObjectsOfType, so it runs only every 0.15 s. The cached
                // count and damage rate are reused each frame in between.
                doorScanTimer += Time.deltaTime;
                if (doorScanTimer >= 0.15f)
                {
                    doorScanTimer = 0f;
                    cachedAttackingCount = 0;
                    cachedDps = 0f;

                    // The damage origin is the door node, then the outside door position, then the
                    // door's own transform.
                    Vector3 doorwayPos = StartOfRound.Instance.shipDoorNode != null ? StartOfRound.Instance.shipDoorNode.position : 
                                         (StartOfRound.Instance.outsideDoorPosition != null ? StartOfRound.Instance.outsideDoorPosition.position : 
                                         __instance.transform.position);

                    var allEnemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
                    foreach (var enemy in allEnemies)
                    {
                        if (enemy == null || enemy.isEnemyDead || !enemy.gameObject.activeInHierarchy) continue;

                        // Only living, active, outside enemies within 6.5 units of the doorway
                        // count toward damage.
                        if (enemy.isOutside && Vector3.Distance(enemy.transform.position, doorwayPos) <= 6.5f)
                        {
                            cachedAttackingCount++;

                            string name = enemy.enemyType != null ? enemy.enemyType.enemyName : "";
                            name = name.ToLower();

                            // Damage tiers per enemy in door-power per second: 0.12 for heavy
                            // types, 0.07 for medium types and 0.04 for others. Names are
                            // substring matched, so "giant" and "worm" also catch other names.
                            // Example: two heavy enemies plus one other give 0.28 per second, so a
                            // full door falls in about 3.6 seconds.
                            if (name.Contains("mouth") || name.Contains("dog") || name.Contains("forest") || 
                                name.Contains("giant") || name.Contains("worm") || name.Contains("radmech") || 
                                name.Contains("mech") || name.Contains("crawler") || name.Contains("thumper"))
                            {
                                cachedDps += 0.12f;
                            }
                            else if (name.Contains("mask") || name.Contains("baboon") || name.Contains("spider") || 
                                     name.Contains("nutcracker") || name.Contains("butler") || name.Contains("centipede"))
                            {
                                cachedDps += 0.07f;
                            }
                            else
                            {
                                cachedDps += 0.04f;
                            }
                        }
                    }
                }

                if (cachedAttackingCount > 0)
                {
                    // Scaled by frame time so the drain rate does not depend on frame rate.
                    // Clamp01 keeps power within 0 to 1.
                    __instance.doorPower = Mathf.Clamp01(__instance.doorPower - (cachedDps * Time.deltaTime));

                    impactAudioTimer += Time.deltaTime;
                    // Impact sound and camera shake fire at most every 0.5 s while enemies are
                    // attacking, not every frame.
                    if (impactAudioTimer >= 0.50f)
                    {
                        impactAudioTimer = 0f;
                        if (StartOfRound.Instance.shipDoorAudioSource != null && StartOfRound.Instance.shutDoorMetal != null && StartOfRound.Instance.shutDoorMetal.Length > 0)
                        {
                            var clip = StartOfRound.Instance.shutDoorMetal[UnityEngine.Random.Range(0, StartOfRound.Instance.shutDoorMetal.Length)];
                            StartOfRound.Instance.shipDoorAudioSource.PlayOneShot(clip, 1.0f);
                        }

                        if (GameNetworkManager.Instance.localPlayerController != null && GameNetworkManager.Instance.localPlayerController.isInHangarShipRoom)
                        {
                            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);
                        }
                    }

                    // At zero power the door opens. The server sends the RPC, while clients only
                    // set the closed state locally.
                    if (__instance.doorPower <= 0f)
                    {
                        __instance.PlayDoorAnimation(closed: false);
                        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                        {
                            StartOfRound.Instance.SetDoorsClosedServerRpc(false);
                        }
                        else
                        {
                            StartOfRound.Instance.SetShipDoorsClosed(false);
                        }

                        // The barrier is hidden right away so enemies can path in on the same
                        // frame.
                        if (doorBarrierObject != null) doorBarrierObject.SetActive(false);

                        if (StartOfRound.Instance.shipDoorAudioSource != null && StartOfRound.Instance.openingHangarDoorAudio != null)
                        {
                            StartOfRound.Instance.shipDoorAudioSource.PlayOneShot(StartOfRound.Instance.openingHangarDoorAudio, 1.0f);
                        }
                        HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
                        Plugin.Log?.LogInfo("[ShipDoor] Diagnostic Heartbeat: Monsters BARGED OPEN the ship door! Door integrity 0%.");
                    }
                }
                else
                {
                    if (__instance.doorPower < 1f)
                    {
                        // Regenerates at 0.05 per second when no enemy is near, so going from
                        // empty to full takes 20 seconds.
                        __instance.doorPower = Mathf.Clamp01(__instance.doorPower + (0.05f * Time.deltaTime));
                    }
                }
            }
            else
            {
                __instance.doorPower = 1.0f;

                if (doorBarrierObject != null && doorBarrierObject.activeSelf)
                {
                    doorBarrierObject.SetActive(false);
                }
            }

            int percentage = Mathf.RoundToInt(__instance.doorPower * 100f);
            // Only rewrites the display text when the rounded percentage changes.
            if (lastDisplayedMeter != percentage)
            {
                lastDisplayedMeter = percentage;
                if (__instance.doorPowerDisplay != null)
                {
                    __instance.doorPowerDisplay.text = $"{percentage}%";
                }
            }

            // The original Update never runs while infinite power is on, so vanilla power drain
            // and overheating do not apply.
            return false; // Skip original Update
        }

        [HarmonyPatch(typeof(StartOfRound), "SetShipDoorsClosed")]
        [HarmonyPostfix]
        public static void SetShipDoorsClosed_Postfix(bool closed)
        {
            if (closed)
            {
                // Resetting the cache to -1 forces the next Update to rewrite the meter.
                lastDisplayedMeter = -1;
                HangarShipDoor door = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
                if (door != null)
                {
                    // Every door close restores full health and shows 100% at once.
                    door.doorPower = 1.0f;
                    if (door.doorPowerDisplay != null)
                    {
                        door.doorPowerDisplay.text = "100%";
                    }
                }
            }
        }

        /// <summary>
        /// Blocks the overheat RPC only while infinite power is enabled.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "SetShipDoorsOverheatServerRpc")]
        [HarmonyPrefix]
        public static bool CancelOverheatServerRpc()
        {
            if (!Configuration.ShipDoorInfinitePower.Value)
            {
                return true;
            }
            // Block overheats so sunlight/weather cannot cause battery overheating jitters
            return false;
        }

        /// <summary>
        /// Gives a furniture piece a carving box obstacle sized from its placement box collider. If
        /// that is missing it uses the mesh bounds, and if both are missing it uses a 1.2 x 2 x 1.2
        /// box centred 1 unit up. Calling it again reuses the existing obstacle.
        /// </summary>
        public static void EnsureFurnitureObstacle(PlaceableShipObject pso)
        {
            if (pso == null || pso.gameObject == null) return;

            try
            {
                NavMeshObstacle obs = pso.GetComponent<NavMeshObstacle>();
                if (obs == null)
                {
                    obs = pso.gameObject.AddComponent<NavMeshObstacle>();
                }

                obs.carving = true;
                // carveOnlyStationary set to false makes the carve follow furniture while it is
                // being moved.
                obs.carveOnlyStationary = false;
                obs.shape = NavMeshObstacleShape.Box;

                if (pso.placeObjectCollider is BoxCollider bc)
                {
                    obs.center = bc.center;
                    obs.size = bc.size;
                }
                else if (pso.mainMesh != null && pso.mainMesh.sharedMesh != null)
                {
                    obs.center = pso.mainMesh.sharedMesh.bounds.center;
                    obs.size = pso.mainMesh.sharedMesh.bounds.size;
                }
                else
                {
                    obs.center = Vector3.up * 1.0f;
                    obs.size = new Vector3(1.2f, 2.0f, 1.2f);
                }

                if (pso.placeObjectCollider != null)
                {
                    // Turns the placement collider solid and moves it to the Room layer, so
                    // enemies collide with it physically as well as being steered around it.
                    pso.placeObjectCollider.isTrigger = false;
                    pso.placeObjectCollider.gameObject.layer = LayerMask.NameToLayer("Room");
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"[ShipBlocker] Error configuring obstacle on furniture: {e.Message}");
            }
        }

        [HarmonyPatch(typeof(ShipBuildModeManager), "PlaceShipObject")]
        [HarmonyPostfix]
        public static void ShipBuildModeManager_PlaceShipObject_Postfix(PlaceableShipObject placingObject)
        {
            if (!Configuration.ShipBlocksEnemies.Value || placingObject == null)
            {
                return;
            }

            EnsureFurnitureObstacle(placingObject);
        }

        /// <summary>
        /// Furniture already in the ship at scene start gets obstacles here. Pieces placed later
        /// get them from the PlaceShipObject postfix.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        public static void StartOfRound_Start_Postfix()
        {
            if (!Configuration.ShipBlocksEnemies.Value)
            {
                return;
            }

            try
            {
                var allObjects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>();
                for (int i = 0; i < allObjects.Length; i++)
                {
                    EnsureFurnitureObstacle(allObjects[i]);
                }

                SetupDoorwayBarrier();

                if (!hasLoggedBlockerHeartbeat)
                {
                    hasLoggedBlockerHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ShipBlocker] Diagnostic Heartbeat: Configured NavMesh obstacles and barriers on {allObjects.Length} ship objects.");
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError($"[ShipBlocker] Error in StartOfRound_Start_Postfix: {e}");
            }
        }

        private static void SetupDoorwayBarrier()
        {
            if (StartOfRound.Instance == null) return;

            Transform doorNode = StartOfRound.Instance.shipDoorNode ?? StartOfRound.Instance.outsideDoorPosition;
            if (doorNode == null) return;

            // The barrier is built only once. It is parented to the ship so it moves with it, and
            // it starts inactive; UpdateDoorBarrierState turns it on while the doors are closed.
            if (doorBarrierObject == null)
            {
                doorBarrierObject = new GameObject("DRASAVEL_ShipDoorwayEnemyBarrier");
                doorBarrierObject.transform.SetParent(StartOfRound.Instance.elevatorTransform, false);
                doorBarrierObject.transform.position = doorNode.position;
                doorBarrierObject.transform.rotation = doorNode.rotation;
                doorBarrierObject.layer = LayerMask.NameToLayer("Room");

                doorNavObstacle = doorBarrierObject.AddComponent<NavMeshObstacle>();
                doorNavObstacle.carving = true;
                doorNavObstacle.carveOnlyStationary = false;
                doorNavObstacle.shape = NavMeshObstacleShape.Box;
                // The obstacle and collider share one 3.2 x 3.5 x 0.8 box, lifted 1.5 units, to
                // cover the doorway opening.
                doorNavObstacle.size = new Vector3(3.2f, 3.5f, 0.8f);
                doorNavObstacle.center = Vector3.up * 1.5f;

                doorBarrierCollider = doorBarrierObject.AddComponent<BoxCollider>();
                doorBarrierCollider.size = new Vector3(3.2f, 3.5f, 0.8f);
                doorBarrierCollider.center = Vector3.up * 1.5f;
                doorBarrierCollider.isTrigger = false;

                doorBarrierObject.SetActive(false);
            }
        }

        private static void UpdateDoorBarrierState()
        {
            if (!Configuration.ShipBlocksEnemies.Value)
            {
                return;
            }

            if (StartOfRound.Instance == null) return;

            if (doorBarrierObject == null)
            {
                SetupDoorwayBarrier();
            }

            if (doorBarrierObject != null)
            {
                bool shouldBeActive = StartOfRound.Instance.hangarDoorsClosed;
                if (doorBarrierObject.activeSelf != shouldBeActive)
                {
                    doorBarrierObject.SetActive(shouldBeActive);
                }
            }
        }

        [HarmonyPatch(typeof(HangarShipDoor), "SetDoorButtonsEnabled")]
        [HarmonyPrefix]
        public static void HangarShipDoor_SetDoorButtonsEnabled_Prefix(ref bool enabled)
        {
            // Forces the buttons on no matter what argument the caller passes.
            enabled = true;
        }

        [HarmonyPatch(typeof(HangarShipDoor), "PlayDoorAnimation")]
        [HarmonyPrefix]
        public static void HangarShipDoor_PlayDoorAnimation_Prefix(HangarShipDoor __instance)
        {
            if (__instance != null)
            {
                __instance.buttonsEnabled = true;
            }
        }

        // Intercept vanilla orbit-phase suction so players and furniture are not pulled out of the ship door.
        [HarmonyPatch(typeof(StartOfRound), "Update")]
        [HarmonyPrefix]
        public static void StartOfRound_Update_OrbitSafety_Prefix(StartOfRound __instance)
        {
            if (__instance == null) return;

            // Cleared every frame before the original Update runs, so vanilla suction never starts
            // while in orbit.
            if (__instance.inShipPhase)
            {
                // Disable vanilla player and furniture suction
                __instance.suckingPlayersOutOfShip = false;
                __instance.suckingFurnitureOutOfShip = false;

                if (!hasLoggedOrbitHeartbeat)
                {
                    hasLoggedOrbitHeartbeat = true;
                    Plugin.Log?.LogInfo("[OrbitFun] Diagnostic Heartbeat: Orbit door controls & zero-death spacewalk active.");
                }
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "SuckLocalPlayerOutOfShipDoor")]
        [HarmonyPrefix]
        public static bool StartOfRound_SuckLocalPlayerOutOfShipDoor_Prefix()
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase)
            {
                return false; // Skip vanilla suction so players can walk through doors normally!
            }
            return true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer")]
        [HarmonyPrefix]
        public static bool PlayerControllerB_KillPlayer_Orbit_Prefix(PlayerControllerB __instance)
        {
            // Any kill attempt in orbit becomes a teleport back into the ship, whatever the cause.
            if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase)
            {
                RescueOrbitPlayer(__instance);
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer")]
        [HarmonyPrefix]
        public static bool PlayerControllerB_DamagePlayer_Orbit_Prefix(PlayerControllerB __instance, CauseOfDeath causeOfDeath, bool fallDamage)
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase)
            {
                // In orbit, only fall, gravity, suffocation and unknown damage is cancelled. Other
                // damage still applies.
                if (fallDamage || causeOfDeath == CauseOfDeath.Gravity || causeOfDeath == CauseOfDeath.Suffocation || causeOfDeath == CauseOfDeath.Unknown)
                {
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch(typeof(StartOfRound), "LateUpdate")]
        [HarmonyPostfix]
        public static void StartOfRound_LateUpdate_OrbitSafety_Postfix(StartOfRound __instance)
        {
            if (__instance == null || !__instance.inShipPhase) return;

            PlayerControllerB p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || p.isPlayerDead) return;

            // Rescues the local player if they drop below y = -25 or drift more than 28 units from
            // the ship.
            if (p.transform.position.y < -25f || Vector3.Distance(p.transform.position, __instance.elevatorTransform.position) > 28f)
            {
                RescueOrbitPlayer(p);
            }
        }

        private static void RescueOrbitPlayer(PlayerControllerB player)
        {
            if (player == null || StartOfRound.Instance == null) return;
            player.fallValue = 0f;
            player.fallValueUncapped = 0f;
            player.externalForces = Vector3.zero;
            
            // Uses the middle-of-ship node, or 1 unit above the ship origin if that node is
            // missing. Fall values and external forces are cleared first so no fall damage or
            // leftover push carries over after the teleport.
            Vector3 safePos = StartOfRound.Instance.middleOfShipNode != null ? StartOfRound.Instance.middleOfShipNode.position : StartOfRound.Instance.elevatorTransform.position + Vector3.up * 1.0f;
            player.TeleportPlayer(safePos, false, 0f, false, true);
        }
    }
}
