/*
 * Keeps one saved set of ship furniture positions in a JSON file and applies it to the game's
 * unlockable records and spawned pieces. All public methods first load the file once into
 * layoutData, which is then shared in memory. Each entry is found by name, or by unlockable ID
 * when the name rule gives no match. RecordAndSaveObject adds or updates one entry and rewrites
 * the whole file. Applying pushes saved positions onto live pieces. Restoring writes them into the
 * unlockables list. The two save paths copy the game's own moved positions back into the file.
 */
using System;
using System.IO;
using BepInEx;
using Unity.Netcode;
using UnityEngine;

namespace DungeonSizeLimiter.Ship
{
    /// <summary>
    /// Persists custom furniture positions through the designated BepInEx configuration path.
    /// The file is named Pelsadex_PersistentShipLayout.json and sits flat in the BepInEx config folder.
    /// </summary>
    public static class PersistentShipLayoutManager
    {
        /// <summary>
        /// One in-memory copy shared by every method; it is only written to disk by SaveToFile.
        /// </summary>
        private static SavedShipLayoutData layoutData;
        /// <summary>
        /// Set only after a load succeeds, so after a failed read the next EnsureLoaded call tries
        /// the file again.
        /// </summary>
        private static bool isLoaded;
        private static bool loggedLayoutHeartbeat;

        public static string LayoutFilePath
        {
            get
            {
                // Flat config path inside BepInEx config folder
                return Path.Combine(Paths.ConfigPath, "Pelsadex_PersistentShipLayout.json");
            }
        }

        public static void EnsureLoaded()
        {
            // Returns early after the first successful load, so edits made to the file while the
            // game runs are not picked up.
            if (isLoaded && layoutData != null) return;
            try
            {
                string path = LayoutFilePath;
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    // A null result from the JSON parser becomes an empty layout rather than an
                    // error.
                    layoutData = JsonUtility.FromJson<SavedShipLayoutData>(json);
                    if (layoutData == null)
                    {
                        layoutData = new SavedShipLayoutData();
                    }
                    Plugin.Log?.LogInfo($"[PersistentShipLayout] Loaded {layoutData.entries.Count} saved furniture position(s) from {path}");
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
                // On a read or parse failure the layout starts empty for this call.
                layoutData = new SavedShipLayoutData();
            }
        }

        public static void SaveToFile()
        {
            try
            {
                // Does nothing before the first load, so an empty template never overwrites the
                // file.
                if (layoutData == null) return;
                string json = JsonUtility.ToJson(layoutData, true);
                // Rewrites the whole file each time; entries are not merged with what is already
                // on disk.
                File.WriteAllText(LayoutFilePath, json);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning($"[PersistentShipLayout] Error saving layout file: {ex.Message}");
            }
        }

