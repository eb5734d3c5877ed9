using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using BepInEx.Logging;

namespace DungeonSizeLimiter.Patches
{
    [HarmonyPatch]
    public static class EntranceFixPatches
    {
        private static bool loggedEntranceHeartbeat = false;
        private static bool loggedDoorLockHeartbeat = false;
        private static bool loggedCreakHeartbeat = false;

        // 0. Intercept entrance lookup to normalize any missing/legacy entranceId == 0
        [HarmonyPatch(typeof(RoundManager), "FindMainEntrancePosition")]
        [HarmonyPrefix]
        public static bool Prefix_FindMainEntrancePosition(RoundManager __instance, bool getTeleportPosition, bool getOutsideEntrance, ref Vector3 __result)
        {
            var entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            if (entrances == null || entrances.Length == 0) return true;

            EntranceTeleport mainTeleport = null;
            for (int i = 0; i < entrances.Length; i++)
            {
                var t = entrances[i];
                // isEntranceToBuilding true marks the outside door, so getOutsideEntrance true
                // selects entrances where this flag is true.
                if (t != null && t.entranceId == 0 && t.isEntranceToBuilding != getOutsideEntrance)
                {
                    mainTeleport = t;
                    break;
                }
            }

            if (mainTeleport != null)
            {
                // Natural level already has 0, run vanilla
                return true;
            }

            // Look for omitted 0 entrance IDs
            EntranceTeleport candidate = null;
            var validCandidates = entrances
                .Where(t => t != null && t.isEntranceToBuilding != getOutsideEntrance)
                .ToList();

            if (validCandidates.Count > 0)
            {
                // Find entrance named "Main" or "EntranceA" first
                candidate = validCandidates.FirstOrDefault(t => t.name.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0) ??
                            validCandidates.FirstOrDefault(t => t.name.IndexOf("entrancea", StringComparison.OrdinalIgnoreCase) >= 0);

                if (candidate == null)
                {
                    // Find closest to ship
                    if (StartOfRound.Instance != null && StartOfRound.Instance.shipBounds != null)
                    {
                        Vector3 shipPos = StartOfRound.Instance.shipBounds.transform.position;
                        candidate = validCandidates.OrderBy(t => Vector3.Distance(t.transform.position, shipPos)).FirstOrDefault();
                    }
                    else
                    {
                        candidate = validCandidates[0];
                    }
                }
            }

            if (candidate != null)
            {
                // Mutates the entrance permanently, so later lookups and reconciliation see this
                // door as the main one.
                candidate.entranceId = 0; // Normalize ID
                Plugin.Log?.LogWarning($"[EntranceFix] No entranceId == 0 found for side (getOutside={getOutsideEntrance}). Normalized candidate '{candidate.name}' at {candidate.transform.position} to entranceId = 0!");

                // Falls back to the object's own position when no entrancePoint is set.
                Vector3 detected = (getTeleportPosition && candidate.entrancePoint != null) ? candidate.entrancePoint.position : candidate.transform.position;
                __result = detected;
                return false;
            }

            return true;
        }

        // 1. Intercept SetExitIDs at the earliest stage (before vanilla uses mainEntrancePosition)
        [HarmonyPatch(typeof(RoundManager), "SetExitIDs")]
        [HarmonyPrefix]
        public static void Prefix_SetExitIDs(RoundManager __instance, Vector3 mainEntrancePosition)
        {
            if (!loggedEntranceHeartbeat)
            {
                loggedEntranceHeartbeat = true;
                Plugin.Log?.LogInfo("[EntranceFix] Heartbeat: Universal Entrance & Fire-Exit Auto-Reconciler active.");
            }
            ReconcileEntrances(mainEntrancePosition);
        }

        // 2. Run full reconciliation again after vanilla exit linking
        [HarmonyPatch(typeof(RoundManager), "SetExitIDs")]
        [HarmonyPostfix]
        public static void Postfix_SetExitIDs(RoundManager __instance, Vector3 mainEntrancePosition)
        {
            ReconcileEntrances(mainEntrancePosition);
        }

