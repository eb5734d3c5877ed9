using System;
using System.IO;
using UnityEngine;
using Unity.Netcode;

namespace DungeonSizeLimiter.Ship
{
    /// <summary>
    /// Keeps ship furniture positions in one JSON file under the BepInEx config folder, keyed by
    /// unlockable name with the unlockable ID as a second key. It loads lazily on first use and
    /// writes the whole file on every recorded change.
    /// </summary>
    public static class PersistentShipLayoutManager
    {
        public static string LayoutFilePath => Path.Combine(BepInEx.Paths.ConfigPath, "Pelsadex_PersistentShipLayout.json");

        private static SavedShipLayoutData layoutData;
        private static bool isLoaded = false;
        private static bool loggedLayoutHeartbeat = false;

        public static void EnsureLoaded()
        {
            // Loading happens once per process. After a successful load, later calls reuse the
            // in-memory data even if the file changes on disk.
            if (isLoaded && layoutData != null) return;

            try
            {
                string filePath = LayoutFilePath;
                if (File.Exists(filePath))
                {
                    string json = File.ReadAllText(filePath);
                    layoutData = JsonUtility.FromJson<SavedShipLayoutData>(json);
                    // JsonUtility returns null for content it cannot map, so an empty layout
                    // stands in and callers can always dereference layoutData.
                    if (layoutData == null)
                    {
                        layoutData = new SavedShipLayoutData();
                    }
                    Plugin.Log?.LogInfo($"[PersistentShipLayout] Loaded {layoutData.entries.Count} saved furniture position(s) from {filePath}");
                }
                else
                {
                    layoutData = new SavedShipLayoutData();
                }
                isLoaded = true;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PersistentShipLayout] Error loading layout file: {ex.Message}");
                // isLoaded stays false here, so the next call tries the file again. Until then,
                // callers work against an empty layout.
                layoutData = new SavedShipLayoutData();
            }
        }

