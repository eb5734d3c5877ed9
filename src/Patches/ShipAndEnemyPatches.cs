/*
 * Gates outside enemy spawning until a configured in-game hour, removes two enemy kinds everywhere
 * by name matching, and replaces the ship door's power logic with a health pool that nearby
 * outside enemies wear down. It also adds NavMesh obstacles to ship furniture and the doorway,
 * keeps players in orbit from being pulled out or drifting off, and guards NavMesh path calls on
 * agents that are off the mesh. IsBeforeSpawnGate is the shared test. Spawn prefixes use it to
 * skip the game's methods, and the EnemyAI Start postfix and Update prefix send anything that
 * still appears to DespawnAndDestroyEnemy. The door logic keeps its state in static fields across
 * frames, and the doorway barrier object is created lazily once and then shown or hidden to follow
 * the closed state of the doors.
 */
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static partial class ShipAndEnemyPatches
    {
        /// <summary>
        /// Each flag is set the first time its message is logged, so each heartbeat prints once;
        /// nothing in this class sets them back to false.
        /// </summary>
        private static bool hasLoggedDoorHeartbeat = false;
        private static bool hasLoggedSpawnHeartbeat = false;
        private static bool hasLoggedBlockerHeartbeat = false;
        private static bool hasLoggedYuleHeartbeat = false;
        private static bool hasLoggedWormHeartbeat = false;
        private static bool hasLoggedOrbitHeartbeat = false;

        /// <summary>
        /// One barrier object shared by every door update; SetupDoorwayBarrier creates it and the
        /// two component fields refer to parts of it, so all three are null until that has run.
        /// </summary>
        private static GameObject? doorBarrierObject = null;
        private static NavMeshObstacle? doorNavObstacle = null;
        private static BoxCollider? doorBarrierCollider = null;
        /// <summary>
        /// Counts up only while enemies are at the door; every 0.5 s it triggers one metal impact
        /// sound and, for a player inside the ship, a small camera shake.
        /// </summary>
        private static float impactAudioTimer = 0f;


        /// <summary>
        /// The enemy scan runs at most once every 0.15 s. Between scans, the last count and summed
        /// drain rate stay cached and are still applied on every frame.
        /// </summary>
        private static float doorScanTimer = 0f;
        private static int cachedAttackingCount = 0;
        private static float cachedDps = 0f;

        /// <summary>
        /// When RoundManager or its level is missing, the null-conditional comparison gives false,
        /// so a missing level counts as not eclipsed.
        /// </summary>
        public static bool IsEclipsed()
        {
            RoundManager? rm = RoundManager.Instance;
            return rm?.currentLevel?.currentWeather == LevelWeatherType.Eclipsed;
        }

        /// <summary>
        /// True means outside spawns must be blocked. The checks run in a fixed order: config off
        /// never blocks; no round or in orbit blocks; day not started blocks; an eclipse never
        /// blocks; otherwise the clock decides.
        /// </summary>
        public static bool IsBeforeSpawnGate()
        {
            if (!Configuration.BlockOutsideEnemiesBeforeAfternoon.Value) return false;
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) return true;

            if (TimeOfDay.Instance == null || !TimeOfDay.Instance.currentDayTimeStarted) return true;

            if (IsEclipsed()) return false;

            // The eclipse check comes before this point, so on an eclipsed day the clock is never
            // read.
            float normalizedTime = TimeOfDay.Instance.normalizedTimeOfDay;
            int hours = TimeOfDay.Instance.numberOfHours;
            // A non-positive hour count falls back to 18, so a normalized time of 1.0 maps to 18 ×
            // 60 + 360 = 1440 minutes.
            if (hours <= 0) hours = 18;

            // This computes minutes since midnight, and the next line turns them into a 24-hour
            // clock hour. Example with 18 hours: a normalized time of 0.5 gives 0.5 × 1080 = 540,
            // plus 360 is 900, divided by 60 is 15.
            int currentHour = (int)(normalizedTime * (hours * 60)) + 360; // 6 AM start
            currentHour = currentHour / 60;

            int gateHour = Configuration.EnemySpawnGateHour.Value;
            // The gate hour is compared on the 24-hour scale, so the fallback 15 opens the gate
            // once the computed hour reaches 15; at normalized time 0.5 above, 15 < 15 is false
            // and spawns are allowed.
            if (gateHour <= 0) gateHour = 15;

            return currentHour < gateHour;
        }

        /// <summary>
        /// Returns exactly what IsBeforeSpawnGate returns, so it follows the configured gate hour,
        /// whatever that is.
        /// </summary>
        public static bool IsBefore4PM()
        {
            return IsBeforeSpawnGate();
        }

        /// <summary>
        /// True exempts an enemy from the time gate. Daytime types count as exempt here, so callers
        /// that check this first let them through before their own outside checks run. The extra
        /// name is only tested when it is non-empty.
        /// </summary>
        public static bool IsEscalationOrSpecialEnemy(EnemyType type, string? name)
        {
            if (type != null)
            {
                // A null enemyName or prefab becomes an empty string, and CheckSpecialName treats
                // that as no match.
                string typeName = (type.enemyName ?? "").ToLower();
                string prefabName = (type.enemyPrefab != null ? type.enemyPrefab.name : "").ToLower();
                if (CheckSpecialName(typeName) || CheckSpecialName(prefabName)) return true;
                if (type.isDaytimeEnemy) return true; // Daytime enemies are always exempt
            }

            if (!string.IsNullOrEmpty(name))
            {
                if (CheckSpecialName(name.ToLower())) return true;
            }
            return false;
        }

        /// <summary>
        /// Plain substring tests on an already lowercased string, so any name that merely contains
        /// one of these words, such as "event", is treated as special.
        /// </summary>
        private static bool CheckSpecialName(string lower)
        {
            if (string.IsNullOrEmpty(lower)) return false;
            return lower.Contains("cultist") || lower.Contains("congregation") || lower.Contains("blacksite") ||
                   lower.Contains("stranger") || lower.Contains("seraphim") || lower.Contains("warden") ||
                   lower.Contains("event") || lower.Contains("drone") || lower.Contains("escort") ||
                   lower.Contains("soldier") || lower.Contains("choir") || lower.Contains("herobrine") ||
                   lower.Contains("snail") || lower.Contains("tulip") || lower.Contains("manticoil") ||
                   lower.Contains("locust");
        }

        /// <summary>
        /// Returns false while DisableEarthTitanWorm is off, so every worm purge that goes through
        /// this method follows that setting. It checks the display name, the Unity asset name and
        /// the prefab name.
        /// </summary>
        public static bool IsSandWorm(EnemyType? type)
        {
            if (!Configuration.DisableEarthTitanWorm.Value || type == null) return false;
            string name = (type.enemyName ?? "").ToLower();
            string unityName = (type.name ?? "").ToLower();
            string prefabName = (type.enemyPrefab != null ? type.enemyPrefab.name : "").ToLower();

            return name.Contains("sandworm") || name.Contains("earth titan") || name.Contains("earthtitan") ||
                   name.Contains("giant worm") || name.Contains("giant-worm") ||
                   unityName.Contains("sandworm") || unityName.Contains("earthtitan") ||
                   prefabName.Contains("sandworm") || prefabName.Contains("earthtitan");
        }

        /// <summary>
        /// Unlike the worm check, no config setting controls this one, so matching types are always
        /// blocked and removed.
        /// </summary>
        public static bool IsYuleMonster(EnemyType? type)
        {
            if (type == null) return false;
            string name = (type.enemyName ?? "").ToLower();
            string unityName = (type.name ?? "").ToLower();
            string prefabName = (type.enemyPrefab != null ? type.enemyPrefab.name : "").ToLower();

            return name.Contains("4666") || name.Contains("yule") ||
                   unityName.Contains("4666") || unityName.Contains("yule") ||
                   prefabName.Contains("4666") || prefabName.Contains("yule");
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the game's method, so the whole outside wave
        /// is skipped while the gate is active.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnEnemiesOutside")]
        [HarmonyPrefix]
        public static bool SpawnEnemiesOutside_Prefix(RoundManager __instance)
        {
            if (IsBeforeSpawnGate())
            {
                // Gate is active, block outside enemy wave spawns
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always returns true, so the game's daytime wave method runs untouched at this entry
        /// point.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnDaytimeEnemiesOutside")]
        [HarmonyPrefix]
        public static bool SpawnDaytimeEnemiesOutside_Prefix(RoundManager __instance)
        {
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnWeedEnemies")]
        [HarmonyPrefix]
        public static bool SpawnWeedEnemies_Prefix()
        {
            if (IsBeforeSpawnGate())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// __result is set to false so the caller sees that no enemy was spawned when the original
        /// is skipped.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnRandomOutsideEnemy")]
        [HarmonyPrefix]
        public static bool SpawnRandomOutsideEnemy_Prefix(ref bool __result)
        {
            if (IsBeforeSpawnGate())
            {
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), "SpawnRandomDaytimeEnemy")]
        [HarmonyPrefix]
        public static bool SpawnRandomDaytimeEnemy_Prefix(ref bool __result)
        {
            if (IsBeforeSpawnGate())
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Treats the indices -2 and -3, or any spawn point above y = -200, as outside. The same
        /// -200 height cut is used throughout this class to tell outside from inside.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnEnemyOnServer")]
        [HarmonyPrefix]
        public static bool SpawnEnemyOnServer_Prefix(RoundManager __instance, Vector3 spawnPosition, float yRot, int enemyNumber)
        {
            bool isOutside = (enemyNumber == -2 || enemyNumber == -3 || spawnPosition.y > -200f);
            if (isOutside && IsBeforeSpawnGate()) return false;
            return true;
        }

        /// <summary>
        /// The order matters. Yule and worm types are refused first, ahead of the exemption list
        /// and the time gate; exempt names pass next; only after that is the outside gate applied.
        /// A skipped call returns an empty NetworkObjectReference to its caller.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "SpawnEnemyGameObject")]
        [HarmonyPrefix]
        public static bool SpawnEnemyGameObject_Prefix(RoundManager __instance, Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType, ref Unity.Netcode.NetworkObjectReference __result)
        {
            // 1. Full Yule (SCP-4666) and Giant-Worm/Earth Titan purge (Guaranteed & Ungated)
            if (IsYuleMonster(enemyType))
            {
                if (!hasLoggedYuleHeartbeat)
                {
                    hasLoggedYuleHeartbeat = true;
                    Plugin.Log?.LogInfo("[EnemySpawns] Diagnostic Heartbeat: Blocked SCP-4666 (Yule Monster) from spawning.");
                }
                __result = default(Unity.Netcode.NetworkObjectReference);
                return false;
            }

            if (IsSandWorm(enemyType))
            {
                if (!hasLoggedWormHeartbeat)
                {
                    hasLoggedWormHeartbeat = true;
                    Plugin.Log?.LogInfo("[EnemySpawns] Diagnostic Heartbeat: Blocked Giant-Worm (Earth Titan / SandWorm) from spawning.");
                }
                __result = default(Unity.Netcode.NetworkObjectReference);
                return false;
            }

            // 2. Immediate Exempt Check
            if (IsEscalationOrSpecialEnemy(enemyType, ""))
            {
                // The exemption check gets an empty name, so only the type's own names and its
                // daytime flag count at this point.
                return true;
            }

            // Any one of the index, the type flags or the spawn height marks the enemy as outside;
            // none of them can clear the mark once another has set it.
            bool isOutsideEnemy = (enemyNumber == -2 || enemyNumber == -3);
            if (enemyType != null)
            {
                if (enemyType.isOutsideEnemy || enemyType.isDaytimeEnemy) isOutsideEnemy = true;
            }
            if (spawnPosition.y > -200f) isOutsideEnemy = true;

            if (isOutsideEnemy && IsBeforeSpawnGate())
            {
                if (!hasLoggedSpawnHeartbeat)
                {
                    hasLoggedSpawnHeartbeat = true;
                    Plugin.Log?.LogInfo($"[EnemySpawns] Diagnostic Heartbeat: OUTSIDE enemy spawning blocked before {Configuration.EnemySpawnGateHour.Value}:00 PM.");
                }
                __result = default(Unity.Netcode.NetworkObjectReference);
                return false;
            }

            return true;
        }

        /// <summary>
        /// With the setting on, the worm's own Start never runs and the object is despawned
        /// straight away. This catches worms created without going through SpawnEnemyGameObject.
        /// </summary>
        [HarmonyPatch(typeof(SandWormAI), "Start")]
        [HarmonyPrefix]
        public static bool SandWormAI_Start_Prefix(SandWormAI __instance)
        {
            if (!Configuration.DisableEarthTitanWorm.Value || __instance == null) return true;
            
            // If someone spawns a sandworm object bypassed our RoundManager patch, despawn and destroy instantly
            DespawnAndDestroyEnemy(__instance);
            return false;
        }

        /// <summary>
        /// Runs after each enemy's Start as a second line behind the spawn prefixes. The gameObject
        /// name checks catch objects whose enemyType did not match. The "sandworm" name check here
        /// does not depend on DisableEarthTitanWorm.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "Start")]
        [HarmonyPostfix]
        public static void EnemyAI_Start_Postfix(EnemyAI __instance)
        {
            if (__instance == null) return;

            // YULE MONSTER overrides any exception gates (ungated)
            if (IsYuleMonster(__instance.enemyType) || 
                __instance.gameObject.name.ToLower().Contains("4666") || 
                __instance.gameObject.name.ToLower().Contains("yule"))
            {
                DespawnAndDestroyEnemy(__instance);
                return;
            }

            // SANDWORM / GIANT-WORM overrides any exception gates (ungated)
            if (IsSandWorm(__instance.enemyType) || __instance.gameObject.name.ToLower().Contains("sandworm"))
            {
                DespawnAndDestroyEnemy(__instance);
                return;
            }

            // The exemption check here also looks at the scene object's name, not just the type.
            if (IsEscalationOrSpecialEnemy(__instance.enemyType, __instance.gameObject.name)) return;

            Vector3 pos = __instance.transform.position;
            // The enemy's own isOutside flag is also counted, on top of the height and type flags
            // used at spawn.
            bool isOutside = __instance.isOutside || pos.y > -200f || 
                            (__instance.enemyType != null && (__instance.enemyType.isOutsideEnemy || __instance.enemyType.isDaytimeEnemy));

            // Unlike the heartbeats, this message is logged for every enemy purged.
            if (isOutside && IsBeforeSpawnGate())
            {
                Plugin.Log?.LogInfo($"[EnemySpawns] Purged premature outside enemy '{__instance.enemyType?.enemyName ?? __instance.name}' before {Configuration.EnemySpawnGateHour.Value}:00 PM.");
                DespawnAndDestroyEnemy(__instance);
            }
        }

        /// <summary>
        /// Runs every frame for every live enemy, so an outside enemy that arrives by any other
        /// route is removed on its first Update while the gate holds. Returning false skips that
        /// frame's original Update.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "Update")]
        [HarmonyPrefix]
        public static bool EnemyAI_Update_EarlyOutsideGuard(EnemyAI __instance)
        {
            // DespawnAndDestroyEnemy marks the enemy dead, so any later frame for it returns here
            // before doing any more checks.
            if (__instance == null || __instance.isEnemyDead) return true;

            if (IsEscalationOrSpecialEnemy(__instance.enemyType, __instance.gameObject.name)) return true;

            if (IsBeforeSpawnGate())
            {
                Vector3 pos = __instance.transform.position;
                bool isOutside = __instance.isOutside || pos.y > -200f ||
                                (__instance.enemyType != null && (__instance.enemyType.isOutsideEnemy || __instance.enemyType.isDaytimeEnemy));

                if (isOutside)
                {
                    Plugin.Log?.LogInfo($"[EnemySpawns] Continuous Watchdog: Purged outside enemy '{__instance.enemyType?.enemyName ?? __instance.name}' at pos {__instance.transform.position}.");
                    DespawnAndDestroyEnemy(__instance);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sets isEnemyDead first, so the guards in this class skip the enemy even if removal fails
        /// partway. The agent is stopped only when it is on a NavMesh, because Unity only accepts
        /// that on an agent placed on one. The server despawns the network object and then destroys
        /// it; a client can only deactivate its local copy. Any exception is swallowed.
        /// </summary>
        private static void DespawnAndDestroyEnemy(EnemyAI enemy)
        {
            if (enemy == null) return;
            try
            {
                enemy.isEnemyDead = true;
                if (enemy.agent != null && enemy.agent.isOnNavMesh)
                {
                    enemy.agent.isStopped = true;
                }

                if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                {
                    if (enemy.NetworkObject != null && enemy.NetworkObject.IsSpawned)
                    {
                        RoundManager.Instance?.DespawnEnemyOnServer(enemy.NetworkObject);
                    }
                    UnityEngine.Object.Destroy(enemy.gameObject);
                }
                else
                {
                    enemy.gameObject.SetActive(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// After level generation, removes matching entries from all three spawn lists of the
        /// current level, so the game cannot pick them. Null entries are left in place, and a
        /// missing list is skipped.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        [HarmonyPostfix]
        public static void FinishGeneratingNewLevelClientRpc_Postfix(RoundManager __instance)
        {
            if (__instance == null || __instance.currentLevel == null) return;
            SelectableLevel lvl = __instance.currentLevel;
            
            lvl.Enemies?.RemoveAll(e => e != null && (IsYuleMonster(e.enemyType) || IsSandWorm(e.enemyType)));
            lvl.OutsideEnemies?.RemoveAll(e => e != null && (IsYuleMonster(e.enemyType) || IsSandWorm(e.enemyType)));
            lvl.DaytimeEnemies?.RemoveAll(e => e != null && (IsYuleMonster(e.enemyType) || IsSandWorm(e.enemyType)));
        }

        /// <summary>
        /// With infinite power off, the game's Update runs the door and the barrier only follows
        /// the closed state. With it on, this prefix replaces the game's Update entirely: it keeps
        /// buttons usable and clears overheating every frame, and runs the health pool while the
        /// ship has landed with its doors closed.
        /// </summary>
        [HarmonyPatch(typeof(HangarShipDoor), "Update")]
        [HarmonyPrefix]
        public static bool HangarShipDoor_Update_Prefix(HangarShipDoor __instance)
        {
            if (__instance == null) return true;

            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
            {
                // No local player yet: suppress door updates
                return false;
            }

            if (!Configuration.ShipDoorInfinitePower.Value)
            {
                // The game's own Update runs the door, and the barrier still follows it.
                UpdateDoorBarrierState();
                return true;
            }

            if (!hasLoggedDoorHeartbeat)
            {
                hasLoggedDoorHeartbeat = true;
                Plugin.Log?.LogInfo("[ShipDoor] Diagnostic Heartbeat: Dynamic door integrity health pool & monster battering active.");
            }

            try
            {
                // Calls the door's SetScreenDisplay through the cached reflection handle. If the
                // method was not found, the handle is null and nothing happens.
                setScreenDisplayMethod?.Invoke(__instance, null);
            }
            catch { }

            __instance.overheated = false;
            __instance.buttonsEnabled = true;
            if (__instance.triggerScript != null)
            {
                __instance.triggerScript.interactable = true;
            }

            // The health pool only runs once the ship has landed and the doors are closed; in
            // every other state the else branch below keeps power full.
            bool hasLanded = StartOfRound.Instance != null && StartOfRound.Instance.shipHasLanded;

            if (StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed && hasLanded)
            {
                UpdateDoorBarrierState();
                // Time.deltaTime adds up across frames, so with the 0.15 s limit a 60 fps game
                // rescans about every ninth frame.
                doorScanTimer += Time.deltaTime;
                if (doorScanTimer >= 0.15f)
                {
                    doorScanTimer = 0f;
                    cachedAttackingCount = 0;
                    cachedDps = 0f;

                    // The door centre comes from shipDoorNode if it exists, then from
                    // outsideDoorPosition, and finally from the door's own transform.
                    Vector3 doorCenter = StartOfRound.Instance.shipDoorNode != null ? StartOfRound.Instance.shipDoorNode.position :
                                         (StartOfRound.Instance.outsideDoorPosition != null ? StartOfRound.Instance.outsideDoorPosition.position :
                                         __instance.transform.position);

                    // Only enemies that are alive, active in the scene and flagged as outside
                    // count, and only within 6.5 units of the door centre.
                    EnemyAI[] monsters = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
                    for (int i = 0; i < monsters.Length; i++)
                    {
                        EnemyAI m = monsters[i];
                        if (m == null || m.isEnemyDead || !m.gameObject.activeInHierarchy || !m.isOutside) continue;

                        float dist = Vector3.Distance(m.transform.position, doorCenter);
                        if (dist <= 6.5f)
                        {
                            cachedAttackingCount++;
                            string name = (m.enemyType != null ? m.enemyType.enemyName : "").ToLower();

                            // Drain per second, in three tiers; the first tier is checked first,
                            // so a name matching words from both gets 0.12. Example: two heavy
                            // enemies and one mid-tier enemy give 0.12 + 0.12 + 0.07 = 0.31 per
                            // second, which empties a full door in about 3.2 s. One enemy outside
                            // the lists drains at 0.04 and takes 25 s.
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
                    // The cached rate is scaled by this frame's time and clamped to the 0..1
                    // range, so power never goes below zero even with a large frame spike.
                    __instance.doorPower = Mathf.Clamp01(__instance.doorPower - (cachedDps * Time.deltaTime));

                    impactAudioTimer += Time.deltaTime;
                    if (impactAudioTimer >= 0.5f)
                    {
                        impactAudioTimer = 0f;
                        if (StartOfRound.Instance.shipDoorAudioSource != null && 
                            StartOfRound.Instance.shutDoorMetal != null && 
                            StartOfRound.Instance.shutDoorMetal.Length > 0)
                        {
                            AudioClip impactClip = StartOfRound.Instance.shutDoorMetal[UnityEngine.Random.Range(0, StartOfRound.Instance.shutDoorMetal.Length)];
                            StartOfRound.Instance.shipDoorAudioSource.PlayOneShot(impactClip, 1f);
                        }

                        // The camera shake only happens for a local player who is inside the ship
                        // room.
                        if (GameNetworkManager.Instance.localPlayerController != null && 
                            GameNetworkManager.Instance.localPlayerController.isInHangarShipRoom)
                        {
                            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Small);
                        }
                    }

                    // At zero, the door is opened the same way on every machine. The server goes
                    // through the RPC, while a client changes only its local state. The barrier is
                    // hidden at once so enemies can path inside.
                    if (__instance.doorPower <= 0f)
                    {
                        __instance.PlayDoorAnimation(false);

                        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                        {
                            StartOfRound.Instance.SetDoorsClosedServerRpc(false);
                        }
                        else
                        {
                            StartOfRound.Instance.SetShipDoorsClosed(false);
                        }

                        if (doorBarrierObject != null)
                        {
                            doorBarrierObject.SetActive(false);
                        }

                        if (StartOfRound.Instance.shipDoorAudioSource != null && StartOfRound.Instance.openingHangarDoorAudio != null)
                        {
                            StartOfRound.Instance.shipDoorAudioSource.PlayOneShot(StartOfRound.Instance.openingHangarDoorAudio, 1f);
                        }

                        HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);
                        Plugin.Log?.LogInfo("[ShipDoor] Diagnostic Heartbeat: Monsters BARGED OPEN the ship door! Door integrity 0%.");
                    }
                }
                else
                {
                    if (__instance.doorPower < 1f)
                    {
                        // With no enemies at the door, power regains 0.05 per second; from 50 % it
                        // takes 10 s to refill.
                        __instance.doorPower = Mathf.Clamp01(__instance.doorPower + (0.05f * Time.deltaTime));
                    }
                }
            }
            else
            {
                // When the doors are open or the ship has not landed, power is pinned at full and
                // the barrier is hidden.
                __instance.doorPower = 1f;
                if (doorBarrierObject != null && doorBarrierObject.activeSelf)
                {
                    doorBarrierObject.SetActive(false);
                }
            }

            // Power is shown as a whole percentage, and the text is rewritten only when that
            // number changes. For example, 0.456 rounds to 46.
            int intPowerValue = Mathf.RoundToInt(__instance.doorPower * 100f);
            if (lastDisplayedMeter != intPowerValue)
            {
                lastDisplayedMeter = intPowerValue;
                if (__instance.doorPowerDisplay != null)
                {
                    __instance.doorPowerDisplay.text = $"{intPowerValue}%";
                }
            }

            // Always returning false means the game's own door Update never runs while infinite
            // power is on.
            return false;
        }

        /// <summary>
        /// When the doors close, this sets full power on the first door found and forces the next
        /// meter update to redraw by setting lastDisplayedMeter to -1.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "SetShipDoorsClosed")]
        [HarmonyPostfix]
        public static void SetShipDoorsClosed_Postfix(bool closed)
        {
            if (closed)
            {
                lastDisplayedMeter = -1;
                HangarShipDoor? door = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
                if (door != null)
                {
                    door.doorPower = 1f;
                    if (door.doorPowerDisplay != null)
                    {
                        door.doorPowerDisplay.text = "100%";
                    }
                }
            }
        }

        /// <summary>
        /// With infinite power on, the overheat RPC is skipped entirely; otherwise it runs
        /// normally.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "SetShipDoorsOverheatServerRpc")]
        [HarmonyPrefix]
        public static bool CancelOverheatServerRpc()
        {
            if (!Configuration.ShipDoorInfinitePower.Value) return true;
            return false;
        }

        /// <summary>
        /// Uses the NavMeshObstacle already on the object or adds one, and carves even while the
        /// object moves. The box size is taken from the placement BoxCollider first, then from the
        /// main mesh's bounds. Failing both, it uses a 1.2 × 2 × 1.2 box centred 1 unit up, which
        /// spans 0 to 2 in local height. Errors are logged as warnings, not thrown.
        /// </summary>
        public static void EnsureFurnitureObstacle(PlaceableShipObject? pso)
        {
            if (pso == null || pso.gameObject == null) return;

            try
            {
                NavMeshObstacle? obstacle = pso.GetComponent<NavMeshObstacle>();
                if (obstacle == null)
                {
                    obstacle = pso.gameObject.AddComponent<NavMeshObstacle>();
                }

                obstacle.carving = true;
                obstacle.carveOnlyStationary = false;
                obstacle.shape = NavMeshObstacleShape.Box;

                BoxCollider? box = pso.placeObjectCollider as BoxCollider;
                if (box != null)
                {
                    obstacle.center = box.center;
                    obstacle.size = box.size;
                }
                else if (pso.mainMesh != null && pso.mainMesh.sharedMesh != null)
                {
                    obstacle.center = pso.mainMesh.sharedMesh.bounds.center;
                    obstacle.size = pso.mainMesh.sharedMesh.bounds.size;
                }
                else
                {
                    obstacle.center = Vector3.up * 1.0f;
                    obstacle.size = new Vector3(1.2f, 2.0f, 1.2f);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogWarning("[ShipBlocker] Error configuring obstacle on furniture: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs after a piece of furniture is placed, so a moved object gets an obstacle at its new
        /// spot.
        /// </summary>
        [HarmonyPatch(typeof(ShipBuildModeManager), "PlaceShipObject")]
        [HarmonyPostfix]
        public static void ShipBuildModeManager_PlaceShipObject_Postfix(PlaceableShipObject placeableObject)
        {
            if (!Configuration.ShipBlocksEnemies.Value) return;
            if (placeableObject == null) return;
            EnsureFurnitureObstacle(placeableObject);
        }

        /// <summary>
        /// At round start, gives every placeable ship object an obstacle and creates the doorway
        /// barrier, which starts hidden. Errors are logged, not thrown.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        public static void StartOfRound_Start_Postfix()
        {
            if (!Configuration.ShipBlocksEnemies.Value) return;
            try
            {
                PlaceableShipObject[] objects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>();
                for (int i = 0; i < objects.Length; i++)
                {
                    EnsureFurnitureObstacle(objects[i]);
                }

                SetupDoorwayBarrier();

                if (!hasLoggedBlockerHeartbeat)
                {
                    hasLoggedBlockerHeartbeat = true;
                    Plugin.Log?.LogInfo($"[ShipBlocker] Diagnostic Heartbeat: Configured NavMesh obstacles and barriers on {objects.Length} ship objects.");
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Log?.LogError($"[ShipBlocker] Error in StartOfRound_Start_Postfix: {ex}");
            }
        }

        /// <summary>
        /// The barrier is created once and reused after that. It is parented to the elevator
        /// transform so it moves with the ship. It is placed at shipDoorNode, or at
        /// outsideDoorPosition if that is missing.
        /// </summary>
        private static void SetupDoorwayBarrier()
        {
            if (StartOfRound.Instance == null) return;
            Transform? doorNode = StartOfRound.Instance.shipDoorNode ?? StartOfRound.Instance.outsideDoorPosition;
            if (doorNode == null) return;

            if (doorBarrierObject == null)
            {
                doorBarrierObject = new GameObject("DRASAVEL_ShipDoorwayEnemyBarrier");
                // worldPositionStays is false, and the world position and rotation are set right
                // after, so the barrier lines up with the door node wherever the ship is.
                doorBarrierObject.transform.SetParent(StartOfRound.Instance.elevatorTransform, false);
                doorBarrierObject.transform.position = doorNode.position;
                doorBarrierObject.transform.rotation = doorNode.rotation;
                doorBarrierObject.layer = LayerMask.NameToLayer("Room"); // Standard collision layer

                // Add NavMeshObstacle
                doorNavObstacle = doorBarrierObject.AddComponent<NavMeshObstacle>();
                doorNavObstacle.carving = true;
                doorNavObstacle.carveOnlyStationary = false;
                doorNavObstacle.shape = NavMeshObstacleShape.Box;
                // The box is 3.2 wide, 3.5 tall and 0.8 deep, and its centre sits 1.5 up, so it
                // spans from 0.25 below the node to 3.25 above it. The collider below uses the
                // same box, so physics and pathing agree.
                doorNavObstacle.size = new Vector3(3.2f, 3.5f, 0.8f);
                doorNavObstacle.center = Vector3.up * 1.5f;

                // Add Physical Box Collider
                doorBarrierCollider = doorBarrierObject.AddComponent<BoxCollider>();
                doorBarrierCollider.size = new Vector3(3.2f, 3.5f, 0.8f);
                doorBarrierCollider.center = Vector3.up * 1.5f;
                doorBarrierCollider.isTrigger = false;

                // Created hidden; only UpdateDoorBarrierState or the door logic decides when it is
                // shown.
                doorBarrierObject.SetActive(false);
            }
        }

        /// <summary>
        /// Creates the barrier if it is missing, then makes it active exactly when the hangar doors
        /// are closed. It changes the object only when the state differs, and does nothing while
        /// ShipBlocksEnemies is off.
        /// </summary>
        private static void UpdateDoorBarrierState()
        {
            if (!Configuration.ShipBlocksEnemies.Value) return;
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

        /// <summary>
        /// Rewrites the argument before the original runs, so every call enables the buttons,
        /// whatever the power setting.
        /// </summary>
        [HarmonyPatch(typeof(HangarShipDoor), "SetDoorButtonsEnabled")]
        [HarmonyPrefix]
        public static void HangarShipDoor_SetDoorButtonsEnabled_Prefix(ref bool doorButtonsEnabled)
        {
            doorButtonsEnabled = true;
        }

        /// <summary>
        /// Sets buttonsEnabled just before the game's own door animation runs.
        /// </summary>
        [HarmonyPatch(typeof(HangarShipDoor), "PlayDoorAnimation")]
        [HarmonyPrefix]
        public static void HangarShipDoor_PlayDoorAnimation_Prefix(HangarShipDoor __instance)
        {
            if (__instance != null)
            {
                __instance.buttonsEnabled = true;
            }
        }

        [HarmonyPatch(typeof(StartOfRound), "Update")]
        [HarmonyPrefix]
        public static void StartOfRound_Update_OrbitSafety_Prefix(StartOfRound __instance)
        {
            if (__instance == null) return;

            // While in orbit, make sure vacuum suction is instantly halted
            if (__instance.inShipPhase)
            {
                // Both suction flags are cleared every frame in orbit, before the original Update
                // runs.
                __instance.suckingPlayersOutOfShip = false;
                __instance.suckingFurnitureOutOfShip = false;

                if (!hasLoggedOrbitHeartbeat)
                {
                    hasLoggedOrbitHeartbeat = true;
                    Plugin.Log?.LogInfo("[OrbitFun] Diagnostic Heartbeat: Orbit door controls & zero-death spacewalk active.");
                }
            }
        }

        /// <summary>
        /// Skips the method that pulls the local player out through the door while in orbit; once
        /// landed it runs as normal.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "SuckLocalPlayerOutOfShipDoor")]
        [HarmonyPrefix]
        public static bool StartOfRound_SuckLocalPlayerOutOfShipDoor_Prefix()
        {
            if (StartOfRound.Instance != null && StartOfRound.Instance.inShipPhase)
            {
                return false; // Block vacuum suction entirely
            }
            return true;
        }

        /// <summary>
        /// After each frame in orbit, a living local player who has dropped below y = -25 or gone
        /// more than 28 units from the elevator's position is brought back inside.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "LateUpdate")]
        [HarmonyPostfix]
        public static void StartOfRound_LateUpdate_OrbitSafety_Postfix(StartOfRound __instance)
        {
            if (__instance == null || !__instance.inShipPhase) return;

            PlayerControllerB? player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null || player.isPlayerDead) return;

            Vector3 shipCenter = __instance.elevatorTransform.position;
            float dist = Vector3.Distance(player.transform.position, shipCenter);

            if (player.transform.position.y < -25f || dist > 28f)
            {
                RescueOrbitPlayer(player);
            }
        }

        /// <summary>
        /// Clears fall values and external forces before teleporting, so the player does not keep
        /// their speed when they arrive. The target is middleOfShipNode, or 1 unit above the
        /// elevator transform if that node is missing.
        /// </summary>
        private static void RescueOrbitPlayer(PlayerControllerB player)
        {
            if (player == null || StartOfRound.Instance == null) return;

            player.fallValue = 0f;
            player.fallValueUncapped = 0f;
            player.externalForces = Vector3.zero;

            Vector3 rescuePos = StartOfRound.Instance.middleOfShipNode != null ? StartOfRound.Instance.middleOfShipNode.position :
                                (StartOfRound.Instance.elevatorTransform.position + Vector3.up * 1.0f);

            player.TeleportPlayer(rescuePos, false, 0f, false, true);
        }

        /// <summary>
        /// Patches Unity's own agent method, so it applies to every NavMeshAgent in the game. A
        /// disabled or off-mesh agent gets false and the original is never called; the message is
        /// logged only once.
        /// </summary>
        [HarmonyPatch(typeof(NavMeshAgent), "SetDestination")]
        [HarmonyPrefix]
        public static bool NavMeshAgent_SetDestination_Prefix(NavMeshAgent __instance, ref bool __result)
        {
            if (__instance == null || !__instance.isActiveAndEnabled || !__instance.isOnNavMesh)
            {
                if (!loggedNavMeshHeartbeat)
                {
                    loggedNavMeshHeartbeat = true;
                    Plugin.Log?.LogInfo("[ModpackFixes] Diagnostic Heartbeat: NavMesh off-mesh agent safety guard active. Suppressed invalid SetDestination to prevent CPU stall.");
                }
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The type array picks the CalculatePath overload that takes a Vector3 and a NavMeshPath.
        /// It uses the same guard as SetDestination, but logs nothing.
        /// </summary>
        [HarmonyPatch(typeof(NavMeshAgent), "CalculatePath", new System.Type[] { typeof(Vector3), typeof(NavMeshPath) })]
        [HarmonyPrefix]
        public static bool NavMeshAgent_CalculatePath_Prefix(NavMeshAgent __instance, ref bool __result)
        {
            if (__instance == null || !__instance.isActiveAndEnabled || !__instance.isOnNavMesh)
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A game-level version of the same guard: an enemy with no agent, or an agent that is
        /// disabled or off the mesh, gets false without running the game's method.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "SetDestinationToPosition")]
        [HarmonyPrefix]
        public static bool EnemyAI_SetDestinationToPosition_Prefix(EnemyAI __instance, ref bool __result)
        {
            if (__instance == null || __instance.agent == null || !__instance.agent.isActiveAndEnabled || !__instance.agent.isOnNavMesh)
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// The log-once flag for the SetDestination guard.
        /// </summary>
        private static bool loggedNavMeshHeartbeat = false;

        /// <summary>
        /// Looked up once when the class is first used. The public and non-public flags make sure a
        /// private SetScreenDisplay is found as well; if none exists the field stays null and the
        /// door update skips the call.
        /// </summary>
        private static System.Reflection.MethodInfo? setScreenDisplayMethod = 
            typeof(HangarShipDoor).GetMethod("SetScreenDisplay", 
                System.Reflection.BindingFlags.Instance | 
                System.Reflection.BindingFlags.Public | 
                System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Starts at -1, outside the 0..100 range that rounding can produce, so the first door
        /// update always writes the meter.
        /// </summary>
        private static int lastDisplayedMeter = -1;
    }
}
