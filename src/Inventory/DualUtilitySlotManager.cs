using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using GameNetcodeStuff;
using TMPro;

namespace DungeonSizeLimiter.Inventory
{
    /// <summary>
    /// Manages the state, extension, and UI visuals of the custom utility slot 51.
    /// </summary>
    public static class DualUtilitySlotManager
    {
        /// <summary>
        /// Holds the item in the second utility slot for one player.
        /// </summary>
        public class SlotData
        {
            public GrabbableObject ItemOnlySlot2;
        }

        /// <summary>
        /// ConditionalWeakTable doesn't keep a player alive; its entry goes away when the player
        /// object is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerControllerB, SlotData> PlayerSlots = new ConditionalWeakTable<PlayerControllerB, SlotData>();
        
        // Persistent references to cloned UI elements
        public static GameObject utilitySlot2Obj = null;
        public static Image utilitySlot2IconFrame = null;
        public static Image utilitySlot2Icon = null;
        public static Animator utilitySlot2Animator = null;

        private static bool hudHeartbeatLogged = false;

        /// <summary>
        /// Retrieves the item stored in the player's utility slot 2 (slot 51).
        /// </summary>
        public static GrabbableObject GetSlot2(PlayerControllerB player)
        {
            if (player == null) return null;
            // Players never passed to SetSlot2 have no entry and read as an empty slot.
            if (PlayerSlots.TryGetValue(player, out var data))
            {
                return data.ItemOnlySlot2;
            }
            return null;
        }

        /// <summary>
        /// Sets the slot-51 item for a player and updates its UI icon.
        /// </summary>
        public static void SetSlot2(PlayerControllerB player, GrabbableObject item)
        {
            if (player == null) return;
            SlotData data = PlayerSlots.GetOrCreateValue(player);
            data.ItemOnlySlot2 = item;

            // Update UI for the local player
            if (player.IsOwner)
            {
                if (utilitySlot2Icon != null)
                {
                    // An item without properties or icon clears the slot icon, just as a null item
                    // does.
                    if (item != null && item.itemProperties != null && item.itemProperties.itemIcon != null)
                    {
                        utilitySlot2Icon.sprite = item.itemProperties.itemIcon;
                        utilitySlot2Icon.enabled = true;
                        if (utilitySlot2Animator != null)
                        {
                            // Resetting first clears any trigger still pending so the pickup
                            // animation is set afresh.
                            utilitySlot2Animator.ResetTrigger("GetItem");
                            utilitySlot2Animator.SetTrigger("GetItem");
                        }
                    }
                    else
                    {
                        utilitySlot2Icon.enabled = false;
                        utilitySlot2Icon.sprite = null;
                    }
                }
            }
        }

