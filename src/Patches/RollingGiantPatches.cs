/*
 * Rebalances the Rolling Giant enemy, identified by its runtime type name so that no compile-time
 * reference is needed. On spawn it is made killable, given configured health and hittable
 * colliders. On death its agent, rolling sound and trigger colliders are shut off and its model is
 * tipped over. Every update caps its agent speed, or keeps the agent off once it is dead. When the
 * enemy's own type is loaded, TryApplySpeedHooks adds the same cap after that type's speed
 * methods. Each hook reads EnableRollingGiantBalance on every call, so turning it off stops
 * further changes but does not undo those already made.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class RollingGiantPatches
    {
        /// <summary>
        /// Ensures the activation message is logged once, on the first Rolling Giant spawn.
        /// </summary>
        private static bool loggedHeartbeat = false;

        private static void EnsureHeartbeat()
        {
            if (!loggedHeartbeat)
            {
                loggedHeartbeat = true;
                Plugin.Log?.LogInfo("[RollingGiant] Heartbeat: Rolling Giant combat & speed balance active.");
            }
        }

        /// <summary>
        /// Runs for every enemy type; the name check below limits the changes to Rolling Giants.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "Start")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_Start(EnemyAI __instance)
        {
            if (!Configuration.EnableRollingGiantBalance.Value || __instance == null) return;

            if (__instance.GetType().Name == "RollingGiantAI")
            {
                EnsureHeartbeat();
                try
                {
                    if (__instance.enemyType != null)
                    {
                        __instance.enemyType.canDie = true;
                    }
                    __instance.enemyHP = Configuration.RollingGiantHealth.Value;

                    // Every collision detector in the enemy's hierarchy, including nested ones,
                    // gets alwaysAllowHitting set.
                    var collisionDetects = __instance.GetComponentsInChildren<EnemyAICollisionDetect>();
                    if (collisionDetects != null)
                    {
                        foreach (var cd in collisionDetects)
                        {
                            if (cd != null)
                            {
                                cd.alwaysAllowHitting = true;
                            }
                        }
                    }

                    Plugin.Log?.LogInfo($"[RollingGiant] Initialized Rolling Giant #{__instance.thisEnemyIndex} with {__instance.enemyHP} HP (killable=true, maxSpeed={Configuration.RollingGiantSpeed.Value} m/s).");
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[RollingGiant] Postfix_EnemyAI_Start notice: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs after the game's kill logic and forces the dead state: the agent is stopped and
        /// disabled, the rolling sound silenced, trigger colliders turned off and the model pitched
        /// to 85 degrees. The destroy flag is not consulted.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_KillEnemy(EnemyAI __instance, bool destroy)
        {
            if (!Configuration.EnableRollingGiantBalance.Value || __instance == null) return;

            if (__instance.GetType().Name == "RollingGiantAI")
            {
                try
                {
                    // Set explicitly so that the Update postfix and the speed clamp treat the
                    // enemy as dead from this point on.
                    __instance.isEnemyDead = true;

                    // 1. Stop NavMeshAgent movement
                    if (__instance.agent != null)
                    {
                        __instance.agent.speed = 0f;
                        __instance.agent.enabled = false;
                    }

                    // 2. Stop / Mute internal rolling audio source
                    var rollingSFXTransform = __instance.transform.Find("RollingSFX");
                    if (rollingSFXTransform != null)
                    {
                        var audioSource = rollingSFXTransform.GetComponent<AudioSource>();
                        if (audioSource != null)
                        {
                            audioSource.Stop();
                            audioSource.volume = 0f;
                        }
                    }

                    // 3. Disable active trigger colliders to prevent kills while dead
                    var colliders = __instance.GetComponentsInChildren<Collider>();
                    if (colliders != null)
                    {
                        foreach (var col in colliders)
                        {
                            // Only trigger colliders are disabled; non-trigger colliders stay
                            // enabled.
                            if (col != null && col.isTrigger)
                            {
                                col.enabled = false;
                            }
                        }
                    }

                    // 4. Tilt model / root to lie flat on its side / stop rolling
                    var meshTransform = __instance.transform.Find("Mesh") ?? __instance.transform.Find("Model") ?? __instance.transform.Find("object_3");
                    // The first child found among Mesh, Model and object_3 is tilted; if none
                    // exists, the whole enemy transform is tilted instead. Example: a model at
                    // Euler (0, 90, 0) becomes (85, 90, 0), keeping its heading.
                    if (meshTransform != null)
                    {
                        meshTransform.localRotation = Quaternion.Euler(85f, meshTransform.localEulerAngles.y, meshTransform.localEulerAngles.z);
                        meshTransform.localPosition += new Vector3(0f, -0.2f, 0f); // slightly settle on ground
                    }
                    else
                    {
                        __instance.transform.localRotation = Quaternion.Euler(85f, __instance.transform.localEulerAngles.y, __instance.transform.localEulerAngles.z);
                    }

                    Plugin.Log?.LogInfo($"[RollingGiant] Rolling Giant #{__instance.thisEnemyIndex} has fallen and been permanently defeated!");
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogWarning($"[RollingGiant] Postfix_EnemyAI_KillEnemy caught: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs every frame for every enemy. For a dead giant it turns the agent off once, since
        /// the enabled check makes later frames a no-op; for a living one it only lowers a speed
        /// that is above the cap.
        /// </summary>
        [HarmonyPatch(typeof(EnemyAI), "Update")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_Update(EnemyAI __instance)
        {
            if (!Configuration.EnableRollingGiantBalance.Value || __instance == null) return;

            if (__instance.GetType().Name == "RollingGiantAI")
            {
                if (__instance.isEnemyDead)
                {
                    if (__instance.agent != null && __instance.agent.enabled)
                    {
                        __instance.agent.speed = 0f;
                        __instance.agent.enabled = false;
                    }
                    return;
                }

                if (__instance.agent != null)
                {
                    float cap = Configuration.RollingGiantSpeed.Value;
                    // Example: with a cap of 6 m/s, an agent speed of 9 becomes 6 while 4 is left
                    // unchanged; the cap never raises speed.
                    if (__instance.agent.speed > cap)
                    {
                        __instance.agent.speed = cap;
                    }
                }
            }
        }

        // Safeguard: Apply speed restriction hooks if RollingGiant mod's type is loaded
        public static void TryApplySpeedHooks(Harmony harmony)
        {
            // Patches the giant's own MoveAccelerate and CalculateAgentSpeed with
            // Postfix_ClampSpeed when its type is found by full name. If the type is absent
            // nothing is patched, and each method is patched only if it resolves.
            try
            {
                Type rgType = AccessTools.TypeByName("RollingGiant.RollingGiantAI");
                if (rgType != null)
                {
                    var methodAccelerate = AccessTools.Method(rgType, "MoveAccelerate");
                    var methodAgentSpeed = AccessTools.Method(rgType, "CalculateAgentSpeed");
                    var clampPostfix = AccessTools.Method(typeof(RollingGiantPatches), "Postfix_ClampSpeed");

                    if (methodAccelerate != null && clampPostfix != null)
                        harmony.Patch(methodAccelerate, postfix: new HarmonyMethod(clampPostfix));
                    if (methodAgentSpeed != null && clampPostfix != null)
                        harmony.Patch(methodAgentSpeed, postfix: new HarmonyMethod(clampPostfix));

                    Plugin.Log?.LogInfo("[RollingGiant] Applied RollingGiantAI dynamic speed restriction hooks.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[RollingGiant] TryApplySpeedHooks caught: {ex.Message}");
            }
        }

        /// <summary>
        /// Applied as a postfix to the giant's speed methods, so any speed set in that call is
        /// clamped before the call returns. A dead giant is pinned at speed 0 here rather than
        /// having its agent disabled.
        /// </summary>
        public static void Postfix_ClampSpeed(EnemyAI __instance)
        {
            if (!Configuration.EnableRollingGiantBalance.Value || __instance == null || __instance.agent == null) return;

            if (__instance.isEnemyDead)
            {
                __instance.agent.speed = 0f;
                return;
            }

            float cap = Configuration.RollingGiantSpeed.Value;
            if (__instance.agent.speed > cap)
            {
                __instance.agent.speed = cap;
            }
        }
    }
}
