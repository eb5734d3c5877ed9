using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace DungeonSizeLimiter.Combat
{
    /// <summary>
    /// Real-time dynamic physics knockdown and ragdoll component.
    /// Disables animations/agents, drives physical forces/torques,
    /// and restores animations/navmesh once the stun window has elapsed.
    /// Bypasses the Sand Worm permanently.
    /// </summary>
    public class EnemyRagdollController : MonoBehaviour
    {
        /// <summary>
        /// Static, so the activation message is written once per process, not once per enemy.
        /// </summary>
        private static bool heartbeatLogged = false;

        public EnemyAI enemyAI;
        public Rigidbody mainRb;
        private Animator animator;
        private NavMeshAgent agent;

        public bool isKnockedDown = false;
        public bool isPermanentlyDead = false;
        public bool isGettingUp = false;
        private float knockdownTimer = 0f;

        private CapsuleCollider safetyCollider;
        private AudioSource impactSource;
        private float lastImpactSoundTime = 0f;

        private void Awake()
        {
            // 1. Resolve component references
            enemyAI = GetComponent<EnemyAI>();
            // Falls back to the parent for when this component sits on a child object of the
            // enemy.
            if (enemyAI == null) enemyAI = GetComponentInParent<EnemyAI>();

            animator = enemyAI != null ? enemyAI.creatureAnimator : GetComponentInChildren<Animator>();
            agent = enemyAI != null ? enemyAI.agent : GetComponent<NavMeshAgent>();

            // 2. Setup main Rigidbody
            mainRb = GetComponent<Rigidbody>();
            if (mainRb == null)
            {
                mainRb = gameObject.AddComponent<Rigidbody>();
                mainRb.mass = 75f;
                mainRb.drag = 1.0f;
                mainRb.angularDrag = 2.0f;
                // An added body starts kinematic so the enemy does not fall or drift before a
                // knockdown switches physics on.
                mainRb.isKinematic = true;
                mainRb.interpolation = RigidbodyInterpolation.Interpolate;
            }

            // 3. Ensure physical collider presence
            Collider[] childCols = GetComponentsInChildren<Collider>(true);
            bool hasValidCollider = false;
            foreach (Collider col in childCols)
            {
                // Triggers and CharacterControllers do not give the body real collisions, so only
                // other colliders count.
                if (col != null && !col.isTrigger && !(col is CharacterController))
                {
                    hasValidCollider = true;
                    break;
                }
            }

            if (!hasValidCollider)
            {
                safetyCollider = gameObject.AddComponent<CapsuleCollider>();
                safetyCollider.height = 1.8f;
                safetyCollider.radius = 0.45f;
                // A center of 0.9 with a height of 1.8 puts the capsule bottom at the pivot and
                // its top at 1.8.
                safetyCollider.center = new Vector3(0f, 0.9f, 0f);
                safetyCollider.isTrigger = false;
            }

            if (!heartbeatLogged)
            {
                heartbeatLogged = true;
                Plugin.Log?.LogInfo("[EnemyRagdoll] Universal Dynamic Enemy Ragdoll & Knockdown system active.");
            }
        }

        /// <summary>
        /// Knocks down the enemy into a physical dynamic ragdoll.
        /// </summary>
        public void TriggerKnockdown(Vector3 pushDirection, float force, float duration)
        {
            if (!Configuration.EnableEnemyRagdollKnockdown.Value)
                return;

            // Sand Worm immunity check (declared type & type name fallback)
            if (enemyAI != null)
            {
                // The name check also catches any type whose name contains "SandWorm", in any
                // case.
                if (enemyAI is SandWormAI || enemyAI.GetType().Name.IndexOf("SandWorm", StringComparison.OrdinalIgnoreCase) >= 0)
                    return;
            }

            if (isPermanentlyDead)
            {
                // Already permanently dead, just kick physics and exit
                if (mainRb != null)
                {
                    mainRb.isKinematic = false;
                    // Corpse kick: with a force of 4 the impulse is 60 along the push direction
                    // plus 3 upward.
                    mainRb.AddForce((pushDirection * force * 15f) + (Vector3.up * 3f), ForceMode.Impulse);
                }
                return;
            }

            // Enter knockdown ragdoll state. A get-up still blending is stopped, so it cannot turn
            // the agent and animator back on and end this new knockdown.
            StopAllCoroutines();
            isGettingUp = false;
            isKnockedDown = true;
            // The stun never lasts under 2.5 s; a duration of 1 becomes 2.5.
            knockdownTimer = Mathf.Max(2.5f, duration);

            // Disable NavMeshAgent & Animator
            if (agent != null)
            {
                // Movement is stopped and detached before the agent is disabled; any exception is
                // swallowed so the knockdown still proceeds.
                try
                {
                    agent.isStopped = true;
                    agent.updatePosition = false;
                    agent.enabled = false;
                }
                catch { }
            }

            if (animator != null)
            {
                // With the animator off, it no longer overrides the pose that physics now drives.
                animator.enabled = false;
            }

            // Configure custom Rigidbody interactions
            if (mainRb != null)
            {
                mainRb.isKinematic = false;

                // Check if this unit is a Forest Giant or RadMech (destructive heavy unit)
                bool isHeavyUnit = enemyAI is ForestGiantAI || (enemyAI != null && enemyAI.GetType().Name.IndexOf("RadMech", StringComparison.OrdinalIgnoreCase) >= 0);

                if (isHeavyUnit)
                {
                    // Forest Giants and RadMechs are much heavier (700kg mass)
                    // and only take a reduced share of the push
                    mainRb.mass = 700f;
                    mainRb.drag = 2.0f;
                    mainRb.angularDrag = 3.0f;

                    // Velocity is assigned, not added, so mass does not scale the launch. Force 10
                    // gives 4 along the push plus 1.5 upward.
                    Vector3 heavyPush = (pushDirection * (force * 0.40f)) + (Vector3.up * 1.5f);
                    mainRb.velocity = heavyPush;
                }
                else
                {
                    // Regular humanoid enemies
                    mainRb.mass = 75f;
                    mainRb.drag = 0.8f;
                    mainRb.angularDrag = 1.6f;

                    // Calculate crisp launch vectors
                    float upwardComponent = Mathf.Clamp(force * 0.22f, 2.0f, 5.0f);
                    Vector3 physicsPush = (pushDirection * force) + (Vector3.up * upwardComponent);
                    mainRb.velocity = physicsPush;

                    // Apply rotational torque (fall backwards visually)
                    Vector3 rollAxis = Vector3.Cross(Vector3.up, pushDirection);
                    // The cross product is near zero when the push is almost vertical, so a fixed
                    // axis is used instead.
                    if (rollAxis.sqrMagnitude < 0.01f)
                        rollAxis = Vector3.right;

                    // The main roll is proportional to force; the random part adds up to a third
                    // as much tumble in any direction.
                    mainRb.AddTorque((rollAxis * (force * 18f)) + (UnityEngine.Random.insideUnitSphere * (force * 6f)), ForceMode.Impulse);
                }
            }

            // Play custom downed audio clip
            PlayImpactAudio();

            string enemyName = enemyAI?.enemyType?.enemyName ?? this.gameObject.name;
            Plugin.Log?.LogInfo($"[EnemyRagdoll] '{enemyName}' knocked down into ragdoll state! Stun: {knockdownTimer:F1}s");
        }

        private void Update()
        {
            if (isPermanentlyDead)
                return;

            // Handle recovery timer if knocked down
            if (isKnockedDown && !isGettingUp)
            {
                // The timer only runs while not getting up, and it may go below zero while a
                // native stun holds.
                knockdownTimer -= Time.deltaTime;

                // If enemy has died mid-knockdown, permanently fix ragdoll
                if (enemyAI != null && enemyAI.isEnemyDead)
                {
                    // Death is checked first so a dying enemy never starts the get-up routine.
                    OnDead();
                    return;
                }

                // Verify official stun system isn't actively locking enemy out of motion
                bool stunComplete = (knockdownTimer <= 0f);

                if (enemyAI != null)
                {
                    // Check native stun timers to avoid overlapping stun mechanics
                    if (enemyAI.stunNormalizedTimer > 0.05f)
                    {
                        stunComplete = false;
                    }
                }

                if (stunComplete)
                {
                    // The routine sets isGettingUp before its first yield, so the next Update does
                    // not start a second one.
                    StartCoroutine(GetUpRoutine());
                }
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (isKnockedDown || isPermanentlyDead)
            {
                // Play impact sounds on terrain collisions to make physics heavy and organic
                if (Time.time - lastImpactSoundTime > 0.35f)
                {
                    float impactSpeedSqr = collision.relativeVelocity.sqrMagnitude;
                    if (impactSpeedSqr > 4.0f) // ~2.0 m/s
                    {
                        lastImpactSoundTime = Time.time;
                        PlayImpactAudio();
                    }
                }
            }
        }

        private void PlayImpactAudio()
        {
            try
            {
                AudioClip clip = CombatAssetLoader.GetHitHeavySFX();
                if (clip != null)
                {
                    // The thud has a source of its own, so the pitch, blend and distance set here
                    // never change the enemy's own sounds.
                    if (impactSource == null)
                        impactSource = gameObject.AddComponent<AudioSource>();

                    impactSource.pitch = UnityEngine.Random.Range(0.85f, 1.15f);
                    impactSource.spatialBlend = 1.0f; // 3D physical thud
                    impactSource.maxDistance = 25f;
                    impactSource.PlayOneShot(clip, 0.85f);
                }
            }
            catch { }
        }

        private IEnumerator GetUpRoutine()
        {
            isGettingUp = true;

            // Kill kinematic drift
            if (mainRb != null)
            {
                mainRb.velocity = Vector3.zero;
                mainRb.angularVelocity = Vector3.zero;
                // Kinematic, so the blend below moves the transform without physics pushing back.
                mainRb.isKinematic = true;
            }

            // Resolve a nearby NavMesh position to stand up on
            Vector3 startPos = transform.position;
            Vector3 targetPos = startPos;

            // Snaps within 6 m to walkable ground; if none is found the enemy stands up where it
            // lies.
            if (NavMesh.SamplePosition(startPos, out NavMeshHit navHit, 6.0f, NavMesh.AllAreas))
            {
                targetPos = navHit.position;
            }

            Quaternion startRot = transform.rotation;
            // Keeps only the heading and clears pitch and roll.
            Quaternion targetRot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);

            float elapsed = 0f;
            float blendDuration = 0.55f;

            // Smooth interpolation back to upright stance
            while (elapsed < blendDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / blendDuration);
                // Smoothstep: t = 0.25 gives 0.156, and t = 0.5 gives 0.5.
                float smoothT = t * t * (3.0f - 2.0f * t);

                transform.rotation = Quaternion.Slerp(startRot, targetRot, smoothT);
                transform.position = Vector3.Lerp(startPos, targetPos, smoothT);

                yield return null;
            }

            // Sets the exact final pose whatever the frame timing was.
            transform.rotation = targetRot;
            transform.position = targetPos;

            // Re-enable NavMeshAgent
            if (agent != null)
            {
                agent.enabled = true;
                // The agent must be enabled before Warp, which moves it to the transform after the
                // manual move.
                agent.Warp(targetPos);
                agent.updatePosition = true;
                agent.isStopped = false;
            }

            // Re-enable Animator
            if (animator != null)
            {
                animator.enabled = true;
            }

            isKnockedDown = false;
            isGettingUp = false;

            string enemyName = enemyAI?.enemyType?.enemyName ?? this.gameObject.name;
            Plugin.Log?.LogInfo($"[EnemyRagdoll] '{enemyName}' recovered from knockdown and resumed hunting.");
        }

        public void OnDead()
        {
            if (isPermanentlyDead)
                return;

            isPermanentlyDead = true;
            isKnockedDown = false;
            isGettingUp = false;
            // Stops a running get-up so it cannot turn the agent and animator back on for a
            // corpse.
            StopAllCoroutines();

            // Ensure NavMeshAgent and Animator are strictly disabled
            if (agent != null)
            {
                agent.enabled = false;
            }

            if (animator != null)
            {
                animator.enabled = false;
            }

            if (mainRb != null)
            {
                mainRb.isKinematic = false;
                mainRb.drag = 1.4f;
                mainRb.angularDrag = 2.5f;
                // Mass stays at whatever the last knockdown set, 75 or 700, so this push settles a
                // giant less.
                mainRb.AddForce(Vector3.down * 4f, ForceMode.Impulse);
            }

            string enemyName = enemyAI?.enemyType?.enemyName ?? this.gameObject.name;
            Plugin.Log?.LogInfo($"[EnemyRagdoll] '{enemyName}' collapsed into permanent ragdoll corpse on the floor.");
        }
    }
}
