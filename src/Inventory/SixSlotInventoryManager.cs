using System;
using BepInEx;
using BepInEx.Logging;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using Unity.Netcode.Components;
using System.Runtime.CompilerServices;

namespace DungeonSizeLimiter.Inventory
{
    /// <summary>
    /// Helper class to dynamically extend the HUD hotbar slot UI up to 6 slots and center the frames.
    /// </summary>
    public static class SixSlotInventoryManager
    {
        /// <summary>
        /// Static, so each heartbeat is logged once per game session, not once per player or HUD.
        /// </summary>
        private static bool hudHeartbeatLogged = false;
        private static bool playerHeartbeatLogged = false;

        /// <summary>
        /// Ensures a player has 6 item slots allocated.
        /// </summary>
        public static void EnsurePlayerSlots(PlayerControllerB player)
        {
            if (player == null || !Configuration.SixInventorySlots.Value) return;

            // Only grows the array; a player with six or more slots is left untouched, so repeated
            // calls change nothing.
            if (player.ItemSlots == null || player.ItemSlots.Length < 6)
            {
                GrabbableObject[] newSlots = new GrabbableObject[6];
                if (player.ItemSlots != null)
                {
                    // Existing items keep their slot indices; the added slots start empty (null).
                    Array.Copy(player.ItemSlots, newSlots, Math.Min(player.ItemSlots.Length, 6));
                }
                player.ItemSlots = newSlots;
                if (!playerHeartbeatLogged)
                {
                    playerHeartbeatLogged = true;
                    Plugin.Log?.LogInfo($"[6SlotInventory] Heartbeat: Allocated 6 ItemSlots for player {player.playerUsername ?? player.name}.");
                }
            }
        }

        /// <summary>
        /// Dynamically duplicates the HUD hotbar slot UI elements and shifts them left to be centered.
        /// </summary>
        public static void ExtendHUDHotbar(HUDManager hud)
        {
            if (hud == null || !Configuration.SixInventorySlots.Value) return;
            if (hud.itemSlotIconFrames == null || hud.itemSlotIcons == null) return;

            // Only extend if not already 6 or more
            if (hud.itemSlotIconFrames.Length >= 6) return;

            try
            {
                Image[] oldFrames = hud.itemSlotIconFrames;
                Image[] oldIcons = hud.itemSlotIcons;

                // Index 3 is cloned and four entries are copied below, so fewer than four would
                // throw.
                if (oldFrames.Length < 4 || oldIcons.Length < 4) return;

                // Calculate spacing between hotbar slots (usually 50f)
                Vector3 offset = oldFrames[1].transform.localPosition - oldFrames[0].transform.localPosition;
                // Falls back to a 50-unit x spacing when slots 0 and 1 sit at the same spot;
                // otherwise both clones would stack on slot 3.
                if (offset.sqrMagnitude < 0.001f)
                {
                    offset = new Vector3(50f, 0f, 0f);
                }

                Transform parent = oldFrames[0].transform.parent;

                // Duplicating Slot 4 (index 3)
                GameObject slot4Obj = UnityEngine.Object.Instantiate(oldFrames[3].gameObject, parent, false);
                slot4Obj.name = "Slot4";
                slot4Obj.transform.localPosition = oldFrames[3].transform.localPosition + offset;

                GameObject slot5Obj = UnityEngine.Object.Instantiate(oldFrames[3].gameObject, parent, false);
                slot5Obj.name = "Slot5";
                slot5Obj.transform.localPosition = oldFrames[3].transform.localPosition + offset * 2f;

                // Shift all six slots left by one full offset so the row stays centered
                // Example with 50 spacing and the four slots centered at -75, -25, 25, 75: the
                // clones land at 125 and 175, and shifting all six by 50 gives -125 to 125,
                // centered again.
                for (int i = 0; i < 4; i++)
                {
                    if (oldFrames[i] != null)
                    {
                        oldFrames[i].transform.localPosition -= offset;
                    }
                }

                // The clones were placed from slot 3's position before the shift, so they need the
                // same shift.
                slot4Obj.transform.localPosition -= offset;
                slot5Obj.transform.localPosition -= offset;

                // Reset icon sprites of duplicated slots to null
                Image slot4Frame = slot4Obj.GetComponent<Image>();
                // Find actual icon child if Image is on root frame
                Image[] childImages4 = slot4Obj.GetComponentsInChildren<Image>(true);
                // GetComponentsInChildren includes the root's own Image (the frame), so the first
                // other Image is taken as the icon; it stays null if there is none.
                Image slot4Icon = null;
                for (int i = 0; i < childImages4.Length; i++)
                {
                    if (childImages4[i] != slot4Frame) { slot4Icon = childImages4[i]; break; }
                }

                Image slot5Frame = slot5Obj.GetComponent<Image>();
                Image[] childImages5 = slot5Obj.GetComponentsInChildren<Image>(true);
                Image slot5Icon = null;
                for (int i = 0; i < childImages5.Length; i++)
                {
                    if (childImages5[i] != slot5Frame) { slot5Icon = childImages5[i]; break; }
                }

                // Clears the sprite copied from slot 3 so the new slots don't show its item until
                // filled.
                if (slot4Icon != null)
                {
                    slot4Icon.enabled = false;
                    slot4Icon.sprite = null;
                }
                if (slot5Icon != null)
                {
                    slot5Icon.enabled = false;
                    slot5Icon.sprite = null;
                }

                // Create new arrays and append references
                Image[] newFrames = new Image[6];
                Image[] newIcons = new Image[6];

                Array.Copy(oldFrames, newFrames, 4);
                Array.Copy(oldIcons, newIcons, 4);

                // Indices 4 and 5 get the clone's root Image as frame and its first child Image as
                // icon.
                newFrames[4] = slot4Frame;
                newFrames[5] = slot5Frame;

                newIcons[4] = slot4Icon;
                newIcons[5] = slot5Icon;

                // The HUD arrays are swapped only after every clone is set up, so an exception
                // earlier leaves them at their old length.
                hud.itemSlotIconFrames = newFrames;
                hud.itemSlotIcons = newIcons;

                if (!hudHeartbeatLogged)
                {
                    hudHeartbeatLogged = true;
                    Plugin.Log?.LogInfo("[6SlotInventory] Diagnostic Heartbeat: Successfully expanded HUD hotbar to 6 slots and centered UI.");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown.
                Plugin.Log?.LogError($"[6SlotInventory] Failed to extend HUD hotbar: {ex}");
            }
        }
    }
}