        /// <summary>
        /// Rebuilds all pairings: the main pair is ID 0, then the remaining doors on each side are
        /// sorted by distance from their side's main and paired in order with IDs 1..n.
        /// </summary>
        public static void ReconcileEntrances(Vector3 mainEntrancePosition)
        {
            try
            {
                var entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                if (entrances == null || entrances.Length == 0) return;

                List<EntranceTeleport> outside = entrances.Where(t => t != null && t.isEntranceToBuilding).ToList();
                List<EntranceTeleport> inside = entrances.Where(t => t != null && !t.isEntranceToBuilding).ToList();

                if (outside.Count == 0 || inside.Count == 0)
                {
                    Plugin.Log?.LogWarning($"[EntranceFix] Cannot pair entrances: Outside count = {outside.Count}, Inside count = {inside.Count}");
                    return;
                }

                EntranceTeleport outsideMain = outside.FirstOrDefault(t => t.entranceId == 0);
                if (outsideMain == null)
                {
                    outsideMain = outside.FirstOrDefault(t => t.name.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0) ??
                                  outside.FirstOrDefault(t => t.name.IndexOf("entrancea", StringComparison.OrdinalIgnoreCase) >= 0);

                    if (outsideMain == null && StartOfRound.Instance != null && StartOfRound.Instance.shipBounds != null)
                    {
                        Vector3 shipPos = StartOfRound.Instance.shipBounds.transform.position;
                        outsideMain = outside.OrderBy(t => Vector3.Distance(t.transform.position, shipPos)).FirstOrDefault();
                    }

                    if (outsideMain == null) outsideMain = outside[0];

                    outsideMain.entranceId = 0;
                    Plugin.Log?.LogInfo($"[EntranceFix] Assigned Outside Main Entrance (ID 0) to '{outsideMain.name}' at {outsideMain.transform.position}");
                }

                EntranceTeleport insideMain = inside.FirstOrDefault(t => t.entranceId == 0);
                if (insideMain == null)
                {
                    // The inside side checks "entrancea" before "main", the reverse of the outside
                    // order, and skips the distance-to-ship step.
                    insideMain = inside.FirstOrDefault(t => t.name.IndexOf("entrancea", StringComparison.OrdinalIgnoreCase) >= 0) ??
                                 inside.FirstOrDefault(t => t.name.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0) ??
                                 inside[0];
                    insideMain.entranceId = 0;
                    Plugin.Log?.LogInfo($"[EntranceFix] Assigned Inside Main Entrance (ID 0) to '{insideMain.name}' at {insideMain.transform.position}");
                }

                // Link main pair (ID 0)
                LinkPair(outsideMain, insideMain);

                // Pair all other outside fire exits and other entrances by ID and proximity
                var otherOutside = outside
                    .Where(t => t != outsideMain)
                    .OrderBy(t => Vector3.Distance(t.transform.position, outsideMain.transform.position))
                    .ToList();

                var otherInside = inside
                    .Where(t => t != insideMain)
                    .OrderBy(t => Vector3.Distance(t.transform.position, insideMain.transform.position))
                    .ToList();

                int count = Math.Min(otherOutside.Count, otherInside.Count);
                for (int i = 0; i < count; i++)
                {
                    int sharedId = i + 1;
                    otherOutside[i].entranceId = sharedId;
                    otherInside[i].entranceId = sharedId;
                    LinkPair(otherOutside[i], otherInside[i]);
                }

                // Handle surplus Fire Exits (outside or inside) by cycling them to pair with available entrances
                if (otherOutside.Count > otherInside.Count)
                {
                    for (int i = count; i < otherOutside.Count; i++)
                    {
                        // i % Count wraps around. Example: 4 outside and 2 inside gives surplus
                        // indexes 2 and 3, which go to inside 0 and 1.
                        EntranceTeleport target = otherInside.Count > 0 ? otherInside[i % otherInside.Count] : insideMain;
                        otherOutside[i].entranceId = target.entranceId;
                        LinkOneWay(otherOutside[i], target);
                        Plugin.Log?.LogInfo($"[EntranceFix] Linked surplus Outside Fire Exit '{otherOutside[i].name}' -> Inside '{target.name}' (ID: {target.entranceId}) to keep entrance usable!");
                    }
                }
                else if (otherInside.Count > otherOutside.Count)
                {
                    for (int i = count; i < otherInside.Count; i++)
                    {
                        EntranceTeleport target = otherOutside.Count > 0 ? otherOutside[i % otherOutside.Count] : outsideMain;
                        otherInside[i].entranceId = target.entranceId;
                        LinkOneWay(otherInside[i], target);
                        Plugin.Log?.LogInfo($"[EntranceFix] Linked surplus Inside Fire Exit '{otherInside[i].name}' -> Outside '{target.name}' (ID: {target.entranceId}) to allow emergency evacuation!");
                    }
                }

                Plugin.Log?.LogInfo($"[EntranceFix] Reconciled {outside.Count} outside and {inside.Count} inside entrances successfully. Zero blocked entrances!");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[EntranceFix] Error during entrance reconciliation: {ex}");
            }
        }