        /// <summary>
        /// Prefers the unlockable's name found by the piece's ID in the game list. If there is
        /// none, it uses the object name with "(Clone)" removed, so "Table(Clone)" becomes "Table".
        /// It returns an empty string only for a null piece.
        /// </summary>
        public static string GetItemName(PlaceableShipObject placeableObject)
        {
            if (placeableObject == null) return string.Empty;
            try
            {
                if (StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null)
                {
                    if (placeableObject.unlockableID >= 0 && placeableObject.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
                    {
                        var unlockable = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
                        if (unlockable != null && !string.IsNullOrEmpty(unlockable.unlockableName))
                        {
                            return unlockable.unlockableName;
                        }
                    }
                }
            }
            catch { }
            return placeableObject.gameObject.name.Replace("(Clone)", "").Trim();
        }

        // An entry is matched by ID only when no entry has the piece's name and no unlockable holds
        // the entry's own name, as RestoreUnlockablesListValues resolves it: name first, then ID.
        private static bool MatchesByID(SavedFurnitureEntry e, string name, PlaceableShipObject placeableObject)
        {
            // The ID must match first; the name checks below only rule an ID match out.
            if (e.unlockableID != placeableObject.unlockableID) return false;
            if (!string.IsNullOrEmpty(name) && layoutData.entries.Exists(x => x.unlockableName == name)) return false;
            if (StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return true;
            return !StartOfRound.Instance.unlockablesList.unlockables.Exists(u => u != null && u.unlockableName == e.unlockableName);
        }

        public static bool HasSavedLayout(PlaceableShipObject placeableObject)
        {
            if (placeableObject == null) return false;
            EnsureLoaded();
            string name = GetItemName(placeableObject);
            // Because an ID match is refused whenever some entry has this piece's name, a named
            // entry always wins. For example, a piece "Table" with ID 7 and entries {Lamp, 7} and
            // {Table, 3} resolves to the "Table" entry.
            return layoutData.entries.Exists(e => 
                (!string.IsNullOrEmpty(name) && e.unlockableName == name) || 
                MatchesByID(e, name, placeableObject));
        }

        /// <summary>
        /// Finds the entry by the same rule as lookups, or appends a new one. Every call writes the
        /// file.
        /// </summary>
        public static void RecordAndSaveObject(PlaceableShipObject placeableObject, Vector3 pos, Vector3 rot)
        {
            if (placeableObject == null) return;
            EnsureLoaded();
            string name = GetItemName(placeableObject);
            var existing = layoutData.entries.Find(e => 
                (!string.IsNullOrEmpty(name) && e.unlockableName == name) || 
                MatchesByID(e, name, placeableObject));
            if (existing == null)
            {
                existing = new SavedFurnitureEntry();
                layoutData.entries.Add(existing);
            }
            // Name and ID are overwritten, so an entry found by ID takes on the piece's current
            // name and is found by name from then on.
            existing.unlockableName = name;
            existing.unlockableID = placeableObject.unlockableID;
            existing.SetPosition(pos);
            existing.SetRotation(rot);
            SaveToFile();
            Plugin.Log?.LogInfo($"[PersistentShipLayout] Saved persistent layout for '{name}' (pos: {pos}, rot: {rot})");
        }

        /// <summary>
        /// Both outputs are zero when nothing matches, so callers must check the return value
        /// rather than the vectors.
        /// </summary>
        public static bool TryGetSavedLayout(PlaceableShipObject placeableObject, out Vector3 pos, out Vector3 rot)
        {
            pos = Vector3.zero;
            rot = Vector3.zero;
            if (placeableObject == null) return false;
            EnsureLoaded();
            string name = GetItemName(placeableObject);
            // Find returns the first entry in list order that passes the match rule.
            var existing = layoutData.entries.Find(e => 
                (!string.IsNullOrEmpty(name) && e.unlockableName == name) || 
                MatchesByID(e, name, placeableObject));
            if (existing != null)
            {
                pos = existing.GetPosition();
                rot = existing.GetRotation();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Requires both StartOfRound and the build-mode manager; if either is missing, nothing is
        /// applied or captured.
        /// </summary>
        public static void ApplySavedLayoutToAllSpawnedObjects()
        {
            if (StartOfRound.Instance == null || ShipBuildModeManager.Instance == null) return;
            EnsureLoaded();
            if (layoutData == null) return;

            // Finds only active pieces, so inactive furniture is neither moved nor captured.
            PlaceableShipObject[] spawnedObjects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>();
            if (spawnedObjects == null || spawnedObjects.Length == 0) return;

            int appliedCount = 0;
            bool capturedAutoLayout = false;
            foreach (var placeableObject in spawnedObjects)
            {
                if (placeableObject == null) continue;

                UnlockableItem unlockable = null;
                if (StartOfRound.Instance.unlockablesList != null &&
                    placeableObject.unlockableID >= 0 &&
                    placeableObject.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
                {
                    unlockable = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
                }

                // Stored pieces are left alone, as are spawn-prefab unlockables that have not been
                // bought.
                if (unlockable != null && unlockable.inStorage) continue;
                if (unlockable != null && unlockable.spawnPrefab && !unlockable.alreadyUnlocked && !unlockable.hasBeenUnlockedByPlayer) continue;

                if (TryGetSavedLayout(placeableObject, out Vector3 pos, out Vector3 rot))
                {
                    try
                    {
                        // Moves the piece through the build-mode manager rather than by setting
                        // its transform directly.
                        ShipBuildModeManager.Instance.PlaceShipObject(pos, rot, placeableObject, false);
                        if (unlockable != null)
                        {
                            // The game's own record gets the same values so it agrees with where
                            // the piece now stands.
                            unlockable.placedPosition = pos;
                            unlockable.placedRotation = rot;
                            unlockable.hasBeenMoved = true;
                        }
                        appliedCount++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogWarning($"[PersistentShipLayout] Failed to apply position for {placeableObject.name}: {ex.Message}");
                    }
                }
                else if (unlockable != null && unlockable.hasBeenMoved)
                {
                    // Auto-capture any custom vanilla save position into the persistent template
                    RecordAndSaveObject(placeableObject, unlockable.placedPosition, unlockable.placedRotation);
                    // A piece with no saved entry but a game-side moved position is added to the
                    // template; this rewrites the file once per captured piece.
                    capturedAutoLayout = true;
                }
            }

            // The restore message is logged only once per session. Later applies, or a pass that
            // captured positions after that, log only the capture line.
            if (appliedCount > 0 && !loggedLayoutHeartbeat)
            {
                loggedLayoutHeartbeat = true;
                Plugin.Log?.LogInfo($"[PersistentShipLayout] Successfully restored persistent layout for {appliedCount} ship furniture piece(s)!");
            }
            else if (capturedAutoLayout)
            {
                Plugin.Log?.LogInfo("[PersistentShipLayout] Automatically captured current ship furniture layout into persistent template.");
            }
        }

        /// <summary>
        /// Copies saved positions into the game's unlockable list without touching spawned objects.
        /// Each entry is matched by its name first, then by its stored ID when no name matches.
        /// </summary>
        public static void RestoreUnlockablesListValues()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return;
            EnsureLoaded();
            if (layoutData == null || layoutData.entries.Count == 0) return;

            var unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            for (int i = 0; i < layoutData.entries.Count; i++)
            {
                var entry = layoutData.entries[i];
                if (entry == null) continue;

                UnlockableItem target = null;
                if (!string.IsNullOrEmpty(entry.unlockableName))
                {
                    target = unlockables.Find(u => u != null && u.unlockableName == entry.unlockableName);
                }
                // An out-of-range or negative stored ID leaves the entry unmatched and skipped.
                if (target == null && entry.unlockableID >= 0 && entry.unlockableID < unlockables.Count)
                {
                    target = unlockables[entry.unlockableID];
                }

                if (target != null && !target.inStorage)
                {
                    // Same purchase rule as the apply pass: unbought spawn-prefab unlockables keep
                    // their defaults.
                    if (target.spawnPrefab && !target.alreadyUnlocked && !target.hasBeenUnlockedByPlayer)
                    {
                        continue;
                    }
                    target.placedPosition = entry.GetPosition();
                    target.placedRotation = entry.GetRotation();
                    // Marking the unlockable as moved is what lets the captures above and
                    // SaveAllCurrentShipFurniture see it.
                    target.hasBeenMoved = true;
                }
            }
        }

        /// <summary>
        /// Takes every active, moved, in-use piece's position from the game's unlockable record and
        /// writes it into the template.
        /// </summary>
        public static void SaveAllCurrentShipFurniture()
        {
            if (StartOfRound.Instance == null || StartOfRound.Instance.unlockablesList == null) return;
            // Runs when there is no NetworkManager or when this instance is the server or host;
            // ordinary clients never write the file.
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsHost) return;
            
            EnsureLoaded();
            PlaceableShipObject[] spawnedObjects = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>();
            if (spawnedObjects == null || spawnedObjects.Length == 0) return;

            int count = 0;
            foreach (var placeableObject in spawnedObjects)
            {
                if (placeableObject == null) continue;
                // Pieces whose ID falls outside the unlockables list are skipped.
                if (placeableObject.unlockableID < 0 || placeableObject.unlockableID >= StartOfRound.Instance.unlockablesList.unlockables.Count) continue;
                
                var unlockable = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
                if (unlockable != null && unlockable.hasBeenMoved && !unlockable.inStorage)
                {
                    if (unlockable.spawnPrefab && !unlockable.alreadyUnlocked && !unlockable.hasBeenUnlockedByPlayer)
                    {
                        continue;
                    }
                    // Each call here already writes the file.
                    RecordAndSaveObject(placeableObject, unlockable.placedPosition, unlockable.placedRotation);
                    count++;
                }
            }

            if (count > 0)
            {
                // A final write after all pieces are recorded; the file is left as it was when
                // nothing qualified.
                SaveToFile();
                Plugin.Log?.LogInfo($"[PersistentShipLayout] Auto-saved {count} custom furniture position(s) to persistent template.");
            }
        }
    }
}
