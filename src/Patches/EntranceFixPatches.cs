/*
 * Harmony patches that keep entrance teleporters linked across the outside and inside of the
 * building, plus related tip, door-lock and audio behaviour. The SetExitIDs prefix and postfix,
 * the DunGen completion postfix and the level-finished client RPC postfix each call
 * ReconcileEntrances. It scans every EntranceTeleport, splits them by isEntranceToBuilding, picks
 * a main door per side and rewrites entranceId and exitScript through LinkPair and LinkOneWay. The
 * teleport-time prefixes call EnsureDoorPaired to repair a single door on demand. The only shared
 * state is four log-once flags, and the patch for the teleporter type resolved by name is applied
 * only when TryApplyTartarusTeleporterPatch is called with a Harmony instance.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using Unity.Netcode;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// EntranceFix keeps entrance teleporters usable between the outside and the dungeon.
    /// 
    /// 1. If no teleporter with entranceId == 0 exists on the requested side, a matching candidate
    ///    (by name, by distance to the ship, or the first one) is normalized to entranceId 0.
    /// 
    /// 2. After exit IDs are set, after DunGen finishes generating and after the level-finished client RPC,
    ///    all outside and inside teleporters are reconciled: main entrances are paired, fire exits are
    ///    paired by proximity, and surplus doors are linked one-way round-robin.
    /// 
    /// 3. Doors are paired on demand before teleporting, doors near entrances are kept unlocked,
    ///    blocked-entrance tips are suppressed, and door creak audio is played locally.
    /// </summary>
    [HarmonyPatch]
    public static class EntranceFixPatches
    {
        /// <summary>
        /// Each flag is set on the first call of its patch and never reset in this code, so each
        /// heartbeat message is logged once per process.
        /// </summary>
        private static bool loggedEntranceHeartbeat = false;
        private static bool loggedDoorLockHeartbeat = false;
        private static bool loggedTipSuppressionHeartbeat = false;
        private static bool loggedCreakHeartbeat = false;

        [HarmonyPatch(typeof(RoundManager), "FindMainEntrancePosition")]
        [HarmonyPrefix]
        public static bool Prefix_FindMainEntrancePosition(bool getTeleportPosition, bool getOutsideEntrance, ref Vector3 __result)
        {
            // FindObjectsOfType scans the loaded scene on every call, so the result reflects doors
            // spawned so far, not a cached list.
            var teleporters = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            // Returning true from a Harmony prefix lets the original method run.
            if (teleporters == null || teleporters.Length == 0) return true; // let game fail gracefully or return default

            EntranceTeleport mainTeleporter = null;
            foreach (var t in teleporters)
            {
                // isEntranceToBuilding is true for the outside door of a pair, so comparing it
                // with getOutsideEntrance selects the requested side.
                if (t != null && t.entranceId == 0 && t.isEntranceToBuilding == getOutsideEntrance)
                {
                    mainTeleporter = t;
                    break;
                }
            }

            // An ID 0 door already exists on this side, so the original lookup can find it and
            // nothing is changed.
            if (mainTeleporter != null) return true; // Vanilla path

            // Fallback: no entranceId 0 on this side, normalize a valid matching side candidate to ID 0.
            EntranceTeleport fallback = null;
            // Candidates are tried in this order: a name containing "main", then "entrancea", then
            // the door nearest the ship (outside side only), then the first door in scan order.
            var candidates = teleporters.Where(t => t != null && t.isEntranceToBuilding == getOutsideEntrance).ToList();
            if (candidates.Count > 0)
            {
                fallback = candidates.FirstOrDefault(t => t.name.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0);
                if (fallback == null) fallback = candidates.FirstOrDefault(t => t.name.IndexOf("entrancea", StringComparison.OrdinalIgnoreCase) >= 0);
                if (fallback == null)
                {
                    // Distance to the ship is used only for the outside side and only when the
                    // ship bounds exist; otherwise the first candidate is taken.
                    if (StartOfRound.Instance != null && StartOfRound.Instance.shipBounds != null && getOutsideEntrance)
                    {
                        Vector3 shipPos = StartOfRound.Instance.shipBounds.transform.position;
                        fallback = candidates.OrderBy(t => Vector3.Distance(t.transform.position, shipPos)).FirstOrDefault();
                    }
                    else
                    {
                        fallback = candidates[0];
                    }
                }
            }

            if (fallback != null)
            {
                // The door's ID is overwritten in place, so later calls and the original game
                // logic see this door as entrance 0.
                fallback.entranceId = 0;
                Plugin.Log?.LogWarning($"[EntranceFix] No entranceId == 0 found for side (getOutside={getOutsideEntrance}). Normalized candidate '{fallback.name}' at {fallback.transform.position} to entranceId = 0!");
                // With getTeleportPosition the entrancePoint is returned when set; otherwise, or
                // when it is null, the door's own transform position is used.
                Vector3 pos = (getTeleportPosition && fallback.entrancePoint != null) ? fallback.entrancePoint.position : fallback.transform.position;
                __result = pos;
                // Returning false skips the original method, and the caller receives the __result
                // set above.
                return false;
            }

            // No door exists on the requested side at all, so the original method runs unchanged.
            return true;
        }

        [HarmonyPatch(typeof(RoundManager), "SetExitIDs")]
        [HarmonyPrefix]
        public static void Prefix_SetExitIDs(RoundManager __instance, Vector3 mainEntrancePosition)
        {
            if (!loggedEntranceHeartbeat)
            {
                loggedEntranceHeartbeat = true;
                Plugin.Log?.LogInfo("[EntranceFix] Heartbeat: Universal Entrance & Fire-Exit Auto-Reconciler active.");
            }

            // Running before the original gives every side an ID 0 door and linked exitScripts
            // before the game assigns exits itself.
            ReconcileEntrances(mainEntrancePosition);
        }

        [HarmonyPatch(typeof(RoundManager), "SetExitIDs")]
        [HarmonyPostfix]
        public static void Postfix_SetExitIDs(RoundManager __instance, Vector3 mainEntrancePosition)
        {
            // The postfix reconciles again, so any IDs or links the original changed are brought
            // back into a consistent pairing.
            ReconcileEntrances(mainEntrancePosition);
        }

        // Catches DunGen generation completion and the level-finished client RPC
        [HarmonyPatch(typeof(RoundManager), "Generator_OnGenerationStatusChanged")]
        [HarmonyPostfix]
        public static void Postfix_Generator_OnGenerationStatusChanged(RoundManager __instance, DunGen.DungeonGenerator generator, DunGen.GenerationStatus status)
        {
            // Only the Complete status triggers reconciliation; every other generation status is
            // ignored.
            if (status == DunGen.GenerationStatus.Complete)
            {
                try
                {
                    // Base-game FindMainEntrancePosition returns position of entrance 0.
                    Vector3 mainPos = RoundManager.FindMainEntrancePosition(false, true);
                    // The FindMainEntrancePosition call above goes through this class's prefix,
                    // which may already have renumbered an outside door to ID 0.
                    Plugin.Log?.LogInfo("[EntranceFix] DunGen completed dungeon generation. Executing post-gen entrance reconciliation...");
                    ReconcileEntrances(mainPos);
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and generation continues.
                    Plugin.Log?.LogWarning("[EntranceFix] Post-gen reconciliation notice: " + ex.Message);
                }
            }
        }

        [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
        [HarmonyPostfix]
        public static void Postfix_FinishGeneratingNewLevelClientRpc()
        {
            // Every exception is swallowed without logging, so a failure here leaves doors as they
            // were or partly relinked.
            try
            {
                Vector3 mainPos = RoundManager.FindMainEntrancePosition(false, true);
                ReconcileEntrances(mainPos);
            }
            catch { /* non-fatal */ }
        }

        /// <summary>
        /// Safely reconcile all base-game EntranceTeleport instances so every entrance has an exit.
        /// Groups base-game spawns by side, pairs main entrance (ID 0) instances, and pairs surplus Fire Exits (ID 1+) via round-robin.
        /// </summary>
        public static void ReconcileEntrances(Vector3 mainEntrancePosition)
        {
            try
            {
                var teleporters = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                // With no teleporters in the scene there is nothing to pair and state is left
                // untouched.
                if (teleporters == null || teleporters.Length == 0) return;

                var outsideTeleporters = teleporters.Where(t => t != null && t.isEntranceToBuilding).ToList();
                var insideTeleporters = teleporters.Where(t => t != null && !t.isEntranceToBuilding).ToList();

                // Pairing needs at least one door on each side; returning early leaves every ID
                // and link unchanged until a later call.
                if (outsideTeleporters.Count == 0 || insideTeleporters.Count == 0)
                {
                    Plugin.Log?.LogWarning($"[EntranceFix] Cannot pair entrances yet: Outside count = {outsideTeleporters.Count}, Inside count = {insideTeleporters.Count}");
                    return;
                }

                // Find Main Entrance on Outside side (ID 0)
                EntranceTeleport outsideMain = outsideTeleporters.FirstOrDefault(t => t.entranceId == 0);
                // When several outside doors already carry ID 0, the first in scan order becomes
                // main and the others are renumbered by the loops below, because only outsideMain
                // is excluded from the remaining list.
                if (outsideMain == null)
                {
                    // Outside preference is "main" in the name, then "entrancea", then nearest to
                    // the ship, then the first outside door.
                    outsideMain = outsideTeleporters.FirstOrDefault(t => t.name.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0) ?? 
                                  outsideTeleporters.FirstOrDefault(t => t.name.IndexOf("entrancea", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (outsideMain == null && StartOfRound.Instance != null && StartOfRound.Instance.shipBounds != null)
                    {
                        Vector3 shipPos = StartOfRound.Instance.shipBounds.transform.position;
                        outsideMain = outsideTeleporters.OrderBy(t => Vector3.Distance(t.transform.position, shipPos)).FirstOrDefault();
                    }
                    if (outsideMain == null) outsideMain = outsideTeleporters[0];
                    outsideMain.entranceId = 0;
                    Plugin.Log?.LogInfo($"[EntranceFix] Assigned Outside Main Entrance (ID 0) to '{outsideMain.name}' at {outsideMain.transform.position}");
                }

                // Find Main Entrance on Inside side (ID 0)
                EntranceTeleport insideMain = insideTeleporters.FirstOrDefault(t => t.entranceId == 0);
                // The inside side checks "entrancea" before "main" and has no distance step,
                // falling back to the first inside door.
                if (insideMain == null)
                {
                    insideMain = insideTeleporters.FirstOrDefault(t => t.name.IndexOf("entrancea", StringComparison.OrdinalIgnoreCase) >= 0) ?? 
                                 insideTeleporters.FirstOrDefault(t => t.name.IndexOf("main", StringComparison.OrdinalIgnoreCase) >= 0) ?? 
                                 insideTeleporters[0];
                    insideMain.entranceId = 0;
                    Plugin.Log?.LogInfo($"[EntranceFix] Assigned Inside Main Entrance (ID 0) to '{insideMain.name}' at {insideMain.transform.position}");
                }

                // Link Main Door Pair: outsideMain <-> insideMain
                LinkPair(outsideMain, insideMain);

                // Match remaining Fire Exits using proximity sorting & round-robin pairing
                var remainingOutside = outsideTeleporters.Where(t => t != outsideMain).OrderBy(t => Vector3.Distance(t.transform.position, outsideMain.transform.position)).ToList();
                var remainingInside = insideTeleporters.Where(t => t != insideMain).OrderBy(t => Vector3.Distance(t.transform.position, insideMain.transform.position)).ToList();

                // Matched pairs get IDs 1 to matchCount and are linked both ways; for example 3
                // remaining outside and 2 inside give pairs with IDs 1 and 2 and leave one outside
                // door as surplus.
                int matchCount = Math.Min(remainingOutside.Count, remainingInside.Count);
                for (int i = 0; i < matchCount; i++)
                {
                    int exitID = i + 1;
                    remainingOutside[i].entranceId = exitID;
                    remainingInside[i].entranceId = exitID;
                    LinkPair(remainingOutside[i], remainingInside[i]);
                }

                if (remainingOutside.Count > remainingInside.Count)
                {
                    for (int i = matchCount; i < remainingOutside.Count; i++)
                    {
                        // Surplus outside doors cycle through the inside doors by index modulo
                        // count; with 5 outside and 2 inside the surplus doors at indexes 2, 3 and
                        // 4 go to inside doors 0, 1 and 0, taking IDs 1, 2 and 1. When no inside
                        // fire exit exists they all go to the inside main door and take ID 0.
                        var inTarget = remainingInside.Count > 0 ? remainingInside[i % remainingInside.Count] : insideMain;
                        remainingOutside[i].entranceId = inTarget.entranceId;
                        // The link is one-way, so the inside target keeps its exitScript pointing
                        // at its matched partner and several outside doors can lead to it.
                        LinkOneWay(remainingOutside[i], inTarget);
                        Plugin.Log?.LogInfo($"[EntranceFix] Linked surplus Outside Fire Exit '{remainingOutside[i].name}' -> Inside '{inTarget.name}' (ID: {inTarget.entranceId}) to keep entrance usable!");
                    }
                }
                else if (remainingInside.Count > remainingOutside.Count)
                {
                    for (int i = matchCount; i < remainingInside.Count; i++)
                    {
                        // Surplus inside doors cycle through the outside doors the same way and
                        // take the target's ID; with no outside fire exits they all lead to the
                        // outside main door with ID 0.
                        var outTarget = remainingOutside.Count > 0 ? remainingOutside[i % remainingOutside.Count] : outsideMain;
                        remainingInside[i].entranceId = outTarget.entranceId;
                        LinkOneWay(remainingInside[i], outTarget);
                        Plugin.Log?.LogInfo($"[EntranceFix] Linked surplus Inside Fire Exit '{remainingInside[i].name}' -> Outside '{outTarget.name}' (ID: {outTarget.entranceId}) to allow emergency evacuation!");
                    }
                }

                Plugin.Log?.LogInfo($"[EntranceFix] Reconciled {outsideTeleporters.Count} outside and {insideTeleporters.Count} inside entrances successfully. Zero blocked entrances!");
            }
            catch (Exception ex)
            {
                // The exception is logged with its stack trace, and changes made before it was
                // thrown are kept.
                Plugin.Log?.LogError($"[EntranceFix] Error during entrance reconciliation: {ex}");
            }
        }

        private static void LinkPair(EntranceTeleport a, EntranceTeleport b)
        {
            // A null on either side leaves both doors unchanged rather than creating a half link.
            if (a == null || b == null) return;
            LinkOneWay(a, b);
            LinkOneWay(b, a);
        }

        /// <summary>
        /// Only source.exitScript is set; dest keeps whatever exit it had, which lets many doors
        /// share one target.
        /// </summary>
        private static void LinkOneWay(EntranceTeleport source, EntranceTeleport dest)
        {
            if (source == null || dest == null) return;
            source.exitScript = dest;
            // A missing entrancePoint is filled with the door's own transform on both ends, so
            // teleport positions always resolve to some point.
            if (source.entrancePoint == null) source.entrancePoint = source.transform;
            if (dest.entrancePoint == null) dest.entrancePoint = dest.transform;

            // The private exitPointDoesntExist field is cleared by reflection, and any exception
            // from the Traverse call is ignored.
            try { Traverse.Create(source).Field("exitPointDoesntExist").SetValue(false); } catch { }
        }

        // ---- entrance tip suppression patch ----
        [HarmonyPatch(typeof(HUDManager), "DisplayTip", new Type[] { typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(string) })]
        [HarmonyPrefix]
        public static bool Prefix_DisplayTip(string headerText, string bodyText, bool isWarning, bool useSave, string prefsKey)
        {
            // The heartbeat logs on the first DisplayTip call of any kind, not only on a
            // suppressed one.
            if (!loggedTipSuppressionHeartbeat)
            {
                loggedTipSuppressionHeartbeat = true;
                Plugin.Log?.LogInfo("[EntranceFix] Heartbeat: Blocked entrance tip suppression system active.");
            }

            // These two preference keys are always dropped, whatever the header and body say.
            if (prefsKey == "LC_Tip1" || prefsKey == "LP_ETBAD")
            {
                Plugin.Log?.LogInfo($"[EntranceFix] Suppressed blocked entrance tip prefsKey: '{prefsKey}'");
                return false; // skip original tip rendering
            }

            if (!string.IsNullOrEmpty(bodyText))
            {
                // Matching is a case-insensitive substring test, so any tip whose body contains
                // "entrance" or "blocked" anywhere is hidden, not only entrance warnings.
                if (bodyText.IndexOf("entrance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    bodyText.IndexOf("blocked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    bodyText.IndexOf("teleport mismatch", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Plugin.Log?.LogInfo($"[EntranceFix] Suppressed annoying entrance popup: '{headerText}' - '{bodyText}' (key: {prefsKey})");
                    return false;
                }
            }

            if (!string.IsNullOrEmpty(headerText))
            {
                // Headers containing either substring, compared case-insensitively, are also
                // hidden.
                if (headerText.IndexOf("???", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    headerText.IndexOf("Lethal Performance", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Plugin.Log?.LogInfo($"[EntranceFix] Suppressed annoying entrance header popup: '{headerText}' - '{bodyText}' (key: {prefsKey})");
                    return false;
                }
            }

            // Every other tip is shown by the original method.
            return true;
        }
        [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
        [HarmonyPrefix]
        public static void Prefix_TeleportPlayer(EntranceTeleport __instance)
        {
            // A void prefix cannot skip the original, so TeleportPlayer always runs after the door
            // has been paired.
            if (__instance == null) return;
            EnsureDoorPaired(__instance);
        }

        [HarmonyPatch(typeof(EntranceTeleport), "FindExitPoint")]
        [HarmonyPrefix]
        public static bool Prefix_FindExitPoint(EntranceTeleport __instance, ref bool __result)
        {
            // With a null instance the original is still skipped and the caller is told an exit
            // exists.
            if (__instance == null)
            {
                __result = true;
                return false;
            }
            EnsureDoorPaired(__instance);
            // FindExitPoint always reports true and the original never runs; pairing comes from
            // EnsureDoorPaired instead.
            __result = true;
            return false;
        }

        /// <summary>
        /// Ensures safe pairing of 'this' door. Permanently replaces missing/blocked exitScript
        /// with the closest base-game or fallback entrance candidate of opposite navigation side.
        /// </summary>
        public static void EnsureDoorPaired(EntranceTeleport door)
        {
            if (door == null) return;

            // A missing entrancePoint falls back to the door's own transform before any other
            // check.
            if (door.entrancePoint == null)
            {
                door.entrancePoint = door.transform;
            }

            // An existing exitScript is kept as is; only its entrancePoint and this door's private
            // flag are fixed.
            if (door.exitScript != null)
            {
                if (door.exitScript.entrancePoint == null)
                {
                    door.exitScript.entrancePoint = door.exitScript.transform;
                }
                try { Traverse.Create(door).Field("exitPointDoesntExist").SetValue(false); } catch { }
                return;
            }

            // Search for any other fallback entrance of opposite side
            var teleporters = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            // This branch is reached only when the scan returns nothing, so the door is linked to
            // itself.
            if (teleporters == null || teleporters.Length == 0)
            {
                door.exitScript = door;
                if (door.entrancePoint == null) door.entrancePoint = door.transform;
                try { Traverse.Create(door).Field("exitPointDoesntExist").SetValue(false); } catch { }
                return;
            }

            // Candidates are taken first in scan order, not by distance: opposite side with the
            // same ID, then opposite side with ID 0, then any opposite door, then any other door,
            // then the door itself.
            EntranceTeleport candidate = teleporters.FirstOrDefault(t => t != null && t.isEntranceToBuilding != door.isEntranceToBuilding && t.entranceId == door.entranceId);
            if (candidate == null)
            {
                candidate = teleporters.FirstOrDefault(t => t != null && t.isEntranceToBuilding != door.isEntranceToBuilding && t.entranceId == 0);
            }
            if (candidate == null)
            {
                candidate = teleporters.FirstOrDefault(t => t != null && t.isEntranceToBuilding != door.isEntranceToBuilding);
            }
            if (candidate == null)
            {
                candidate = teleporters.FirstOrDefault(t => t != null && t != door) ?? door;
            }

            // LinkPair also overwrites the candidate's exitScript; for example an inside door with
            // ID 2 and no outside ID 2 makes the outside ID 0 door lead back to this inside door.
            LinkPair(door, candidate);
            Plugin.Log?.LogInfo($"[EntranceFix] Auto-linked door '{door.name}' (id={door.entranceId}, outside={door.isEntranceToBuilding}) -> '{candidate.name}' (id={candidate.entranceId}, outside={candidate.isEntranceToBuilding}) to prevent blocked entrance.");
        }

        // Dynamically patch Tartarus.TartarusTeleporter if Tartarus is loaded
        public static void TryApplyTartarusTeleporterPatch(Harmony harmony)
        {
            try
            {
                // TypeByName returns null when the type is not loaded, and then nothing is
                // patched.
                var tartarusTeleporterType = AccessTools.TypeByName("Tartarus.TartarusTeleporter");
                if (tartarusTeleporterType != null)
                {
                    var originalMethod = AccessTools.Method(tartarusTeleporterType, "FindExitPoint");
                    var prefixMethod = AccessTools.Method(typeof(EntranceFixPatches), nameof(Prefix_TartarusTeleporter_FindExitPoint));
                    // Each of the two methods is patched only when both it and its prefix are
                    // found, independently of the other.
                    if (originalMethod != null && prefixMethod != null)
                    {
                        harmony.Patch(originalMethod, prefix: new HarmonyMethod(prefixMethod));
                        Plugin.Log?.LogInfo("[EntranceFix] Dynamically patched Tartarus.TartarusTeleporter.FindExitPoint.");
                    }

                    var originalTeleport = AccessTools.Method(tartarusTeleporterType, "TeleportPlayer");
                    var prefixTeleport = AccessTools.Method(typeof(EntranceFixPatches), nameof(Prefix_TartarusTeleporter_TeleportPlayer));
                    if (originalTeleport != null && prefixTeleport != null)
                    {
                        harmony.Patch(originalTeleport, prefix: new HarmonyMethod(prefixTeleport));
                        Plugin.Log?.LogInfo("[EntranceFix] Dynamically patched Tartarus.TartarusTeleporter.TeleportPlayer.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while patching is logged as a warning and does not stop the rest of
                // the plugin from loading.
                Plugin.Log?.LogWarning("[EntranceFix] Tartarus teleporter dynamic patch notice: " + ex.Message);
            }
        }

        public static bool Prefix_TartarusTeleporter_FindExitPoint(Component __instance, ref bool __result)
        {
            // With a null instance the original is skipped and true is reported.
            if (__instance == null)
            {
                __result = true;
                return false;
            }

            try
            {
                var exitPointField = AccessTools.Field(__instance.GetType(), "exitPoint");
                // The exitPoint field is read by reflection; a missing field yields null and is
                // treated as unset, and a value of another type makes the cast throw into the
                // catch below.
                if ((Transform)exitPointField?.GetValue(__instance) == null)
                {
                    var teleporters = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                    Transform fallbackTransform = null;
                    if (teleporters != null && teleporters.Length > 0)
                    {
                        // The first inside door in scan order is preferred, and when none exists
                        // the first teleporter of any side is used.
                        var fallbackDoor = teleporters.FirstOrDefault(t => t != null && !t.isEntranceToBuilding) ?? teleporters[0];
                        fallbackTransform = fallbackDoor.entrancePoint != null ? fallbackDoor.entrancePoint : fallbackDoor.transform;
                    }
                    // Without any teleporter the instance's own transform becomes the exit, so
                    // exitPoint is never left null when the field exists.
                    if (fallbackTransform == null)
                    {
                        fallbackTransform = __instance.transform;
                    }
                    // When the field was not found the null-conditional call skips the assignment,
                    // but the log line below still runs.
                    exitPointField?.SetValue(__instance, fallbackTransform);
                    Plugin.Log?.LogInfo($"[EntranceFix] Assigned dynamic Tartarus exitPoint to '{fallbackTransform.name}'.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[EntranceFix] Tartarus FindExitPoint fallback caught: " + ex.Message);
            }

            // The original is always skipped, and true is reported whether or not a fallback was
            // assigned.
            __result = true;
            return false;
        }

        public static void Prefix_TartarusTeleporter_TeleportPlayer(Component __instance)
        {
            if (__instance == null) return;
            // The reported result is discarded; this call only fills a missing exitPoint before
            // the original teleport runs.
            bool res = false;
            Prefix_TartarusTeleporter_FindExitPoint(__instance, ref res);
        }

        // ---- DoorLock safety patch: prevent corridor door near an entrance from being locked ----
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
                // Only inside doors are checked against the lock position; outside teleporters are
                // skipped.
                var teleporters = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
                if (teleporters != null)
                {
                    Vector3 doorPos = __instance.transform.position;
                    foreach (var t in teleporters)
                    {
                        if (t == null || t.isEntranceToBuilding) continue;
                        Vector3 entPos = (t.entrancePoint != null) ? t.entrancePoint.position : t.transform.position;
                        float dist = Vector3.Distance(doorPos, entPos);
                        // The 8-unit threshold is compared against the entrancePoint, or the door
                        // transform when that is null; a door 5 units away gives 5 < 8 and stays
                        // unlocked.
                        if (dist < 8f)
                        {
                            Plugin.Log?.LogInfo($"[EntranceFix] Prevented locking of door '{__instance.name}' located {dist:F1}m from entrance '{t.name}'. Corridor kept open!");
                            return false; // skip original lock call
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception the message is logged at debug level and the original lock
                // runs.
                Plugin.Log?.LogDebug("[EntranceFix] DoorLock check non-fatal: " + ex.Message);
            }
            return true;
        }

        // ---- Safe entrance door creak audio ----
        [HarmonyPatch(typeof(EntranceTeleport), "PlayCreakSFX")]
        [HarmonyPrefix]
        public static bool Prefix_PlayCreakSFX(EntranceTeleport __instance)
        {
            if (!loggedCreakHeartbeat)
            {
                loggedCreakHeartbeat = true;
                Plugin.Log?.LogInfo("[EntranceFix] Safe EntranceTeleport.PlayCreakSFX active (prevented door audio IndexOutOfRangeException & Netcode stall).");
            }

            // Play the door creak locally with a random clip picked within the clip array's bounds.
            try
            {
                // When the round or start-of-round instance is missing, the original method runs
                // instead of this replacement.
                if (RoundManager.Instance == null || StartOfRound.Instance == null || __instance == null) return true;

                AudioClip[] creakClips;
                // Wooden clips are used only when currentDungeonType equals 1 and the door is on
                // the inside; every other case uses metal clips.
                if (RoundManager.Instance.currentDungeonType == 1 && !__instance.isEntranceToBuilding)
                {
                    creakClips = StartOfRound.Instance.creakOpenDoorWooden;
                }
                else
                {
                    creakClips = StartOfRound.Instance.creakOpenDoorMetal;
                }

                if (creakClips != null && creakClips.Length > 0 && __instance.entrancePointAudio != null)
                {
                    // The integer Random.Range excludes its upper bound, so the index always lies
                    // from 0 to Length minus 1.
                    int randomIndex = UnityEngine.Random.Range(0, creakClips.Length);
                    __instance.entrancePointAudio.clip = creakClips[randomIndex];
                    __instance.entrancePointAudio.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                    // Play is called on the local AudioSource only; nothing here sends a network
                    // message.
                    __instance.entrancePointAudio.Play();
                }

                // The private playingCreakAudio flag is set by reflection even when no clip was
                // found to play.
                Traverse.Create(__instance).Field("playingCreakAudio").SetValue(true);

                // Play corresponding sound on paired exit door as well
                if (__instance.exitScript != null && __instance.exitScript.thisEntranceAnimator != null)
                {
                    AudioClip[] exitCreakClips;
                    if (RoundManager.Instance.currentDungeonType == 1 && !__instance.exitScript.isEntranceToBuilding)
                    {
                        exitCreakClips = StartOfRound.Instance.creakOpenDoorWooden;
                    }
                    else
                    {
                        exitCreakClips = StartOfRound.Instance.creakOpenDoorMetal;
                    }

                    if (exitCreakClips != null && exitCreakClips.Length > 0 && __instance.exitScript.entrancePointAudio != null)
                    {
                        int exitRandomIndex = UnityEngine.Random.Range(0, exitCreakClips.Length);
                        __instance.exitScript.entrancePointAudio.clip = exitCreakClips[exitRandomIndex];
                        __instance.exitScript.entrancePointAudio.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                        __instance.exitScript.entrancePointAudio.Play();
                    }
                }

                // Once the try block is reached, the original never runs, including on the
                // exception path below.
                return false; // Skip vanilla PlayCreakSFX
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[EntranceFix] Safe PlayCreakSFX fallback caught: " + ex.Message);
                return false;
            }
        }
    }
}
