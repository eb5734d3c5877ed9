using System;
using HarmonyLib;
using UnityEngine;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class RollingGiantPatches
    {
        private static bool loggedHeartbeat = false;

        private static void EnsureHeartbeat()
        {
            if (!loggedHeartbeat)
            {
                loggedHeartbeat = true;
                Plugin.Log?.LogInfo("[RollingGiant] Heartbeat: Rolling Giant combat & speed balance active.");
            }
        }

        [HarmonyPatch(typeof(EnemyAI), "Start")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_Start(EnemyAI __instance)
        {
            if (!Configuration.EnableRollingGiantBalance.Value || __instance == null) return;

            // Matching is by type name, because RollingGiantAI is not referenced at compile time.
            if (__instance.GetType().Name == "RollingGiantAI")
            {
                EnsureHeartbeat();
                try
                {
                    // 1. Enable canDie
                    if (__instance.enemyType != null)
                    {
                        // canDie is set on the shared enemyType, so this affects every enemy using
                        // that type.
                        __instance.enemyType.canDie = true;
                    }

                    // 2. Set adjustable HP
                    __instance.enemyHP = Configuration.RollingGiantHealth.Value;

                    // 3. Patch collision detect hitting permissions
                    var collisions = __instance.GetComponentsInChildren<EnemyAICollisionDetect>();
                    if (collisions != null)
                    {
                        foreach (var cd in collisions)
                        {
                            if (cd != null)
                            {
                                // alwaysAllowHitting lets attacks register on every collision
                                // detector of the giant.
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

        [HarmonyPatch(typeof(EnemyAI), "KillEnemy")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_KillEnemy(EnemyAI __instance, bool destroy)
        {
            if (!Configuration.EnableRollingGiantBalance.Value || __instance == null) return;

            if (__instance.GetType().Name == "RollingGiantAI")
            {
                try
                {
                    // Completely stop giant
                    __instance.isEnemyDead = true;
                    if (__instance.agent != null)
                    {
                        __instance.agent.speed = 0f;
                        __instance.agent.enabled = false;
                    }

                    // Disable "RollingSFX" audio source
                    var sfx = __instance.transform.Find("RollingSFX");
                    if (sfx != null)
                    {
                        var audio = sfx.GetComponent<AudioSource>();
                        if (audio != null)
                        {
                            audio.Stop();
                            audio.volume = 0f;
                        }
                    }

                    // Turn off all trigger colliders to prevent any ghost kills
                    var allColliders = __instance.GetComponentsInChildren<Collider>();
                    if (allColliders != null)
                    {
                        foreach (var cd in allColliders)
                        {
                            if (cd != null && cd.isTrigger)
                            {
                                cd.enabled = false;
                            }
                        }
                    }

                    // Rotate the rolling model 85 degrees so it falls flat/defeated
                    var modelTransform = __instance.transform.Find("Mesh") ?? __instance.transform.Find("Model") ?? __instance.transform.Find("object_3");
                    if (modelTransform != null)
                    {
                        // The model tips 85 degrees on X and drops 0.2 units, keeping its Y and Z
                        // rotation.
                        modelTransform.localRotation = Quaternion.Euler(85f, modelTransform.localEulerAngles.y, modelTransform.localEulerAngles.z);
                        modelTransform.localPosition += new Vector3(0f, -0.2f, 0f);
                    }
                    else
                    {
                        // Without a known child model, the whole root transform is tilted instead.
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

        [HarmonyPatch(typeof(EnemyAI), "Update")]
        [HarmonyPostfix]
        public static void Postfix_EnemyAI_Update(EnemyAI __instance)
        {
            if (!Configuration.EnableRollingGiantBalance.Value || __instance == null) return;

            if (__instance.GetType().Name == "RollingGiantAI")
            {
                if (__instance.isEnemyDead)
                {
                    // The agent is stopped each frame in case something re-enables it after death.
                    if (__instance.agent != null && __instance.agent.enabled)
                    {
                        __instance.agent.speed = 0f;
                        __instance.agent.enabled = false;
                    }
                    return;
                }

                if (__instance.agent != null)
                {
                    float maxSpeed = Configuration.RollingGiantSpeed.Value;
                    // This only lowers the speed: with a cap of 6, a speed of 9 becomes 6 and a
                    // speed of 4 is left as is.
                    if (__instance.agent.speed > maxSpeed)
                    {
                        __instance.agent.speed = maxSpeed;
                    }
                }
            }
        }

        public static void TryApplySpeedHooks(Harmony harmony)
        {
            try
            {
                // These hooks are applied by hand because the namespaced type may be absent. Each
                // method is patched only if it resolves.
                var type = AccessTools.TypeByName("RollingGiant.RollingGiantAI");
                if (type != null)
                {
                    var mAccelerate = AccessTools.Method(type, "MoveAccelerate");
                    var mCalcSpeed = AccessTools.Method(type, "CalculateAgentSpeed");
                    var mPostfixClamp = AccessTools.Method(typeof(RollingGiantPatches), nameof(Postfix_ClampSpeed));

                    if (mAccelerate != null && mPostfixClamp != null)
                    {
                        harmony.Patch(mAccelerate, postfix: new HarmonyMethod(mPostfixClamp));
                    }
                    if (mCalcSpeed != null && mPostfixClamp != null)
                    {
                        harmony.Patch(mCalcSpeed, postfix: new HarmonyMethod(mPostfixClamp));
                    }
                    Plugin.Log?.LogInfo("[RollingGiant] Applied RollingGiantAI dynamic speed restriction hooks.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[RollingGiant] TryApplySpeedHooks caught: {ex.Message}");
            }
        }

        /// <summary>
        /// This runs after MoveAccelerate or CalculateAgentSpeed, so whatever speed they computed
        /// is capped at once. Dead giants are held at 0.
        /// </summary>
        public static void Postfix_ClampSpeed(EnemyAI __instance)
        {
            if (!Configuration.EnableRollingGiantBalance.Value || __instance == null || __instance.agent == null) return;

            if (__instance.isEnemyDead)
            {
                __instance.agent.speed = 0f;
                return;
            }

            float maxSpeed = Configuration.RollingGiantSpeed.Value;
            if (__instance.agent.speed > maxSpeed)
            {
                __instance.agent.speed = maxSpeed;
            }
        }
    }
}
