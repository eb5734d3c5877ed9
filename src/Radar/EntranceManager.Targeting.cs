/*
 * Picks a world position for the player to head toward. When the configured target mode is
 * "NearestEntrance", it returns the building entrance teleport closest to the player. Otherwise,
 * or when none qualifies, it falls back to the cached main entrance and refreshes that cache if it
 * is invalid. The nav variant then snaps the result onto the NavMesh.
 */
using UnityEngine;
using UnityEngine.AI;

namespace DungeonSizeLimiter.Radar
{
    public static partial class EntranceManager
    {
        public static Vector3 GetEntrancePosition(Vector3 playerPosition)
        {
            if (Configuration.TargetMode.Value == "NearestEntrance")
            {
                // Scans the whole scene on every call, so the result reflects current teleports
                // without caching.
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
                            // Squared distance ranks candidates the same as true distance, without
                            // a square root.
                            float dist = (pos - playerPosition).sqrMagnitude;
                            if (dist < bestDist)
                            {
                                bestDist = dist;
                                best = tp;
                            }
                        }
                    }
                    // If no teleport qualified, control falls through to the main exit path.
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
            return MainEntrancePosition;
        }

        public static Vector3 GetEntranceNavPosition(Vector3 playerPosition)
        {
            Vector3 pos = GetEntrancePosition(playerPosition);
            // Zero means no entrance was found, and stays so.
            if (pos == Vector3.zero) return pos;
            // Searches within 15 units. If no NavMesh point is that close, the unsnapped position
            // is returned.
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, 15f, NavMesh.AllAreas))
            {
                return hit.position;
            }
            return pos;
        }
    }
}