        public static void SaveToFile()
        {
            try
            {
                // Nothing has been loaded yet, so writing would replace the file with an empty
                // layout.
                if (layoutData == null) return;
                string filePath = LayoutFilePath;
                string json = JsonUtility.ToJson(layoutData, true);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PersistentShipLayout] Error saving layout file: {ex.Message}");
            }
        }

        /// <summary>
        /// Prefers the unlockable's display name because it is meant to survive changes to list
        /// order. It falls back to the object name without "(Clone)", so a spawned copy matches its
        /// prefab's name.
        /// </summary>
        public static string GetItemName(PlaceableShipObject placeableObject)
        {
            if (placeableObject == null) return string.Empty;

            // Content-based stable identifier
            try
            {
                if (StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null &&
                    placeableObject.unlockableID >= 0 && placeableObject.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
                {
                    UnlockableItem item = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
                    if (item != null && !string.IsNullOrEmpty(item.unlockableName))
                    {
                        return item.unlockableName;
                    }
                }
            }
            catch { }

            // Fallback to stripped GameObject name
            return placeableObject.gameObject.name.Replace("(Clone)", "").Trim();
        }

        public static bool HasSavedLayout(PlaceableShipObject placeableObject)
        {
            if (placeableObject == null) return false;
            EnsureLoaded();

            // An entry matches on either the name or the ID, so a renamed or reordered unlockable
            // can still hit an old entry. The first match in list order wins.
            string stableName = GetItemName(placeableObject);

            // Matched by stable name first, then fallback to unlockable ID
            return layoutData.entries.Exists(e =>
                (!string.IsNullOrEmpty(stableName) && e.unlockableName == stableName) || e.unlockableID == placeableObject.unlockableID);
        }

        public static void RecordAndSaveObject(PlaceableShipObject placeableObject, Vector3 pos, Vector3 rot)
        {
            if (placeableObject == null) return;
            EnsureLoaded();

            string stableName = GetItemName(placeableObject);

            // The same name-or-ID rule as the lookups. The matched entry is rewritten with both
            // current keys, so it heals to the current name and ID.
            SavedFurnitureEntry existing = layoutData.entries.Find(e =>
                (!string.IsNullOrEmpty(stableName) && e.unlockableName == stableName) || e.unlockableID == placeableObject.unlockableID);

            if (existing == null)
            {
                existing = new SavedFurnitureEntry();
                layoutData.entries.Add(existing);
            }

            existing.unlockableName = stableName;
            existing.unlockableID = placeableObject.unlockableID;
            existing.SetPosition(pos);
            existing.SetRotation(rot);

            // Every call rewrites the whole file. Bulk callers therefore write once per object.
            SaveToFile();
            Plugin.Log?.LogInfo($"[PersistentShipLayout] Saved persistent layout for '{stableName}' (pos: {pos}, rot: {rot})");
        }

        public static bool TryGetSavedLayout(PlaceableShipObject placeableObject, out Vector3 pos, out Vector3 rot)
        {
            pos = Vector3.zero;
            rot = Vector3.zero;
            if (placeableObject == null) return false;
            EnsureLoaded();

            string stableName = GetItemName(placeableObject);

            SavedFurnitureEntry entry = layoutData.entries.Find(e =>
                (!string.IsNullOrEmpty(stableName) && e.unlockableName == stableName) || e.unlockableID == placeableObject.unlockableID);

            if (entry != null)
            {
                pos = entry.GetPosition();
                rot = entry.GetRotation();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves every spawned placeable object to its saved spot. Objects with no saved entry that
        /// the game already reports as moved are captured into the file instead.
        /// </summary>
        public static void ApplySavedLayoutToAllSpawnedObjects()
        {
            if (StartOfRound.Instance == null || ShipBuildModeManager.Instance == null) return;
            EnsureLoaded();

            if (layoutData == null) return;

            PlaceableShipObject[] allObjects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>();
            if (allObjects == null || allObjects.Length == 0) return;

            int restoredCount = 0;
            bool capturedNewObjects = false;

            foreach (var placeableObject in allObjects)
            {
                if (placeableObject == null) continue;

                // Look up the unlockable entry for this object
                UnlockableItem unlockable = null;
                // Objects whose ID is outside the list are still restored by name, but the storage
                // and lock checks and the list sync below are skipped for them.
                if (StartOfRound.Instance.unlockablesList != null &&
                    placeableObject.unlockableID >= 0 && placeableObject.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
                {
                    unlockable = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
                }

                if (unlockable != null)
                {
                    // Safety Check: Do not move any unlockable items currently in storage
                    if (unlockable.inStorage) continue;

                    // Skip spawnable unlockables that have not been unlocked yet
                    bool isLockedSpawnable = unlockable.spawnPrefab && !unlockable.alreadyUnlocked && !unlockable.hasBeenUnlockedByPlayer;
                    if (isLockedSpawnable) continue;
                }

                if (TryGetSavedLayout(placeableObject, out Vector3 savedPos, out Vector3 savedRot))
                {
                    try
                    {
                        // Placement goes through the game's own build-mode call. A failure on one
                        // object is logged and does not stop the rest.
                        ShipBuildModeManager.Instance.PlaceShipObject(savedPos, savedRot, placeableObject, false);
                        
                        // Keep the unlockable list entry in sync with the placed position
                        if (unlockable != null)
                        {
                            unlockable.placedPosition = savedPos;
                            unlockable.placedRotation = savedRot;
                            unlockable.hasBeenMoved = true;
                        }
                        
                        restoredCount++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning($"[PersistentShipLayout] Failed to apply position for {placeableObject.name}: {ex.Message}");
                    }
                }
                else
                {
                    // Capture moved positions automatically into the template file if they aren't saved yet
                    if (unlockable != null && unlockable.hasBeenMoved)
                    {
                        RecordAndSaveObject(placeableObject, unlockable.placedPosition, unlockable.placedRotation);
                        capturedNewObjects = true;
                    }
                }
            }

            // The restore message is logged only once per process, while capture messages can
            // repeat.
            if (restoredCount > 0 && !loggedLayoutHeartbeat)
            {
                loggedLayoutHeartbeat = true;
                Plugin.Log?.LogInfo($"[PersistentShipLayout] Successfully restored persistent layout for {restoredCount} ship furniture piece(s)!");
            }
            else if (capturedNewObjects)
            {
                Plugin.Log?.LogInfo("[PersistentShipLayout] Automatically captured current ship furniture layout into persistent template.");
            }
        }

        // Write saved positions back into the unlockables list
        public static void RestoreUnlockablesListValues()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return;
            EnsureLoaded();

            if (layoutData == null || layoutData.entries.Count == 0) return;

            var list = StartOfRound.Instance.unlockablesList.unlockables;
            for (int i = 0; i < layoutData.entries.Count; i++)
            {
                SavedFurnitureEntry savedEntry = layoutData.entries[i];
                if (savedEntry == null) continue;

                UnlockableItem matchedUnlockable = null;

                // First match by stable name
                if (!string.IsNullOrEmpty(savedEntry.unlockableName))
                {
                    matchedUnlockable = list.Find(u => u != null && u.unlockableName == savedEntry.unlockableName);
                }

                // Fallback to ID match if name match is not found or invalid
                if (matchedUnlockable == null && savedEntry.unlockableID >= 0 && savedEntry.unlockableID < list.Count)
                {
                    matchedUnlockable = list[savedEntry.unlockableID];
                }

                // Stored items and spawnable items that are still locked keep their current
                // values. This is the same filter as the spawned-object pass.
                if (matchedUnlockable != null && !matchedUnlockable.inStorage)
                {
                    // Skip spawnable unlockables that have not been unlocked yet
                    if (!matchedUnlockable.spawnPrefab || matchedUnlockable.alreadyUnlocked || matchedUnlockable.hasBeenUnlockedByPlayer)
                    {
                        matchedUnlockable.placedPosition = savedEntry.GetPosition();
                        matchedUnlockable.placedRotation = savedEntry.GetRotation();
                        matchedUnlockable.hasBeenMoved = true;
                    }
                }
            }
        }

        /// <summary>
        /// Only the server or host writes, or any instance when no NetworkManager exists, so
        /// clients never overwrite the file with their view of the ship.
        /// </summary>
        public static void SaveAllCurrentShipFurniture()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return;
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsHost) return;
            EnsureLoaded();

            PlaceableShipObject[] allObjects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>();
            if (allObjects == null || allObjects.Length == 0) return;

            int capturedCount = 0;
            foreach (var placeableObject in allObjects)
            {
                if (placeableObject == null) continue;
                if (placeableObject.unlockableID >= 0 && placeableObject.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
                {
                    UnlockableItem unlockable = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
                    if (unlockable != null && unlockable.hasBeenMoved && !unlockable.inStorage)
                    {
                        // Skip spawnable unlockables that have not been unlocked yet
                        if (!unlockable.spawnPrefab || unlockable.alreadyUnlocked || unlockable.hasBeenUnlockedByPlayer)
                        {
                            RecordAndSaveObject(placeableObject, unlockable.placedPosition, unlockable.placedRotation);
                            capturedCount++;
                        }
                    }
                }
            }

            if (capturedCount > 0)
            {
                // RecordAndSaveObject has already written the file for each object, so this is one
                // further full write of the same data.
                SaveToFile();
                Plugin.Log?.LogInfo($"[PersistentShipLayout] Auto-saved {capturedCount} custom furniture position(s) to persistent template.");
            }
        }
    }
}