        /// <summary>
        /// Links both directions; skipped if either side is null.
        /// </summary>
        private static void LinkPair(EntranceTeleport a, EntranceTeleport b)
        {
            if (a == null || b == null) return;
            LinkOneWay(a, b);
            LinkOneWay(b, a);
        }

        private static void LinkOneWay(EntranceTeleport source, EntranceTeleport dest)
        {
            if (source == null || dest == null) return;
            // exitScript alone decides the destination; the private flag is cleared so the door is
            // not treated as dead. Reflection errors are ignored.
            source.exitScript = dest;
            try
            {
                var traverse = HarmonyLib.Traverse.Create(source);
                traverse.Field("exitPointDoesntExist").SetValue(false);
            }
            catch { }
        }

        // 3. Overwrite FindExitPoint for dynamic fallback unlocking at spawn time
        [HarmonyPatch(typeof(EntranceTeleport), "FindExitPoint")]
        [HarmonyPrefix]
        public static bool Prefix_FindExitPoint(EntranceTeleport __instance, ref bool __result)
        {
            if (__instance.exitScript != null && (__instance.exitScript.entrancePoint != null || __instance.exitScript.transform != null))
            {
                try { HarmonyLib.Traverse.Create(__instance).Field("exitPointDoesntExist").SetValue(false); } catch { }
                __result = true;
                return false;
            }

            var allEntrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            if (allEntrances == null || allEntrances.Length == 0) return true;

            EntranceTeleport matchingExit = null;
            for (int i = 0; i < allEntrances.Length; i++)
            {
                var other = allEntrances[i];
                // Takes the first opposite-side door with the same ID, in FindObjectsOfType order.
                if (other != null && other.isEntranceToBuilding != __instance.isEntranceToBuilding && other.entranceId == __instance.entranceId)
                {
                    matchingExit = other;
                    break;
                }
            }

            if (matchingExit == null)
            {
                var opposites = allEntrances.Where(t => t != null && t.isEntranceToBuilding != __instance.isEntranceToBuilding).ToList();
                if (opposites.Count > 0)
                {
                    if (__instance.entranceId == 0)
                    {
                        // Main entrance (ID 0): pair with opposite ID 0 if exists, else opposite
                        matchingExit = opposites.FirstOrDefault(t => t.entranceId == 0) ?? opposites[0];
                    }
                    else
                    {
                        // Fire exit (ID > 0): pair with any opposite to guarantee unlock
                        matchingExit = opposites.FirstOrDefault(t => t.entranceId > 0) ?? opposites[0];
                    }
                    Plugin.Log?.LogWarning($"[EntranceFix] Dynamic runtime linking for '{__instance.name}' (ID: {__instance.entranceId}) -> paired with '{matchingExit.name}' (ID: {matchingExit.entranceId}) to unblock door!");
                }
            }

            if (matchingExit != null)
            {
                LinkOneWay(__instance, matchingExit);
                __result = true;
                return false;
            }

            // Only when no opposite-side door exists does vanilla run.
            return true;
        }

