/*
 * Draws a floating, glowing orb that marks a player's position. Create builds a hidden GameObject,
 * stores the client id and name, and calls BuildVisuals to add a colliderless sphere and a point
 * light as children. Callers then pass positions to UpdateTargetPosition. Each frame, Update eases
 * the root toward that target, bobs the sphere and pulses the light, with both phased by bobSeed.
 * SafeDestroy removes the object, and OnDestroy frees the runtime material along with it.
 */
using UnityEngine;

namespace DungeonSizeLimiter.Ghost
{
    public class GhostVisualEntity : MonoBehaviour
    {
        public ulong PlayerClientId { get; private set; }
        public string PlayerUsername { get; private set; } = "Ghost";

        private Vector3 targetPosition;
        private Vector3 currentVelocity;
        private float bobSeed;
        private Light ghostLight;
        private GameObject visualMeshObj;
        private Material orbMaterial;

        public static GhostVisualEntity Create(ulong clientId, string username, Vector3 initialPosition)
        {
            GameObject ghostObj = new GameObject($"PEAK_Ghost_{username}_{clientId}");
            // The object is hidden from the hierarchy and never saved with the scene, so it exists
            // only at runtime.
            ghostObj.hideFlags = HideFlags.HideAndDontSave;
            ghostObj.transform.position = initialPosition;

            GhostVisualEntity entity = ghostObj.AddComponent<GhostVisualEntity>();
            entity.PlayerClientId = clientId;
            entity.PlayerUsername = username;
            entity.targetPosition = initialPosition;
            // Scales the client id into a phase offset for each ghost so they don't bob in step;
            // for clientId 2 the seed is about 3.24 radians.
            entity.bobSeed = (float)(clientId * 1.61803398875);

            entity.BuildVisuals();

            return entity;
        }

        private void BuildVisuals()
        {
            // Build a soft translucent cyan orb
            visualMeshObj = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            visualMeshObj.name = "GhostOrb";
            visualMeshObj.transform.SetParent(transform, false);
            visualMeshObj.transform.localPosition = Vector3.zero;
            visualMeshObj.transform.localScale = new Vector3(0.55f, 0.75f, 0.55f);

            Collider orbCollider = visualMeshObj.GetComponent<Collider>();
            // Removes the primitive's default collider so the orb takes no part in physics or
            // raycasts.
            if (orbCollider != null) Object.Destroy(orbCollider);

            Renderer orbRenderer = visualMeshObj.GetComponent<Renderer>();
            if (orbRenderer != null)
            {
                // Tries each shader in order and uses the first one found; if none exist, the
                // sphere keeps its default material.
                Shader orbShader = Shader.Find("HDRP/Unlit") ?? Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Standard");
                if (orbShader != null)
                {
                    orbMaterial = new Material(orbShader);
                    Color ghostCyan = new Color(0.42f, 0.88f, 1f, 0.80f);
                    orbMaterial.color = ghostCyan;
                    orbMaterial.EnableKeyword("_EMISSION");
                    // The same color goes to several property names because each shader reads its
                    // own; names the chosen shader lacks are ignored.
                    orbMaterial.SetColor("_UnlitColor", ghostCyan);
                    orbMaterial.SetColor("_BaseColor", ghostCyan);
                    orbMaterial.SetColor("_Color", ghostCyan);
                    orbMaterial.SetColor("_EmissionColor", new Color(0.35f, 0.8f, 1f) * 1.8f);
                    orbMaterial.renderQueue = 3100; // Draw after opaque world
                    orbRenderer.material = orbMaterial;
                }
            }

            // Subtle glowing halo light
            GameObject lightObj = new GameObject("GhostLight");
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 0.2f, 0f);

            ghostLight = lightObj.AddComponent<Light>();
            ghostLight.type = LightType.Point;
            ghostLight.color = new Color(0.45f, 0.88f, 1f);
            ghostLight.intensity = 80f;
            ghostLight.range = 5f;
            ghostLight.shadows = LightShadows.None;

            // HDRP support
            var hdLightData = lightObj.GetComponent("HDAdditionalLightData");
            if (hdLightData != null)
            {
                // Sets HDRP's own intensity through reflection; any failure is swallowed so the
                // ghost still builds.
                try
                {
                    var prop = hdLightData.GetType().GetProperty("intensity");
                    if (prop != null) prop.SetValue(hdLightData, 80f, null);
                }
                catch { }
            }
        }

        public void UpdateTargetPosition(Vector3 newPos)
        {
            // A zero vector is treated as "no position" and ignored, so the ghost stays at its
            // last target instead of flying to the world origin.
            if (newPos != Vector3.zero)
            {
                targetPosition = newPos;
            }
        }

        private void Update()
        {
            // SmoothDamp keeps its velocity in currentVelocity between frames; with 0.12 s of
            // smoothing, the root closes most of a jump within a few tenths of a second.
            transform.position = Vector3.SmoothDamp(transform.position, targetPosition, ref currentVelocity, 0.12f);

            if (visualMeshObj != null)
            {
                // Bobs ±0.14 units with a period of about 2.86 s (2π/2.2), moving only the child
                // so the root stays on the target.
                float bob = Mathf.Sin(Time.time * 2.2f + bobSeed) * 0.14f;
                visualMeshObj.transform.localPosition = new Vector3(0f, bob, 0f);
            }

            if (ghostLight != null)
            {
                // Pulses by a fifth around the 80 set at build time, between 64 and 96.
                ghostLight.intensity = 80f + Mathf.Sin(Time.time * 3.0f + bobSeed) * 16f;
            }
        }

        public Vector3 GetWorldPosition() => transform.position;

        /// <summary>
        /// The orb's material was made at runtime, so it goes with the ghost.
        /// </summary>
        private void OnDestroy()
        {
            if (orbMaterial != null) Destroy(orbMaterial);
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, after which OnDestroy releases the
        /// material; exceptions are swallowed so callers need no checks.
        /// </summary>
        public void SafeDestroy()
        {
            try
            {
                Destroy(gameObject);
            }
            catch { }
        }
    }
}
