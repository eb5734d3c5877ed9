using System;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace DungeonSizeLimiter.Inventory
{
    /// <summary>
    /// Centralized manager for the 6-slot inventory extension.
    /// </summary>
    public static class SixSlotInventoryManager
    {
        private static bool hudHeartbeatLogged = false;
        private static bool playerHeartbeatLogged = false;

        /// <summary>
        /// Ensures the player's ItemSlots array has 6 slots.
        /// New slots are padded with null.
        /// </summary>
        public static void EnsurePlayerSlots(PlayerControllerB player)
        {
            // With the setting off, the native slot count is left untouched.
            if (player == null || !Configuration.SixInventorySlots.Value)
                return;

            if (player.ItemSlots == null || player.ItemSlots.Length < 6)
            {
                GrabbableObject[] expandedSlots = new GrabbableObject[6];
                if (player.ItemSlots != null)
                {
                    // Existing items keep their slot indices, and slots 4 and 5 start empty. A
                    // null array becomes six empty slots.
                    Array.Copy(player.ItemSlots, expandedSlots, Math.Min(player.ItemSlots.Length, 6));
                }
                player.ItemSlots = expandedSlots;

                if (!playerHeartbeatLogged)
                {
                    playerHeartbeatLogged = true;
                    Plugin.Log?.LogInfo($"[6SlotInventory] Heartbeat: Allocated 6 ItemSlots for player {player.playerUsername ?? player.name}.");
                }
            }
        }

        /// <summary>
        /// Manually spawns the 5th and 6th slots in the HUD hotbar.
        /// Shifts existing slots to center the 6-slot grid.
        /// </summary>
        public static void ExtendHUDHotbar(HUDManager hud)
        {
            if (hud == null || !Configuration.SixInventorySlots.Value)
                return;

            if (hud.itemSlotIconFrames == null || hud.itemSlotIcons == null)
                return;

            // A hotbar with six or more frames was already extended, so repeat calls return here
            // rather than cloning again and shifting the row twice.
            if (hud.itemSlotIconFrames.Length >= 6)
                return;

            try
            {
                Image[] oldFrames = hud.itemSlotIconFrames;
                Image[] oldIcons = hud.itemSlotIcons;

                // The step, the template and the four-element copies below all index frames 0 to
                // 3, so fewer native slots cannot be handled.
                if (oldFrames.Length < 4 || oldIcons.Length < 4)
                    return;

                // Determine horizontal offset between native slots
                Vector3 offset = oldFrames[1].transform.localPosition - oldFrames[0].transform.localPosition;
                // Coincident first and second frames would give a zero step and stack the new
                // slots on top of each other. The 50-unit fallback spaces them instead.
                if (offset.sqrMagnitude < 0.001f)
                    offset = new Vector3(50f, 0f, 0f);

                Transform parent = oldFrames[0].transform.parent;
                GameObject template = oldFrames[3].gameObject;

                // Both new frames are copies of the fourth native frame, so they inherit its size,
                // sprite and child layout. The copy keeps its local position and is then placed
                // one or two steps further along the row.
                GameObject slot4 = UnityEngine.Object.Instantiate(template, parent, false);
                slot4.name = "Slot4";
                slot4.transform.localPosition = oldFrames[3].transform.localPosition + offset;

                GameObject slot5 = UnityEngine.Object.Instantiate(template, parent, false);
                slot5.name = "Slot5";
                slot5.transform.localPosition = oldFrames[3].transform.localPosition + (offset * 2f);

                // Shift first 4 slots left to center the 6 slots on screen bottom
                Vector3 centerShift = offset * 1f;
                for (int i = 0; i < 4; i++)
                {
                    if (oldFrames[i] != null)
                        oldFrames[i].transform.localPosition -= centerShift;
                }
                slot4.transform.localPosition -= centerShift;
                slot5.transform.localPosition -= centerShift;

                // Deactivate icons by default to ensure empty slots are invisible
                Image icon4 = slot4.GetComponent<Image>();
                Image[] childImages4 = slot4.GetComponentsInChildren<Image>(true);
                Image subIcon4 = null;
                for (int i = 0; i < childImages4.Length; i++)
                {
                    // The first Image that is not the frame itself is treated as the item icon. A
                    // copy with no child Image leaves the icon null, and that null is stored in
                    // the icon array.
                    if (childImages4[i] != icon4) { subIcon4 = childImages4[i]; break; }
                }

                Image icon5 = slot5.GetComponent<Image>();
                Image[] childImages5 = slot5.GetComponentsInChildren<Image>(true);
                Image subIcon5 = null;
                for (int i = 0; i < childImages5.Length; i++)
                {
                    if (childImages5[i] != icon5) { subIcon5 = childImages5[i]; break; }
                }

                // Clearing the cloned sprite stops the new slots from showing whatever item the
                // fourth slot held when it was copied.
                if (subIcon4 != null) { subIcon4.enabled = false; subIcon4.sprite = null; }
                if (subIcon5 != null) { subIcon5.enabled = false; subIcon5.sprite = null; }

                // Expand UI arrays
                Image[] expandedFrames = new Image[6];
                Image[] expandedIcons = new Image[6];

                Array.Copy(oldFrames, expandedFrames, 4);
                Array.Copy(oldIcons, expandedIcons, 4);

                expandedFrames[4] = icon4;
                expandedFrames[5] = icon5;
                expandedIcons[4] = subIcon4;
                expandedIcons[5] = subIcon5;

                hud.itemSlotIconFrames = expandedFrames;
                hud.itemSlotIcons = expandedIcons;

                if (!hudHeartbeatLogged)
                {
                    hudHeartbeatLogged = true;
                    Plugin.Log?.LogInfo("[6SlotInventory] Diagnostic Heartbeat: Successfully expanded HUD hotbar to 6 slots and centered UI.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[6SlotInventory] Failed to extend HUD hotbar: {ex}");
            }
        }
    }
}