        // 4. Prevent locking of doors close to inside entrances
        [HarmonyPatch(typeof(DoorLock), "LockDoor")]
        [HarmonyPrefix]
        public static bool Prefix_LockDoor(DoorLock __instance, float timeToLockPick)
        {
            if (!loggedDoorLockHeartbeat)
            {
                loggedDoorLockHeartbeat = true;
                Plugin.Log?.LogInfo("[EntranceFix] DoorLock safety patch active (protects entrance corridors from being locked).");
            }

            try
            {
                var entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                if (entrances != null)
                {
                    Vector3 doorPos = __instance.transform.position;
                    foreach (var t in entrances)
                    {
                        if (t != null && !t.isEntranceToBuilding)
                        {
                            Vector3 entrancePointPos = (t.entrancePoint != null) ? t.entrancePoint.position : t.transform.position;
                            float dist = Vector3.Distance(doorPos, entrancePointPos);
                            if (dist < 8.0f)
                            {
                                Plugin.Log?.LogInfo($"[EntranceFix] Prevented locking of door '{__instance.name}' located {dist:F1}m from entrance '{t.name}'. Corridor kept open!");
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors fall through to normal locking rather than blocking it.
                Plugin.Log?.LogDebug($"[EntranceFix] DoorLock check non-fatal: {ex.Message}");
            }

            return true;
        }

        // 5. Replace EntranceTeleport.PlayCreakSFX with a safe version that guards against missing clips and audio sources
        [HarmonyPatch(typeof(EntranceTeleport), "PlayCreakSFX")]
        [HarmonyPrefix]
        public static bool Prefix_PlayCreakSFX(EntranceTeleport __instance)
        {
            if (!loggedCreakHeartbeat)
            {
                loggedCreakHeartbeat = true;
                Plugin.Log?.LogInfo("[EntranceFix] Safe EntranceTeleport.PlayCreakSFX active (prevented door audio IndexOutOfRangeException & Netcode stall).");
            }

            try
            {
                if (RoundManager.Instance == null || StartOfRound.Instance == null || __instance == null)
                    return true;

                AudioClip[] clips;
                // Wooden creaks apply only to inside doors when dungeon type is 1; all other cases
                // use metal clips.
                if (RoundManager.Instance.currentDungeonType == 1 && !__instance.isEntranceToBuilding)
                {
                    clips = StartOfRound.Instance.creakOpenDoorWooden;
                }
                else
                {
                    clips = StartOfRound.Instance.creakOpenDoorMetal;
                }

                if (clips != null && clips.Length > 0 && __instance.entrancePointAudio != null)
                {
                    // Random.Range with int bounds excludes the upper bound, so the index stays
                    // within the array.
                    int rand = UnityEngine.Random.Range(0, clips.Length);
                    __instance.entrancePointAudio.clip = clips[rand];
                    __instance.entrancePointAudio.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                    __instance.entrancePointAudio.Play();
                }

                // Set field playingCreakAudio = true
                var traverse = HarmonyLib.Traverse.Create(__instance);
                // Set even when no clip played, so the door counts as creaking either way.
                traverse.Field("playingCreakAudio").SetValue(true);

                // Also play on the exit script's door if it has an animator
                if (__instance.exitScript != null && __instance.exitScript.thisEntranceAnimator != null)
                {
                    AudioClip[] clips2;
                    if (RoundManager.Instance.currentDungeonType == 1 && !__instance.exitScript.isEntranceToBuilding)
                    {
                        clips2 = StartOfRound.Instance.creakOpenDoorWooden;
                    }
                    else
                    {
                        clips2 = StartOfRound.Instance.creakOpenDoorMetal;
                    }

                    if (clips2 != null && clips2.Length > 0 && __instance.exitScript.entrancePointAudio != null)
                    {
                        int rand2 = UnityEngine.Random.Range(0, clips2.Length);
                        __instance.exitScript.entrancePointAudio.clip = clips2[rand2];
                        __instance.exitScript.entrancePointAudio.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                        __instance.exitScript.entrancePointAudio.Play();
                    }
                }

                // Skip vanilla method completely to prevent native IndexOutOfRangeException
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[EntranceFix] Safe PlayCreakSFX fallback caught: {ex.Message}");
                // Both the success and failure paths return false, so vanilla PlayCreakSFX never
                // runs.
                return false; // Still suppress original IndexOutOfRangeException
            }
        }
    }
}
