using DungeonSizeLimiter.Ship;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace DungeonSizeLimiter.Patches
{
    // Applies saved ship furniture layout whenever the ship is reset to default
    [HarmonyPatch]
    public static class ShipLayoutPatches
    {
        /// <summary>
        /// Automatically record and save the server-side placement when a player places furniture in the ship.
        /// </summary>
        [HarmonyPatch(typeof(ShipBuildModeManager), "PlaceShipObject")]
        [HarmonyPostfix]
        public static void PlaceShipObject_Postfix(
            Vector3 placementPosition,
            Vector3 placementRotation,
            PlaceableShipObject placeableObject,
            bool placementSFX)
        {
            // Each hook checks the setting first, so with the layout feature off every hook
            // returns early and leaves the game unchanged.
            if (!Configuration.PersistentShipFurnitureLayout.Value) return;

            // Only record on server (or LAN host)
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsHost)
            {
                return;
            }

            if (placeableObject != null)
            {
                // Records only placements whose object exists; a null object is ignored without
                // error.
                PersistentShipLayoutManager.RecordAndSaveObject(placeableObject, placementPosition, placementRotation);
            }
        }

        /// <summary>
        /// Intercept ResetShipObjectToDefaultPosition to preserve saved positions.
        /// Called when gordion storage resets (furniture not in storage gets moved to default).
        /// </summary>
        [HarmonyPatch(typeof(ShipBuildModeManager), "ResetShipObjectToDefaultPosition")]
        [HarmonyPrefix]
        public static bool ResetShipObjectToDefaultPosition_Prefix(ShipBuildModeManager __instance, PlaceableShipObject placeableObject)
        {
            if (!Configuration.PersistentShipFurnitureLayout.Value) return true;

            // Only alter behavior on server
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsHost)
            {
                return true;
            }

            if (placeableObject != null)
            {
                UnlockableItem unlockableItem = null;
                // The bounds check protects the list lookup from an invalid or negative ID. When
                // the check fails, unlockableItem stays null and only the saved-layout lookup
                // decides the outcome.
                if (StartOfRound.Instance != null && StartOfRound.Instance.unlockablesList != null && placeableObject.unlockableID >= 0 && placeableObject.unlockableID < StartOfRound.Instance.unlockablesList.unlockables.Count)
                {
                    unlockableItem = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
                }

                // If it's currently in storage (stored), allow vanilla to process it
                if (unlockableItem != null && unlockableItem.inStorage)
                {
                    // Stored items are left to the game so that a saved position never pulls them
                    // back out of storage.
                    return true;
                }

                // If it has a spawnPrefab so it's meant to respawn from storage, don't force it.
                // Start-of-round vanilla moves it to storage!
                if (unlockableItem != null && unlockableItem.spawnPrefab && !unlockableItem.alreadyUnlocked && !unlockableItem.hasBeenUnlockedByPlayer)
                {
                    // Items that have a spawn prefab and were never unlocked or bought are left to
                    // the game, which moves them to storage at round start.
                    return true;
                }

                // Try to get saved layout
                if (PersistentShipLayoutManager.TryGetSavedLayout(placeableObject, out Vector3 savedPos, out Vector3 savedRot))
                {
                    // Place ship object at saved position (this CAN send RPC to clients)
                    __instance.PlaceShipObject(savedPos, savedRot, placeableObject, false);

                    // Update unlockable placed values if they exist
                    if (unlockableItem != null)
                    {
                        // These fields are also written because the unlockables list keeps its own
                        // copy of the placement. Without this, that copy would still hold the
                        // default position after the object was moved.
                        unlockableItem.placedPosition = savedPos;
                        unlockableItem.placedRotation = savedRot;
                        unlockableItem.hasBeenMoved = true;
                    }
                    
                    Plugin.Log?.LogInfo($"[PersistentShipLayout] Preserved layout for '{PersistentShipLayoutManager.GetItemName(placeableObject)}' during ship reset (prevented snap to default).");
                    // Returning false makes Harmony skip the original method, so the
                    // default-position move never runs for this object. Returning true leaves that
                    // move in place.
                    return false; // Skip vanilla default movement!
                }
            }

            // No saved layout or missing item — allow vanilla (will move to default)
            return true;
        }

        /// <summary>
        /// Apply saved layout after ship furniture has been reset (StartOfRound.ResetShipFurniture).
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ResetShipFurniture")]
        [HarmonyPostfix]
        public static void ResetShipFurniture_Postfix()
        {
            if (!Configuration.PersistentShipFurnitureLayout.Value) return;

            // Only alter behavior on server
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsHost)
            {
                return;
            }

            PersistentShipLayoutManager.ApplySavedLayoutToAllSpawnedObjects();
            // The list values are restored after the layout is applied, so they end up matching
            // the positions just set.
            PersistentShipLayoutManager.RestoreUnlockablesListValues();
        }

        /// <summary>
        /// Apply saved layout after ship has been reset completely (StartOfRound.ResetShip).
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "ResetShip")]
        [HarmonyPostfix]
        public static void ResetShip_Postfix()
        {
            if (!Configuration.PersistentShipFurnitureLayout.Value) return;

            // Only alter behavior on server
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsHost)
            {
                return;
            }

            PersistentShipLayoutManager.ApplySavedLayoutToAllSpawnedObjects();
            PersistentShipLayoutManager.RestoreUnlockablesListValues();
        }

        /// <summary>
        /// Block saving an empty unlockables data map when clients disconnect (preventing layout wipe).
        /// </summary>
        [HarmonyPatch(typeof(GameNetworkManager), "ResetUnlockablesListValues")]
        [HarmonyPostfix]
        public static void ResetUnlockablesListValues_Postfix()
        {
            if (!Configuration.PersistentShipFurnitureLayout.Value) return;

            // This runs when clients join or leave EVEN ON CLIENTS.
            // Do NOT prevent it from running on clients!
            PersistentShipLayoutManager.RestoreUnlockablesListValues();
        }

        /// <summary>
        /// Reapply saved layout after all players finish the ship sequence. 
        /// This runs after movement RPCs are sent so it can safely snap items back into place.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "EndPlayersFiredSequenceClientRpc")]
        [HarmonyPostfix]
        public static void EndPlayersFiredSequenceClientRpc_Postfix()
        {
            if (!Configuration.PersistentShipFurnitureLayout.Value) return;
            // There is no server check here because this is a client RPC, so it also runs on
            // clients. This way each machine snaps its furniture back after the movement RPCs from
            // the fired sequence.
            PersistentShipLayoutManager.ApplySavedLayoutToAllSpawnedObjects();
        }

        /// <summary>
        /// Apply saved layout after unlockables are loaded/spawned (LoadNewGame or autoSave).
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "LoadUnlockables")]
        [HarmonyPostfix]
        public static void LoadUnlockables_Postfix()
        {
            if (!Configuration.PersistentShipFurnitureLayout.Value) return;

            // Only alter behavior on server
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsHost)
            {
                return;
            }

            // Runs once the unlockables have been spawned, so that loaded objects appear at their
            // saved positions rather than their defaults.
            PersistentShipLayoutManager.ApplySavedLayoutToAllSpawnedObjects();
        }

        /// <summary>
        /// Save all ship furniture layout when autosave occurs (e.g. at end of quota day).
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "AutoSaveShipData")]
        [HarmonyPostfix]
        public static void AutoSaveShipData_Postfix()
        {
            if (!Configuration.PersistentShipFurnitureLayout.Value) return;
            // Writes every current furniture position at autosave, not just the ones placed since
            // the last save, so the saved data stays complete.
            PersistentShipLayoutManager.SaveAllCurrentShipFurniture();
        }

        /// <summary>
        /// Reapply saved layout after the ship lands and the space becomes ready.
        /// This runs after ShipBuildModeManager.StoreShipObjectAtPosition() has already
        /// run for each object via ResetShipDecorAndBeginEndofround(), so our snap wins.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "SetShipReadyToLand")]
        [HarmonyPostfix]
        public static void SetShipReadyToLand_Postfix()
        {
            if (!Configuration.PersistentShipFurnitureLayout.Value) return;

            // Only alter behavior on server
            if (NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer && !NetworkManager.Singleton.IsHost)
            {
                return;
            }

            // This is a postfix, so it runs after the game has stored or moved each object during
            // the landing sequence. The saved positions therefore have the final say.
            PersistentShipLayoutManager.ApplySavedLayoutToAllSpawnedObjects();
        }
    }
}