        /// <summary>
        /// Clones the Slot 1 utility panel in HUD, shifts it to the right, and moves the [TAB] label along.
        /// </summary>
        public static void ExtendUtilitySlotUI(HUDManager hud)
        {
            if (hud == null || hud.itemOnlySlotIconFrame == null) return;
            // Once the clone's frame Image is stored, later calls return without cloning again.
            if (utilitySlot2IconFrame != null) return; // Already extended

            try
            {
                GameObject originalSlot = hud.itemOnlySlotIconFrame.gameObject;
                Transform parent = originalSlot.transform.parent;

                // Clone original utility slot panel
                utilitySlot2Obj = UnityEngine.Object.Instantiate(originalSlot, parent, false);
                utilitySlot2Obj.name = "UtilitySlot2Frame";

                // The clone sits 45 units to the right along local x; the key label moves by the
                // same amount.
                Vector3 shiftRight = new Vector3(45f, 0f, 0f);
                utilitySlot2Obj.transform.localPosition = originalSlot.transform.localPosition + shiftRight;

                // Shift [TAB] label by the same offset
                if (hud.utilitySlotKeyText != null)
                {
                    hud.utilitySlotKeyText.transform.localPosition += shiftRight;
                }

                utilitySlot2IconFrame = utilitySlot2Obj.GetComponent<Image>();
                utilitySlot2Animator = utilitySlot2Obj.GetComponent<Animator>();

                // Locate icon image inside clone and clear sprites
                string originalIconName = hud.itemOnlySlotIcon != null ? hud.itemOnlySlotIcon.gameObject.name : "";
                Transform[] childrenTransforms = utilitySlot2Obj.GetComponentsInChildren<Transform>(true);

                // Unity defers Destroy to the end of the frame, so destroying while walking this
                // array doesn't disturb the loop.
                foreach (Transform t in childrenTransforms)
                {
                    if (t == null || t == utilitySlot2Obj.transform) continue;
                    string nameLower = t.name.ToLower();

                    // If child name matches original icon name, it's the icon we want to keep
                    if (!string.IsNullOrEmpty(originalIconName) && t.gameObject.name == originalIconName)
                    {
                        utilitySlot2Icon = t.GetComponent<Image>();
                        continue;
                    }

                    // If child is a non-essential decorative sprite (like badge, wrench, toolbox), destroy it
                    if (nameLower.Contains("wrench") || nameLower.Contains("badge") || nameLower.Contains("tool") || nameLower.Contains("gear") ||
                       (nameLower.Contains("icon") && !string.IsNullOrEmpty(originalIconName) && t.gameObject.name != originalIconName))
                    {
                        // Matches are substrings of the lowercased name, so any child containing
                        // "tool" or "icon" (other than the kept icon) is removed with its own
                        // children.
                        UnityEngine.Object.Destroy(t.gameObject);
                    }
                }

                // Second fallback: if still not found, get any Image component that is not the frame
                if (utilitySlot2Icon == null)
                {
                    // The root frame Image is returned here too, hence the comparison.
                    Image[] images = utilitySlot2Obj.GetComponentsInChildren<Image>(true);
                    for (int i = 0; i < images.Length; i++)
                    {
                        if (images[i] != utilitySlot2IconFrame)
                        {
                            utilitySlot2Icon = images[i];
                            break;
                        }
                    }
                }

                // The icon starts hidden; SetSlot2 shows it when an item is stored.
                if (utilitySlot2Icon != null)
                {
                    utilitySlot2Icon.enabled = false;
                    utilitySlot2Icon.sprite = null;
                }

                if (!hudHeartbeatLogged)
                {
                    hudHeartbeatLogged = true;
                    Plugin.Log?.LogInfo("[DualUtilitySlot] Diagnostic Heartbeat: Successfully created clean second utility slot UI (Slot 51) and shifted [TAB] label.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[DualUtilitySlot] Failed to extend utility slot UI: {ex}");
            }
        }

        /// <summary>
        /// Updates the visual hover state of the slot backgrounds (Animator boolean "selectedSlot").
        /// </summary>
        public static void UpdateSlotSelectionVisuals(HUDManager hud, int selectedSlot)
        {
            if (hud == null) return;

            // Hotbar slots (Inventory), Slot 50 (Original Utility), Slot 51 (Custom Utility 2)
            if (hud.itemSlotIconFrames != null)
            {
                // Hotbar slots are selected by array index, so with six slots the values 0 to 5
                // highlight them.
                for (int i = 0; i < hud.itemSlotIconFrames.Length; i++)
                {
                    if (hud.itemSlotIconFrames[i] != null)
                    {
                        Animator anim = hud.itemSlotIconFrames[i].GetComponent<Animator>();
                        if (anim != null)
                        {
                            anim.SetBool("selectedSlot", selectedSlot == i);
                        }
                    }
                }
            }

            // Slot 1 (Utility Slot 50)
            if (hud.itemOnlySlotIconFrame != null)
            {
                Animator anim = hud.itemOnlySlotIconFrame.GetComponent<Animator>();
                if (anim != null)
                {
                    // 50 and 51 select the two utility slots; any value outside the hotbar and
                    // these turns every highlight off.
                    anim.SetBool("selectedSlot", selectedSlot == 50);
                }
            }

            // Slot 2 (Custom Utility Slot 51)
            if (utilitySlot2Animator != null)
            {
                utilitySlot2Animator.SetBool("selectedSlot", selectedSlot == 51);
            }
        }
    }
}
