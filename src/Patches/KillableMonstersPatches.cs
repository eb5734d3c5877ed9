/*
 * Makes every enemy in the game damageable and killable through Harmony patches on the game's
 * enemy code, when the MakeAllMonstersKillable setting is on. Loaded enemy type assets and their
 * prefabs are adjusted when StartOfRound wakes and after level generation, and each spawned
 * EnemyAI is adjusted again after its Start, gaining hit detectors on its colliders and a health
 * value when it has none. HitEnemy is wrapped by a prefix, postfix and finalizer that share a
 * call-depth counter, so only the outermost call deducts damage the game left untaken and starts
 * the kill. A KillEnemy postfix then stops movement, animation and looping audio, and several
 * prefixes stop dead enemies from harming players.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using GameNetcodeStuff;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// Universal Future-Proof Patches:
    /// Solves the root cause of unkillable monsters by catching and energizing EVERY EnemyType
    /// and spawning EnemyAI scripts at the moment of creation, covering all modded/future monster packs.
    /// </summary>
    [HarmonyPatch]
    public static class KillableMonstersPatches
    {
        /// <summary>
        /// Each of these three flags lets its heartbeat message log once per process:
        /// EnsureHeartbeat covers the asset scan and spawn paths, the other two the hit and kill
        /// postfixes.
        /// </summary>
        private static bool loggedHeartbeat = false;
        private static bool loggedHitHeartbeat = false;
        private static bool loggedKillHeartbeat = false;
        
        /// <summary>
        /// How many HitEnemy calls are running, so that the base call made from inside an
        /// override is not judged on its own, before the override has dealt its damage.
        /// </summary>
        private static int hitEnemyDepth = 0;
        /// <summary>
        /// Set by PatchHitEnemyOverrides before it walks the types, so a later StartOfRound.Awake
        /// does not put the same patches on the overrides a second time.
        /// </summary>
        private static bool hitEnemyOverridesPatched = false;

        // Track caught EnemyTypes to avoid repeated processing
        private static readonly HashSet<int> processedEnemyTypeIds = new HashSet<int>();

        /// <summary>
        /// Logs the active-system message the first time either the asset scan or a spawn runs with
        /// the setting on; later calls only test the flag.
        /// </summary>
        private static void EnsureHeartbeat()
        {
            if (!loggedHeartbeat)
            {
                loggedHeartbeat = true;
                Plugin.Log?.LogInfo("[KillableMonsters] Heartbeat: Universal Future-Proof Monster Combat & Killability system active.");
            }
        }

        /// <summary>
        /// Catches modded/future EnemyTypes right when dungeon generation completes.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        [HarmonyPostfix]
        public static void Postfix_FinishGeneratingNewLevel()
        {
            // Picks up enemy type assets loaded since the last scan; types already seen are
            // skipped by their instance ID.
            CatchAllEnemyTypesAndGiveLife("FinishGeneratingNewLevel");
        }

        /// <summary>
        /// Catches EnemyTypes when the game initializes StartOfRound.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Awake")]
        [HarmonyPostfix]
        public static void Postfix_StartOfRound_Awake()
        {
            CatchAllEnemyTypesAndGiveLife("StartOfRound.Awake");
            // The asset scan and the override patching do not depend on each other; the guard
            // inside PatchHitEnemyOverrides makes every later Awake call return at once.
            PatchHitEnemyOverrides();
        }

        /// <summary>
        /// Puts the hit patches on every HitEnemy override as well, once all mods are loaded. The
        /// patch on EnemyAI.HitEnemy alone runs inside base.HitEnemy, before an override takes HP
        /// itself, and never for an override that does not call base.
        /// </summary>
        private static void PatchHitEnemyOverrides()
        {
            // A missing Harmony instance returns without setting the flag, so the next Awake tries
            // again; once the flag is set it is never cleared.
            if (hitEnemyOverridesPatched || Plugin.HarmonyInstance == null) return;
            hitEnemyOverridesPatched = true;
            // The same three methods that the attributes put on EnemyAI.HitEnemy are reused here,
            // so overrides and the base method share the depth counter and the HP snapshot logic.
            HarmonyMethod prefix = new HarmonyMethod(typeof(KillableMonstersPatches), nameof(Prefix_EnemyAI_HitEnemy));
            HarmonyMethod postfix = new HarmonyMethod(typeof(KillableMonstersPatches), nameof(Postfix_EnemyAI_HitEnemy));
            HarmonyMethod finalizer = new HarmonyMethod(typeof(KillableMonstersPatches), nameof(Finalizer_EnemyAI_HitEnemy));
            // AccessTools.AllTypes walks the types of every loaded assembly; EnemyAI itself fails
            // IsSubclassOf, so its own HitEnemy, already patched through the attributes, is not
            // patched twice.
            foreach (Type t in AccessTools.AllTypes())
            {
                // Open generic types are skipped because their methods have no concrete body
                // Harmony could patch.
                if (!t.IsSubclassOf(typeof(EnemyAI)) || t.ContainsGenericParameters) continue;
                // DeclaredMethod only returns a HitEnemy declared on this exact type with the
                // (int, PlayerControllerB, bool, int) parameters, so an inherited method is
                // patched once, at the type that declares it, and overloads with other parameters
                // are left alone.
                System.Reflection.MethodInfo hit = AccessTools.DeclaredMethod(t, "HitEnemy", new[] { typeof(int), typeof(PlayerControllerB), typeof(bool), typeof(int) });
                if (hit == null || hit.IsAbstract) continue;
                // Each type is patched in its own try, so one failure is logged and the loop goes
                // on to the remaining types.
                try
                {
                    Plugin.HarmonyInstance.Patch(hit, prefix, postfix, finalizer: finalizer);
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[KillableMonsters] Could not patch {t.Name}.HitEnemy: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Edits loaded EnemyType assets and their prefabs in place, so enemies instantiated
        /// afterwards already carry the changes; source only labels the log line. With the setting
        /// off nothing is recorded, so those types are still new to a later scan.
        /// </summary>
        public static void CatchAllEnemyTypesAndGiveLife(string source)
        {
            if (!Configuration.MakeAllMonstersKillable.Value) return;
            EnsureHeartbeat();

            try
            {
                // Find all loaded EnemyType assets (including modded ones)
                EnemyType[] allEnemyTypes = Resources.FindObjectsOfTypeAll<EnemyType>();
                // An empty result returns before the count log.
                if (allEnemyTypes == null || allEnemyTypes.Length == 0) return;

                int newlyCaught = 0;
                foreach (EnemyType et in allEnemyTypes)
                {
                    if (et == null) continue;

                    // The ID set is never cleared, so each asset is edited once per session even
                    // though the scan runs again for every level.
                    int id = et.GetInstanceID();
                    if (processedEnemyTypeIds.Contains(id)) continue;
                    
                    processedEnemyTypeIds.Add(id);
                    newlyCaught++;

                    // Set default killability flags
                    et.canDie = true;
                    et.canBeStunned = true;
                    et.destroyOnDeath = false; // Keep the body instead of destroying it

                    // Synchronize the enemy prefab components
                    if (et.enemyPrefab != null)
                    {
                        // Only an EnemyAI on the prefab root is looked up; a prefab without one
                        // keeps the type flags but gets no health or detectors.
                        EnemyAI ai = et.enemyPrefab.GetComponent<EnemyAI>();
                        if (ai != null)
                        {
                            // Give dynamic health based on monster type/size
                            if (ai.enemyHP <= 0)
                            {
                                // Health already set on the prefab is kept; only zero or negative
                                // values are replaced.
                                ai.enemyHP = CalculateDynamicLife(et, ai);
                            }

                            // Catch ALL colliders inside prefab proactively
                            Collider[] prefabColliders = et.enemyPrefab.GetComponentsInChildren<Collider>(true);
                            foreach (Collider col in prefabColliders)
                            {
                                // Character controllers and scan node colliders are left without
                                // hit detectors.
                                if (col == null || col is CharacterController || col.GetComponent<ScanNodeProperties>() != null) continue;

                                EnemyAICollisionDetect det = col.GetComponent<EnemyAICollisionDetect>();
                                if (det == null)
                                {
                                    // The new detector points at the prefab's own EnemyAI; since
                                    // that reference lies inside the same prefab, Instantiate
                                    // rewires it to the copy's EnemyAI.
                                    det = col.gameObject.AddComponent<EnemyAICollisionDetect>();
                                    det.mainScript = ai;
                                    det.canCollideWithEnemies = false;
                                }
                                // A detector that already existed keeps its own mainScript and
                                // enemy-collision setting; only alwaysAllowHitting is forced on
                                // for every collider kept.
                                det.alwaysAllowHitting = true;
                            }
                        }
                    }
                }

                if (newlyCaught > 0)
                {
                    // Logs only when this scan found types not seen before; the total is the size
                    // of the tracked-ID set.
                    Plugin.Log?.LogInfo($"[KillableMonsters] [{source}] Caught and energized {newlyCaught} new EnemyTypes (total tracked: {processedEnemyTypeIds.Count}).");
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this scan; IDs added before it stay recorded, so those types
                // are not revisited by later scans.
                Plugin.Log?.LogWarning($"[KillableMonsters] CatchAllEnemyTypesAndGiveLife caught: {ex.Message}");
            }
        }

        /// <summary>
        /// Intercepts EnemyAI Spawning to catch the monster as soon as it spawns!
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "Start")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_Start(EnemyAI __instance)
        {
            // Runs whenever EnemyAI.Start's own body completes, and repeats the type and collider
            // work on the live instance, which covers types loaded after the last asset scan.
            if (__instance == null || !Configuration.MakeAllMonstersKillable.Value) return;
            EnsureHeartbeat();

            try
            {
                // Catch this instance's EnemyType on spawn
                if (__instance.enemyType != null)
                {
                    // The shared EnemyType asset is changed, so every enemy of that type is
                    // affected, not only this one.
                    __instance.enemyType.canDie = true;
                    __instance.enemyType.canBeStunned = true;
                    __instance.enemyType.destroyOnDeath = false;
                }

                // Ensure ALL colliders of this monster are set up to receive hits
                Collider[] allColliders = __instance.GetComponentsInChildren<Collider>(true);
                if (allColliders != null)
                {
                    foreach (Collider col in allColliders)
                    {
                        // Beyond the prefab scan's filters, colliders with a PlayerControllerB in
                        // their parent chain are skipped, so no detector lands on a player's own
                        // colliders.
                        if (col == null || col is CharacterController || col.GetComponent<ScanNodeProperties>() != null || col.GetComponentInParent<PlayerControllerB>() != null) continue;

                        EnemyAICollisionDetect det = col.GetComponent<EnemyAICollisionDetect>();
                        if (det == null)
                        {
                            // Unlike the prefab path, detectors added here point straight at this
                            // instance.
                            det = col.gameObject.AddComponent<EnemyAICollisionDetect>();
                            det.mainScript = __instance;
                            det.canCollideWithEnemies = false;
                        }
                        det.alwaysAllowHitting = true;
                    }
                }

                // Give life if health is zero or below
                if (__instance.enemyHP <= 0)
                {
                    // Health is only computed when the spawned enemy still has none, for example
                    // when its type was not yet scanned; the log line reports the result.
                    __instance.enemyHP = CalculateDynamicLife(__instance.enemyType, __instance);
                    string enemyName = __instance.enemyType != null ? __instance.enemyType.enemyName : __instance.GetType().Name;
                    Plugin.Log?.LogInfo($"[KillableMonsters] Caught and gave life to '{enemyName}' #{__instance.thisEnemyIndex} with {__instance.enemyHP} HP (canDie=true, colliders hittable=true).");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[KillableMonsters] Postfix_EnemyAI_Start caught: {ex.Message}");
            }
        }

        /// <summary>
        /// Assigns a balanced life value to monsters based on their name, power level, and colliders.
        /// </summary>
        private static int CalculateDynamicLife(EnemyType enemyType, EnemyAI enemy)
        {
            // Both names are lowercased so the substring tests below ignore case; a null enemy or
            // name gives an empty string, which matches none of them.
            string typeName = enemy != null ? enemy.GetType().Name.ToLowerInvariant() : "";
            string enemyName = enemyType != null && enemyType.enemyName != null ? enemyType.enemyName.ToLowerInvariant() : "";

            // 1. Assign specific configurable health to known monsters
            if (typeName.Contains("jester") || enemyName.Contains("jester")) return Configuration.JesterHealth.Value;
            if (typeName.Contains("spring") || enemyName.Contains("spring") || typeName.Contains("knight") || enemyName.Contains("coil")) return Configuration.CoilHeadHealth.Value;
            // Placed before the broader "giant" test, which would also match "rollinggiant"; the
            // tests run in order and the first match returns.
            if (typeName.Contains("rollinggiant") || enemyName.Contains("rolling giant")) return Configuration.RollingGiantHealth.Value;
            if (typeName.Contains("forestgiant") || typeName.Contains("giant") || enemyName.Contains("giant") || enemyName.Contains("keeper")) return Configuration.ForestGiantHealth.Value;
            if (typeName.Contains("claysurgeon") || typeName.Contains("barber") || enemyName.Contains("barber") || enemyName.Contains("clay")) return Configuration.BarberHealth.Value;
            // "mech" is a broad match: any type name containing it takes Old Bird health unless an
            // earlier test matched first.
            if (typeName.Contains("radmech") || typeName.Contains("mech") || enemyName.Contains("old bird") || enemyName.Contains("radmech")) return Configuration.OldBirdHealth.Value;
            if (typeName.Contains("sandworm") || typeName.Contains("worm") || enemyName.Contains("leviathan") || enemyName.Contains("earth leviathan")) return Configuration.EarthLeviathanHealth.Value;
            if (typeName.Contains("blob") || typeName.Contains("slime") || enemyName.Contains("hygrodere") || enemyName.Contains("blob")) return Configuration.SlimeHealth.Value;
            // "girl" and "ghost" in the enemy name are broad matches as well, so any such name
            // reaching this test gets Ghost Girl health.
            if (typeName.Contains("dressgirl") || typeName.Contains("ghostgirl") || enemyName.Contains("girl") || enemyName.Contains("ghost")) return Configuration.GhostGirlHealth.Value;
            if (typeName.Contains("puffer") || enemyName.Contains("spore") || enemyName.Contains("puffer")) return Configuration.SporeLizardHealth.Value;
            // From here down to the power level step, the values are fixed in code rather than
            // read from Configuration.
            if (typeName.Contains("snail") || enemyName.Contains("snail")) return 2; // Immortal Snail gets a low value
            if (typeName.Contains("shyguy") || enemyName.Contains("shy guy") || enemyName.Contains("096")) return 15; // Shy Guy (SCP-096) has 15 HP
            if (typeName.Contains("baldi") || enemyName.Contains("baldi")) return 5; // Baldi has 5 HP
            if (typeName.Contains("bees") || enemyName.Contains("bees")) return 2; // Bees dead in 1 to 2 shots

            // 2. Scale health based on monster's vanilla Power Level
            if (enemyType != null && enemyType.PowerLevel > 0)
            {
                // Clamp PowerLevel to nice balanced HP values between 3 and 20 hits
                return (int)Mathf.Clamp(enemyType.PowerLevel * 3, 3, 20);
            }

            // 3. Fallback to physical bounding box volume scale for completely unknown mods/modded types
            if (enemy != null)
            {
                // Reached only when no name matched and PowerLevel is missing or not positive;
                // above, PowerLevel 2 gives 6 HP, 0.5 clamps up to 3 and 10 clamps down to 20. The
                // first collider found stands for the whole body, and by default
                // GetComponentInChildren passes over inactive objects.
                Collider mainCol = enemy.GetComponentInChildren<Collider>();
                if (mainCol != null)
                {
                    // bounds is the world-space box, so the object's scale counts; for example a 2
                    // x 3 x 1 box gives volume 6, which passes the 2 test and returns 4 HP.
                    Vector3 size = mainCol.bounds.size;
                    float volume = size.x * size.y * size.z;
                    
                    if (volume > 25f) return 12; // Large monster - 12 HP
                    if (volume > 8f) return 8;   // Medium-large monster - 8 HP
                    if (volume > 2f) return 4;   // Medium monster - 4 HP
                    if (volume > 0.01f) return 2;  // Small/Tiny monster - 2 HP
                }
            }

            // Used when there is no enemy, no collider, or a volume of 0.01 or less.
            return Configuration.DefaultUnknownMonsterHealth.Value; // Universal fallback
        }

        /// <summary>
        /// Universal Combat & Reaction Interceptor:
        /// Catches EVERY hit on ANY enemy type right at the core script level.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
        [HarmonyPrefix]
        public static void Prefix_EnemyAI_HitEnemy(EnemyAI __instance, out int __state)
        {
            // The HP before the call travels to the postfix through __state; a null instance
            // snapshots 0. The depth is raised on every call, whatever the setting, so the
            // finalizer always has an increment to undo.
            __state = __instance != null ? __instance.enemyHP : 0;
            hitEnemyDepth++;
        }

        /// <summary>
        /// Example of the depth rule: an override calling base raises depth to 1 and then 2; the
        /// base postfix sees 2 and returns, the base finalizer drops it to 1, and the override's
        /// postfix compares HP with the snapshot taken before the override ran.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_HitEnemy(EnemyAI __instance, int force, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID, int __state)
        {
            // Only the outermost call judges the hit, after any override around it has run.
            if (hitEnemyDepth > 1) return;
            // The depth test comes before this check so nested calls return early even when the
            // setting is off.
            if (__instance == null || !Configuration.MakeAllMonstersKillable.Value) return;

            if (!loggedHitHeartbeat)
            {
                loggedHitHeartbeat = true;
                Plugin.Log?.LogInfo("[KillableMonsters] Heartbeat: Monster hit processing active.");
            }

            try
            {
                // Dead enemies neither take extra damage nor start a second kill.
                if (__instance.isEnemyDead) return;

                // If base game didn't reduce health, deduct damage manually!
                if (__instance.enemyHP == __state)
                {
                    // Unchanged HP is taken to mean the hit was not applied, so force is deducted
                    // here: HP 3 hit with force 1 leaves 2. Any change to HP during the call, even
                    // an increase, skips this deduction.
                    __instance.enemyHP -= force;
                    string attacker = playerWhoHit != null ? playerWhoHit.playerUsername : "Player";
                    string enemyName = __instance.enemyType != null ? __instance.enemyType.enemyName : __instance.GetType().Name;
                    Plugin.Log?.LogInfo($"[KillableMonsters] {enemyName} #{__instance.thisEnemyIndex} hit by {attacker} for {force} damage! Remaining HP: {__instance.enemyHP}");

                    // Play hit SFX
                    if (__instance.creatureSFX != null && StartOfRound.Instance != null && StartOfRound.Instance.hitPlayerSFX != null)
                    {
                        // Pitch varies between 0.85 and 1.15 per hit; the sound only plays when
                        // this postfix did the deduction.
                        __instance.creatureSFX.pitch = UnityEngine.Random.Range(0.85f, 1.15f);
                        __instance.creatureSFX.PlayOneShot(StartOfRound.Instance.hitPlayerSFX, 1f);
                    }
                }

                // If HP depleted, kill it!
                if (__instance.enemyHP <= 0 && !__instance.isEnemyDead)
                {
                    string enemyName = __instance.enemyType != null ? __instance.enemyType.enemyName : __instance.GetType().Name;
                    Plugin.Log?.LogInfo($"[KillableMonsters] {enemyName} #{__instance.thisEnemyIndex} HP depleted -> Executing kill sequence!");

                    // Also reached when the game's own HitEnemy took HP to zero or below without
                    // killing. The owner kills through KillEnemyOnOwnerClient; a server that does
                    // not own the enemy runs KillEnemy locally and also sends the ServerRpc; any
                    // other client only sends the ServerRpc.
                    if (__instance.IsOwner)
                    {
                        __instance.KillEnemyOnOwnerClient(false);
                    }
                    else
                    {
                        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
                        {
                            __instance.KillEnemy(false);
                            __instance.KillEnemyServerRpc(false);
                        }
                        else
                        {
                            __instance.KillEnemyServerRpc(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged; whatever HitEnemy already did to HP stands.
                Plugin.Log?.LogWarning($"[KillableMonsters] Postfix_EnemyAI_HitEnemy caught: {ex.Message}");
            }
        }

        /// <summary>
        /// Paired with the prefix; Harmony skips postfixes when the original throws, so only this
        /// method can be relied on to lower the counter.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "HitEnemy")]
        [HarmonyFinalizer]
        public static void Finalizer_EnemyAI_HitEnemy()
        {
            // Runs even when HitEnemy throws, so the depth always comes back down.
            hitEnemyDepth--;
        }

        /// <summary>
        /// Catches EVERY monster death inside the base game!
        /// Ensures monster dies well (falls to ground), its animator updates, and its audio sources silence properly.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_KillEnemy(EnemyAI __instance, bool destroy)
        {
            // Runs whenever EnemyAI.KillEnemy's own body completes; the destroy argument is not
            // read, so the cleanup runs whether or not the enemy is about to be destroyed.
            if (__instance == null || !Configuration.MakeAllMonstersKillable.Value) return;

            if (!loggedKillHeartbeat)
            {
                loggedKillHeartbeat = true;
                Plugin.Log?.LogInfo("[KillableMonsters] Heartbeat: Monster death execution active.");
            }

            try
            {
                // 1. Flag as dead/silent
                __instance.isEnemyDead = true;

                // 2. Halt all movement and pathfinding
                if (__instance.agent != null)
                {
                    // The NavMesh agent is stopped and disabled so pathfinding no longer moves the
                    // body.
                    __instance.agent.speed = 0f;
                    __instance.agent.enabled = false;
                }

                // 3. Stop all coroutines (halts roaming, patrolling, singing, etc.)
                try { __instance.StopAllCoroutines(); } catch { }

                // 4. Break out of special animations
                try { __instance.CancelSpecialAnimationWithPlayer(); } catch { }

                // 5. Disable any active trigger hitboxes
                Collider[] allColliders = __instance.GetComponentsInChildren<Collider>(true);
                if (allColliders != null)
                {
                    foreach (Collider c in allColliders)
                    {
                        // Only trigger colliders are turned off here, so solid colliders can still
                        // hold the body in place; several type cleanups below turn every active
                        // collider off.
                        if (c != null && c.isTrigger)
                        {
                            c.enabled = false;
                        }
                    }
                }

                // 6. Synchronize Dying Animator state
                if (__instance.creatureAnimator != null)
                {
                    // Clear common stun states first
                    try { __instance.creatureAnimator.SetBool("Stunned", false); } catch { }
                    // Capitalised and lowercase variants of each parameter are set, each in its
                    // own try, so one failing call does not stop the rest.
                    try { __instance.creatureAnimator.SetBool("stunned", false); } catch { }
                    try { __instance.creatureAnimator.SetBool("stun", false); } catch { }

                    // Trigger default death animation trigger
                    try { __instance.creatureAnimator.SetTrigger("KillEnemy"); } catch { }
                    try { __instance.creatureAnimator.SetBool("Dead", true); } catch { }
                    try { __instance.creatureAnimator.SetBool("dead", true); } catch { }
                }

                // 7. Stop any persistent looping audio (e.g., Snail's hiss, Jester's Crank, Coil-Head's creak)
                AudioSource[] audioSources = __instance.GetComponentsInChildren<AudioSource>(true);
                if (audioSources != null)
                {
                    foreach (AudioSource src in audioSources)
                    {
                        // Only looping sources are stopped and muted; non-looping sources keep
                        // playing whatever they started.
                        if (src != null && src.loop)
                        {
                            src.Stop();
                            src.volume = 0f;
                        }
                    }
                }

                // 8. Run specific enemy cleanups
                CleanUpMonsterOnDeath(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[KillableMonsters] Postfix_EnemyAI_KillEnemy caught: {ex.Message}");
            }
        }

        /// <summary>
        /// Picks at most one branch by runtime type, so a subclass of one of these types gets that
        /// type's cleanup. The last three branches compare the type name as a string and read
        /// fields by name through Traverse, so no compile-time reference to those types is needed.
        /// Most calls here are not wrapped in try, so an exception ends the cleanup and is logged
        /// by the calling postfix.
        /// </summary>
        private static void CleanUpMonsterOnDeath(EnemyAI enemy)
        {
            // Jester: Silence cranking loop, stop music, disable box collider
            if (enemy is JesterAI jester)
            {
                if (jester.farAudio != null)
                {
                    jester.farAudio.Stop();
                    jester.farAudio.volume = 0f;
                }
                if (jester.creatureSFX != null) jester.creatureSFX.Stop();
                if (jester.creatureVoice != null) jester.creatureVoice.Stop();
                jester.StopAllCoroutines();
                if (jester.mainCollider != null) jester.mainCollider.enabled = false;
                
                if (jester.creatureAnimator != null)
                {
                    // Clearing the crank and pop-out parameters stops them from driving the
                    // animator after death.
                    jester.creatureAnimator.SetBool("turningCrank", false);
                    jester.creatureAnimator.SetFloat("CrankSpeedMultiplier", 0f);
                    jester.creatureAnimator.SetBool("poppedOut", false);
                }
                Plugin.Log?.LogInfo($"[KillableMonsters] Jester #{enemy.thisEnemyIndex} winding silenced and neutralized.");
            }
            // Coil-Head (SpringMan): Silence walking creak, disable box collider
            else if (enemy is SpringManAI spring)
            {
                if (spring.creatureSFX != null) spring.creatureSFX.Stop();
                if (spring.creatureVoice != null) spring.creatureVoice.Stop();
                if (spring.mainCollider != null) spring.mainCollider.enabled = false;
                
                if (spring.creatureAnimator != null)
                {
                    spring.creatureAnimator.SetFloat("walkSpeed", 0f);
                    spring.creatureAnimator.SetBool("OnCooldown", true);
                }
                Plugin.Log?.LogInfo($"[KillableMonsters] Coil-Head #{enemy.thisEnemyIndex} motion stopped and neutralized.");
            }
            // Barber (ClaySurgeon): Stop scissors snipping music, disable clay colliders
            else if (enemy is ClaySurgeonAI barber)
            {
                if (barber.musicAudio != null) barber.musicAudio.Stop();
                if (barber.musicAudio2 != null) barber.musicAudio2.Stop();
                barber.isJumping = false;
                if (barber.skin != null) barber.skin.enabled = true; // Show model
                
                // GetComponentsInChildren without true returns only active colliders, so inactive
                // ones keep their state; the same holds for the collider loops in the branches
                // below.
                Collider[] cols = barber.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Plugin.Log?.LogInfo($"[KillableMonsters] Barber #{enemy.thisEnemyIndex} music silenced and snipping disabled.");
            }
            // Old Bird (RadMechAI): Deactivate blowtorch, stop screeches, flying audio, disable colliders
            else if (enemy is RadMechAI bird)
            {
                // These five calls share one try, so if one throws, the calls after it are skipped
                // while the audio stops below still run.
                try { bird.DisableBlowtorch(); bird.DisableSpotlight(); bird.DisableThrusterSmoke(); bird.CancelSpecialAnimations(); bird.CancelTorchPlayerAnimation(); } catch { }
                if (bird.LocalLRADAudio != null) bird.LocalLRADAudio.Stop();
                if (bird.LocalLRADAudio2 != null) bird.LocalLRADAudio2.Stop();
                if (bird.chargeForwardAudio != null) bird.chargeForwardAudio.Stop();
                if (bird.engineSFX != null) bird.engineSFX.Stop();
                if (bird.flyingDistantAudio != null) bird.flyingDistantAudio.Stop();
                if (bird.blowtorchAudio != null) bird.blowtorchAudio.Stop();
                if (bird.ownCollider != null) bird.ownCollider.enabled = false;
                
                Collider[] cols = bird.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Plugin.Log?.LogInfo($"[KillableMonsters] Old Bird #{enemy.thisEnemyIndex} power systems and weapons deactivated.");
            }
            // Earth Leviathan (SandWormAI): Silence Earth Vibration sound loop, disable colliders
            else if (enemy is SandWormAI leviathan)
            {
                if (leviathan.groundAudio != null) leviathan.groundAudio.Stop();
                if (leviathan.creatureSFX != null) leviathan.creatureSFX.Stop();
                
                Collider[] cols = leviathan.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Plugin.Log?.LogInfo($"[KillableMonsters] Earth Leviathan #{enemy.thisEnemyIndex} silenced and defeated.");
            }
            // Hygrodere (BlobAI): Squash into a puddle, silence slime sounds
            else if (enemy is BlobAI blob)
            {
                if (blob.creatureSFX != null) blob.creatureSFX.Stop();
                Vector3 cur = blob.transform.localScale;
                // Widens x and z by 35% and sets y to 0.04, so a scale of (1, 1, 1) becomes (1.35,
                // 0.04, 1.35).
                blob.transform.localScale = new Vector3(cur.x * 1.35f, 0.04f, cur.z * 1.35f);
                
                Collider[] cols = blob.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Plugin.Log?.LogInfo($"[KillableMonsters] Hygrodere #{enemy.thisEnemyIndex} squashed and neutralized.");
            }
            // Ghost Girl (DressGirlAI): Hide mesh, disable Heartbeat music and hitboxes!
            else if (enemy is DressGirlAI ghostGirl)
            {
                if (ghostGirl.heartbeatMusic != null) ghostGirl.heartbeatMusic.Stop();
                if (ghostGirl.creatureSFX != null) ghostGirl.creatureSFX.Stop();
                ghostGirl.EnableEnemyMesh(false, false);
                
                Collider[] cols = ghostGirl.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Plugin.Log?.LogInfo($"[KillableMonsters] Ghost Girl #{enemy.thisEnemyIndex} banished.");
            }
            // Bees (RedLocustBees): Stop swarming hum and zaps, disable colliders
            else if (enemy is RedLocustBees bees)
            {
                if (bees.beesIdle != null) bees.beesIdle.Stop();
                if (bees.beesDefensive != null) bees.beesDefensive.Stop();
                if (bees.beesAngry != null) bees.beesAngry.Stop();
                if (bees.beeZapAudio != null) bees.beeZapAudio.Stop();
                
                Collider[] cols = bees.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Plugin.Log?.LogInfo($"[KillableMonsters] Bees #{enemy.thisEnemyIndex} swarm dispersed.");
            }
            // Snail (SnailAI): Crush shell into a pancake!
            else if (enemy.GetType().Name == "SnailAI")
            {
                Collider[] cols = enemy.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Vector3 cur = enemy.transform.localScale;
                // Only y is changed, to 0.08; x and z keep their values.
                enemy.transform.localScale = new Vector3(cur.x, 0.08f, cur.z);
                Plugin.Log?.LogInfo($"[KillableMonsters] Immortal Snail #{enemy.thisEnemyIndex} shell crushed.");
            }
            else if (enemy.GetType().Name == "ShyGuyAI")
            {
                try
                {
                    // Traverse reads the fields by name; the try keeps an exception in these
                    // lookups from stopping the collider loop after it.
                    AudioSource farAudio = Traverse.Create(enemy).Field("farAudio").GetValue<AudioSource>();
                    if (farAudio != null) farAudio.Stop();
                    if (enemy.creatureVoice != null) enemy.creatureVoice.Stop();
                    Collider mainCollider = Traverse.Create(enemy).Field("mainCollider").GetValue<Collider>();
                    if (mainCollider != null) mainCollider.enabled = false;
                }
                catch { }
                Collider[] cols = enemy.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Plugin.Log?.LogInfo($"[KillableMonsters] SCP-096 Shy Guy #{enemy.thisEnemyIndex} neutralized.");
            }
            else if (enemy.GetType().Name == "BaldiEnemyAI")
            {
                try
                {
                    // Same pattern as the previous branch, using this type's two audio field
                    // names.
                    AudioSource sfxSource = Traverse.Create(enemy).Field("audSrc_sfx").GetValue<AudioSource>();
                    if (sfxSource != null) sfxSource.Stop();
                    AudioSource voiceSource = Traverse.Create(enemy).Field("audSrc_voice").GetValue<AudioSource>();
                    if (voiceSource != null) voiceSource.Stop();
                }
                catch { }
                Collider[] cols = enemy.GetComponentsInChildren<Collider>();
                foreach (Collider c in cols) { if (c != null) c.enabled = false; }
                Plugin.Log?.LogInfo($"[KillableMonsters] Baldi #{enemy.thisEnemyIndex} defeated.");
            }
        }

        /// <summary>
        /// Prohibits dead monsters from harming players!
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "OnCollideWithPlayer")]
        [HarmonyPrefix]
        public static bool Prefix_EnemyAI_OnCollideWithPlayer(EnemyAI __instance)
        {
            // Returning false makes Harmony skip the original method, so a dead enemy's contact
            // with a player does nothing; live enemies run it as usual.
            if (__instance != null && __instance.isEnemyDead) return false;
            return true;
        }

        /// <summary>
        /// A patch on EnemyAI.OnCollideWithPlayer only runs inside EnemyAI's own method, so each
        /// type below gets the same dead check on its own method.
        /// </summary>
        [HarmonyPatch(typeof(SpringManAI), "OnCollideWithPlayer")]
        [HarmonyPrefix]
        public static bool Prefix_SpringManAI_OnCollideWithPlayer(SpringManAI __instance)
        {
            if (__instance != null && __instance.isEnemyDead) return false;
            return true;
        }

        [HarmonyPatch(typeof(ClaySurgeonAI), "OnCollideWithPlayer")]
        [HarmonyPrefix]
        public static bool Prefix_ClaySurgeonAI_OnCollideWithPlayer(ClaySurgeonAI __instance)
        {
            if (__instance != null && __instance.isEnemyDead) return false;
            return true;
        }

        /// <summary>
        /// Here the blocked method is the one that takes the player, not the collision handler.
        /// </summary>
        [HarmonyPatch(typeof(SandWormAI), "EatPlayer")]
        [HarmonyPrefix]
        public static bool Prefix_SandWormAI_EatPlayer(SandWormAI __instance)
        {
            if (__instance != null && __instance.isEnemyDead) return false;
            return true;
        }

        /// <summary>
        /// Skipped only when this instance is already flagged dead; a null instance lets the call
        /// through.
        /// </summary>
        [HarmonyPatch(typeof(JesterAI), "KillPlayerServerRpc")]
        [HarmonyPrefix]
        public static bool Prefix_JesterAI_KillPlayerServerRpc(JesterAI __instance)
        {
            if (__instance != null && __instance.isEnemyDead) return false;
            return true;
        }
    }
}
