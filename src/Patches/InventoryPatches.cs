/*
 * Adds a second utility slot, numbered 51, beside the vanilla utility slot 50 by patching player
 * controller and HUD methods with Harmony, while the slot-51 item is kept through
 * DualUtilitySlotManager's GetSlot2/SetSlot2. Pickups are routed to 50 and then 51 in
 * FirstEmptyItemSlot, the utility key cycles 50 → 51 → 0, and SwitchToItemSlot_Prefix performs the
 * whole equip for slot 51 itself. Vanilla methods that only understand slot 50 run under a mask: a
 * prefix sets currentItemSlot to 50 and ItemOnlySlot to the slot-51 item, and a finalizer restores
 * both and drops the slot-2 reference once that item has left. Private game members are reached
 * through reflection handles cached at type initialization.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using DungeonSizeLimiter.Inventory;

namespace DungeonSizeLimiter.Patches
{
    /// <summary>
    /// Marks the class for Harmony's attribute-driven patching; each hook below names its own
    /// target type and method.
    /// </summary>
    [HarmonyPatch]
    public static class InventoryPatches
    {
        // ========================================================================
        // DIAGNOSTIC HEARTBEAT STATICS
        // ========================================================================
        private static bool heartbeatLogged = false;
        /// <summary>
        /// These flags, together with heartbeatLogged, make each diagnostic line print once per
        /// process; nothing in this class resets them.
        /// </summary>
        private static bool switchHeartbeatLogged = false;
        private static bool discardHeartbeatLogged = false;

        // ========================================================================
        // PRIVATE METHOD REFERENCES (Cached via AccessTools)
        // ========================================================================
        private static readonly MethodInfo mSwitchToItemSlot = AccessTools.Method(
            typeof(PlayerControllerB),
            "SwitchToItemSlot",
            new Type[] { typeof(int), typeof(GrabbableObject) }
        );

        /// <summary>
        /// Each handle is resolved once by exact name and parameter list; AccessTools yields null
        /// when nothing matches, and every wrapper below checks for that null and then does nothing
        /// or returns a default.
        /// </summary>
        private static readonly MethodInfo mSetSpecialGrabAnimationBool = AccessTools.Method(
            typeof(PlayerControllerB),
            "SetSpecialGrabAnimationBool",
            new Type[] { typeof(bool), typeof(GrabbableObject) }
        );

        private static readonly MethodInfo mSwitchToSlotServerRpc = AccessTools.Method(
            typeof(PlayerControllerB),
            "SwitchToSlotServerRpc",
            new Type[] { typeof(int) }
        );

        /// <summary>
        /// Ten parameters: the item, two bools, five Vector3 positions and rotations, and two
        /// trailing bools; only DropAllHeldItems_Prefix uses this handle.
        /// </summary>
        private static readonly MethodInfo mDropHeldItem = AccessTools.Method(
            typeof(PlayerControllerB),
            "DropHeldItem",
            new Type[] { typeof(GrabbableObject), typeof(bool), typeof(bool), typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(bool), typeof(bool) }
        );

        /// <summary>
        /// Read by the scroll prefix and zeroed after each slot-51 switch.
        /// </summary>
        private static readonly FieldInfo fTimeSinceSwitchingSlots = AccessTools.Field(
            typeof(PlayerControllerB),
            "timeSinceSwitchingSlots"
        );

        private static readonly FieldInfo fThrowingObject = AccessTools.Field(
            typeof(PlayerControllerB),
            "throwingObject"
        );

        // ========================================================================
        // REFLECTION WRAPPERS (Avoid C# extension syntax mismatch errors)
        // ========================================================================
        private static void InvokeSwitchToItemSlot(PlayerControllerB player, int slot, GrabbableObject item)
        {
            // Silently does nothing when the player or the handle is missing; an exception thrown
            // inside the target arrives wrapped in a TargetInvocationException.
            if (player == null || mSwitchToItemSlot == null) return;
            // Invoking through reflection still runs the Harmony-patched method, so a call with
            // slot 51 re-enters SwitchToItemSlot_Prefix.
            mSwitchToItemSlot.Invoke(player, new object[] { slot, item });
        }

        private static void InvokeSetSpecialGrabAnimationBool(PlayerControllerB player, bool enable, GrabbableObject item)
        {
            if (player == null || mSetSpecialGrabAnimationBool == null) return;
            mSetSpecialGrabAnimationBool.Invoke(player, new object[] { enable, item });
        }

        private static void InvokeSwitchToSlotServerRpc(PlayerControllerB player, int slot)
        {
            if (player == null || mSwitchToSlotServerRpc == null) return;
            mSwitchToSlotServerRpc.Invoke(player, new object[] { slot });
        }

        private static float GetTimeSinceSwitchingSlots(PlayerControllerB player)
        {
            // 1.0 is the fallback for an unreadable timer, which the scroll prefix treats as a
            // switch long past.
            if (player == null || fTimeSinceSwitchingSlots == null) return 1.0f;
            object val = fTimeSinceSwitchingSlots.GetValue(player);
            // The pattern test rejects a null or non-float boxed value instead of throwing on the
            // cast.
            if (val is float f) return f;
            return 1.0f;
        }

        private static void SetTimeSinceSwitchingSlots(PlayerControllerB player, float val)
        {
            if (player == null || fTimeSinceSwitchingSlots == null) return;
            fTimeSinceSwitchingSlots.SetValue(player, val);
        }

        private static bool GetThrowingObject(PlayerControllerB player)
        {
            if (player == null || fThrowingObject == null) return false;
            object val = fThrowingObject.GetValue(player);
            // A missing or non-bool field reads as false, so the utility key is not blocked by an
            // unreadable throw state.
            return val is bool && (bool)val;
        }

        // ========================================================================
        // ATOMIC SLOT MASK HELPERS
        // ========================================================================
        public class SlotSwapState
        {
            /// <summary>
            /// Active stops a second EndMask from restoring stale values; the other fields hold
            /// what BeginMask overwrote.
            /// </summary>
            public bool Active = false;
            public GrabbableObject SavedItemOnlySlot = null;
            public GrabbableObject MaskedItem = null;
            public bool SavedIconEnabled = false;
            public Sprite SavedIconSprite = null;
        }

        /// <summary>
        /// Makes vanilla code that handles slot 50 act on another item: it records the real
        /// ItemOnlySlot and HUD icon, puts maskedItem into ItemOnlySlot and reports slot 50.
        /// Returns null unless the player is on slot 51, and every finalizer skips a null state, so
        /// the mask is never nested on a player already shown as slot 50.
        /// </summary>
        private static SlotSwapState BeginMask(PlayerControllerB player, GrabbableObject maskedItem)
        {
            if (player == null || player.currentItemSlot != 51) return null;

            SlotSwapState state = new SlotSwapState
            {
                Active = true,
                SavedItemOnlySlot = player.ItemOnlySlot,
                MaskedItem = maskedItem
            };

            // Save local UI state so the HUD is NOT erased or flickered by the vanilla native rendering loop
            HUDManager hud = HUDManager.Instance;
            // Only the owning client draws this HUD, so other players' masks leave the icon fields
            // at their defaults.
            if (player.IsOwner && hud != null && hud.itemOnlySlotIcon != null)
            {
                state.SavedIconEnabled = hud.itemOnlySlotIcon.enabled;
                state.SavedIconSprite = hud.itemOnlySlotIcon.sprite;
            }

            // Both fields are swapped together; a masked call that saw slot 50 with the real
            // ItemOnlySlot would act on the vanilla utility item.
            player.ItemOnlySlot = maskedItem;
            player.currentItemSlot = 50;

            return state;
        }

        private static void EndMask(PlayerControllerB player, SlotSwapState state)
        {
            // A null or already-ended state is ignored, so calling this twice is harmless.
            if (player == null || state == null || !state.Active) return;

            player.ItemOnlySlot = state.SavedItemOnlySlot;
            // Slot 51 is written back whatever the masked vanilla call set currentItemSlot to.
            player.currentItemSlot = 51;

            HUDManager hud = HUDManager.Instance;
            if (player.IsOwner && hud != null && hud.itemOnlySlotIcon != null)
            {
                // Undoes any change the masked call made to the slot-50 icon, so the vanilla
                // utility slot keeps showing its own item.
                hud.itemOnlySlotIcon.sprite = state.SavedIconSprite;
                hud.itemOnlySlotIcon.enabled = state.SavedIconEnabled;
            }

            // Clearing Active makes any later EndMask on this state a no-op.
            state.Active = false;
        }

        // ========================================================================
        // HOOKS
        // ========================================================================

        [HarmonyPatch(typeof(PlayerControllerB), "Awake")]
        [HarmonyPostfix]
        public static void PlayerControllerB_Awake_Postfix(PlayerControllerB __instance)
        {
            // Every exception is swallowed so a failure here cannot abort the game's own Awake.
            try
            {
                // The same player is also reached from StartOfRound_Start_Postfix, so this is
                // called more than once per player.
                SixSlotInventoryManager.EnsurePlayerSlots(__instance);
            }
            catch { }
        }

        /// <summary>
        /// Walks every entry of allPlayerScripts, skipping null ones, so each listed player gets
        /// the extra slots.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        public static void StartOfRound_Start_Postfix(StartOfRound __instance)
        {
            try
            {
                if (__instance == null || __instance.allPlayerScripts == null) return;
                for (int i = 0; i < __instance.allPlayerScripts.Length; i++)
                {
                    PlayerControllerB p = __instance.allPlayerScripts[i];
                    if (p != null)
                    {
                        SixSlotInventoryManager.EnsurePlayerSlots(p);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The Awake postfix below makes the same two calls, so both extend methods run twice for
        /// each HUD instance.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "Start")]
        [HarmonyPostfix]
        public static void HUDManager_Start_Postfix(HUDManager __instance)
        {
            try
            {
                SixSlotInventoryManager.ExtendHUDHotbar(__instance);
                DualUtilitySlotManager.ExtendUtilitySlotUI(__instance);
            }
            catch { }
        }

        /// <summary>
        /// Mirrors the Start postfix; whichever runs first finds the HUD earliest.
        /// </summary>
        [HarmonyPatch(typeof(HUDManager), "Awake")]
        [HarmonyPostfix]
        public static void HUDManager_Awake_Postfix(HUDManager __instance)
        {
            try
            {
                SixSlotInventoryManager.ExtendHUDHotbar(__instance);
                DualUtilitySlotManager.ExtendUtilitySlotUI(__instance);
            }
            catch { }
        }

        /// <summary>
        /// Runs before vanilla's scroll handler reads the switch timer, and only for the local
        /// owner.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        [HarmonyPrefix]
        public static void ScrollMouse_performed_Prefix(PlayerControllerB __instance)
        {
            try
            {
                if (__instance != null && __instance.IsOwner)
                {
                    // Example: 0.05 s since the last switch becomes 1.0 before vanilla reads it,
                    // while 0.02 s is left as is, so only scrolls inside 0.04 s keep the short
                    // timer.
                    float sinceSwitch = GetTimeSinceSwitchingSlots(__instance);
                    if (sinceSwitch >= 0.04f)
                    {
                        SetTimeSinceSwitchingSlots(__instance, 1.0f);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Prefix only acts on slot 51; its result replaces vanilla's return value.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "NextItemSlot")]
        [HarmonyPrefix]
        public static bool NextItemSlot_Prefix(PlayerControllerB __instance, bool forward, ref int __result)
        {
            try
            {
                // When on custom Slot 51, bypass vanilla's NextItemSlot.
                // Instead, mouse scroll wheel cleanly cycles back to slot 0 (or last vanilla slot).
                if (__instance != null && __instance.currentItemSlot == 51 && __instance.ItemSlots != null)
                {
                    // Return slot 0 if scrolling forward, or last vanilla slot (ItemSlots.Length - 1) if scrolling backward
                    __result = forward ? 0 : (__instance.ItemSlots.Length - 1);
                    // Example: with a six-element ItemSlots array, scrolling backward from slot 51
                    // yields 5.
                    return false;
                }
            }
            catch { }
            // Any other slot, or an error, lets vanilla compute the next slot.
            return true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "UseUtilitySlot_performed")]
        [HarmonyPrefix]
        public static bool UseUtilitySlot_performed_Prefix(PlayerControllerB __instance)
        {
            // The whole utility-key behaviour is replaced for the local owner; blocked states
            // return false, which also skips vanilla, so the press does nothing.
            try
            {
                // Non-owners and players not under control fall through to vanilla.
                if (__instance == null || !__instance.IsOwner || !__instance.isPlayerControlled) return true;

                if (__instance.quickMenuManager != null && __instance.quickMenuManager.isMenuOpen) return false;
                if (__instance.inSpecialInteractAnimation || GetThrowingObject(__instance) || __instance.isTypingChat || __instance.twoHanded) return false;

                if (__instance.isGrabbingObjectAnimation) return false;

                // Cycle: from 50 go to 51 only if slot 2 holds an item, otherwise to 0; from 51 go
                // to 0; from any other slot go to 50. Example: on slot 2 a press gives 50, a
                // second gives 51 if filled, a third gives 0.
                int current = __instance.currentItemSlot;
                int target;

                if (current == 50)
                {
                    GrabbableObject slot2 = DualUtilitySlotManager.GetSlot2(__instance);
                    target = (slot2 != null) ? 51 : 0;
                }
                else if (current == 51)
                {
                    target = 0;
                }
                else
                {
                    target = 50;
                }

                // Switches locally first (target 51 runs SwitchToItemSlot_Prefix), then tells the
                // server; null means no item is placed into the slot.
                InvokeSwitchToItemSlot(__instance, target, null);
                InvokeSwitchToSlotServerRpc(__instance, target);
                return false;
            }
            catch (Exception ex)
            {
                // On error the press is handed back to vanilla.
                Plugin.Log?.LogWarning($"[InventoryPatches] UseUtilitySlot_performed error: {ex}");
                return true;
            }
        }

        /// <summary>
        /// Slot 51 is equipped entirely here and vanilla never runs for it; every other slot runs
        /// vanilla.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
        [HarmonyPrefix]
        public static bool SwitchToItemSlot_Prefix(PlayerControllerB __instance, int slot, GrabbableObject fillSlotWithItem)
        {
            // This check sits outside the try, so only slot 51 reaches the custom path.
            if (__instance == null || slot != 51) return true;

            try
            {
                // HEARTBEAT: Verify Slot 51 capture executes at runtime (executed only once)
                if (!switchHeartbeatLogged)
                {
                    switchHeartbeatLogged = true;
                    Plugin.Log?.LogInfo($"[InventoryPatches] Diagnostic Heartbeat: SwitchToItemSlot(51) custom equip path executed.");
                }

                // An item passed in is stored as slot 2 before equipping, so a pickup routed to 51
                // lands there.
                if (fillSlotWithItem != null)
                {
                    DualUtilitySlotManager.SetSlot2(__instance, fillSlotWithItem);
                }

                GrabbableObject slot2 = DualUtilitySlotManager.GetSlot2(__instance);
                GrabbableObject currentlyHeld = __instance.currentlyHeldObjectServer;

                // The old held item is pocketed first, then slot 2 is equipped; the two-handed
                // check further down still sees the old item because currentlyHeldObjectServer is
                // only reassigned at the end.
                if (currentlyHeld != null)
                {
                    currentlyHeld.playerHeldBy = __instance;
                    if (__instance.IsOwner)
                    {
                        InvokeSetSpecialGrabAnimationBool(__instance, false, currentlyHeld);
                    }

                    // While PocketItem runs the player looks like slot 50 holding slot2, so
                    // vanilla pocket code works on the utility layout; this also keeps
                    // FlashlightItem_PocketItem_Prefix from masking again, since it requires slot
                    // 51.
                    if (currentlyHeld != slot2)
                    {
                        GrabbableObject savedOnly = __instance.ItemOnlySlot;
                        __instance.currentItemSlot = 50;
                        __instance.ItemOnlySlot = slot2;
                        try
                        {
                            currentlyHeld.PocketItem();
                        }
                        finally
                        {
                            // ItemOnlySlot is restored even if PocketItem throws; currentItemSlot
                            // is not restored here because it is set to 51 just below.
                            __instance.ItemOnlySlot = savedOnly;
                        }
                    }

                    // The pocket trigger is taken from slot2's item properties, not from the item
                    // being put away.
                    if (slot2 != null && slot2.itemProperties != null && !string.IsNullOrEmpty(slot2.itemProperties.pocketAnim))
                    {
                        __instance.playerBodyAnimator?.SetTrigger(slot2.itemProperties.pocketAnim);
                    }
                }

                // Set only after pocketing, so the pocketed item never saw slot 51.
                __instance.currentItemSlot = 51;
                if (__instance.IsOwner)
                {
                    // Vanilla's postfix skips slot 51, so the owner's highlight is updated here.
                    DualUtilitySlotManager.UpdateSlotSelectionVisuals(HUDManager.Instance, 51);
                }

                // Equip path: slot2 becomes the held object and the body animator and two-handed
                // flags follow its item properties.
                if (slot2 != null)
                {
                    slot2.playerHeldBy = __instance;
                    slot2.EquipItem();
                    if (__instance.IsOwner)
                    {
                        InvokeSetSpecialGrabAnimationBool(__instance, true, slot2);
                    }

                    // currentlyHeldObjectServer still refers to the previous item here, so the
                    // two-handed trigger fires if either the old or the new item is two-handed.
                    if (__instance.currentlyHeldObjectServer != null && __instance.playerBodyAnimator != null && slot2.itemProperties != null)
                    {
                        bool currentTwoHanded = (__instance.currentlyHeldObjectServer.itemProperties != null) && __instance.currentlyHeldObjectServer.itemProperties.twoHandedAnimation;
                        if (slot2.itemProperties.twoHandedAnimation || currentTwoHanded)
                        {
                            __instance.playerBodyAnimator.ResetTrigger("SwitchHoldAnimationTwoHanded");
                            __instance.playerBodyAnimator.SetTrigger("SwitchHoldAnimationTwoHanded");
                        }
                        // The plain hold trigger always fires; resetting before setting drops any
                        // pending trigger of the same name.
                        __instance.playerBodyAnimator.ResetTrigger("SwitchHoldAnimation");
                        __instance.playerBodyAnimator.SetTrigger("SwitchHoldAnimation");
                    }

                    if (slot2.itemProperties != null)
                    {
                        __instance.twoHandedAnimation = slot2.itemProperties.twoHandedAnimation;
                        __instance.twoHanded = slot2.itemProperties.twoHanded;
                    }

                    __instance.playerBodyAnimator?.SetBool("GrabValidated", true);
                    __instance.playerBodyAnimator?.SetBool("cancelHolding", false);
                    __instance.isHoldingObject = true;
                    // Assigned last so the checks above could read the previous item.
                    __instance.currentlyHeldObjectServer = slot2;
                }
                else
                {
                    // Empty slot 51: non-owners hide their copy of the held object, and the player
                    // ends up holding nothing, with cancelHolding set.
                    if (!__instance.IsOwner && __instance.heldObjectServerCopy != null)
                    {
                        __instance.heldObjectServerCopy.SetActive(false);
                    }
                    if (__instance.IsOwner)
                    {
                        HUDManager.Instance?.ClearControlTips();
                    }
                    __instance.currentlyHeldObjectServer = null;
                    __instance.currentlyHeldObject = null;
                    __instance.isHoldingObject = false;
                    __instance.twoHanded = false;
                    __instance.playerBodyAnimator?.SetBool("cancelHolding", true);
                }

                if (__instance.IsOwner && HUDManager.Instance != null)
                {
                    HUDManager hud = HUDManager.Instance;

                    // Two-handed state pings the inventory with different timings and shows the
                    // two-handed indicator; otherwise the indicator is hidden.
                    if (__instance.twoHanded)
                    {
                        hud.PingHUDElement(hud.Inventory, 0.1f, 0.13f, 0.13f);
                        if (hud.holdingTwoHandedItem != null)
                        {
                            hud.holdingTwoHandedItem.enabled = true;
                        }
                    }
                    else
                    {
                        hud.PingHUDElement(hud.Inventory, 1.5f, 1.0f, 0.13f);
                        if (hud.holdingTwoHandedItem != null)
                        {
                            hud.holdingTwoHandedItem.enabled = false;
                        }
                    }
                }

                // Zero keeps the next scroll under 0.04 s from having its timer forced to 1.0 by
                // the scroll prefix.
                SetTimeSinceSwitchingSlots(__instance, 0f);
            }
            catch (Exception ex)
            {
                // After an error the player is still left on slot 51 and vanilla is still skipped.
                Plugin.Log?.LogError($"[InventoryPatches] SwitchToItemSlot(51) error: {ex}");
                if (__instance.currentItemSlot != 51)
                {
                    __instance.currentItemSlot = 51;
                }
            }
            return false;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "SwitchToItemSlot")]
        [HarmonyPostfix]
        public static void SwitchToItemSlot_Postfix(PlayerControllerB __instance, int slot)
        {
            // Harmony runs postfixes even when a prefix skipped the original, so slot 51 is
            // excluded here because its prefix already updated the highlight; currentItemSlot is
            // read after the switch.
            try
            {
                if (__instance != null && __instance.IsOwner && slot != 51)
                {
                    DualUtilitySlotManager.UpdateSlotSelectionVisuals(HUDManager.Instance, __instance.currentItemSlot);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(FlashlightItem), "PocketItem")]
        [HarmonyPrefix]
        public static void FlashlightItem_PocketItem_Prefix(PlayerControllerB ___previousPlayerHeldBy, out SlotSwapState __state)
        {
            // The triple-underscore parameter receives the flashlight's private
            // previousPlayerHeldBy field; the mask uses the slot-2 item.
            __state = null;
            try
            {
                if (___previousPlayerHeldBy != null && ___previousPlayerHeldBy.currentItemSlot == 51)
                {
                    __state = BeginMask(___previousPlayerHeldBy, DualUtilitySlotManager.GetSlot2(___previousPlayerHeldBy));
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(FlashlightItem), "PocketItem")]
        [HarmonyFinalizer]
        public static void FlashlightItem_PocketItem_Finalizer(PlayerControllerB ___previousPlayerHeldBy, SlotSwapState __state)
        {
            // A finalizer runs even when PocketItem throws, so the real slot layout is always put
            // back after a mask.
            try
            {
                if (__state != null)
                {
                    EndMask(___previousPlayerHeldBy, __state);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "FirstEmptyItemSlot")]
        [HarmonyPrefix]
        public static bool FirstEmptyItemSlot_Prefix(PlayerControllerB __instance, GrabbableObject attemptingGrab, ref int __result)
        {
            // Placement order: eligible utility items go to 50, then 51; anything else goes to the
            // current slot if it is an empty array index, then the first empty slot, else -1.
            try
            {
                if (__instance == null) return true;

                // HEARTBEAT: Verify dual utility slot routing is powered on
                if (!heartbeatLogged)
                {
                    heartbeatLogged = true;
                    Plugin.Log?.LogInfo($"[InventoryPatches] Diagnostic Heartbeat: Dual utility slot (Slot 50 & 51) pickup router active.");
                }

                // Eligible means not scrap, not two-handed and not barred from the utility slot;
                // ItemOnlySlot is checked first, so 51 only fills once 50 is taken.
                if (attemptingGrab != null && attemptingGrab.itemProperties != null &&
                    !attemptingGrab.itemProperties.isScrap && !attemptingGrab.itemProperties.twoHanded &&
                    !attemptingGrab.itemProperties.disallowUtilitySlot)
                {
                    if (__instance.ItemOnlySlot == null)
                    {
                        __result = 50;
                        return false;
                    }
                    if (DualUtilitySlotManager.GetSlot2(__instance) == null)
                    {
                        __result = 51;
                        return false;
                    }
                }

                if (__instance.ItemSlots != null)
                {
                    // On slot 50 or 51 the index is outside ItemSlots, so the range test fails and
                    // the search falls to the scan.
                    int safeCurrent = __instance.currentItemSlot;
                    if (safeCurrent >= 0 && safeCurrent < __instance.ItemSlots.Length && __instance.ItemSlots[safeCurrent] == null)
                    {
                        __result = safeCurrent;
                        return false;
                    }
                    for (int i = 0; i < __instance.ItemSlots.Length; i++)
                    {
                        if (__instance.ItemSlots[i] == null)
                        {
                            __result = i;
                            return false;
                        }
                    }
                }

                // -1 is returned for a full inventory and vanilla is still skipped.
                __result = -1;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[InventoryPatches] FirstEmptyItemSlot_Prefix error: {ex}");
                // On error vanilla computes the slot instead.
                return true;
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
        [HarmonyPrefix]
        public static void DiscardHeldObject_Prefix(PlayerControllerB __instance, out SlotSwapState __state)
        {
            __state = null;
            try
            {
                // Only the owner, outside a grab animation and actually holding something on slot
                // 51, gets the mask.
                if (__instance == null || __instance.currentItemSlot != 51) return;
                if (!__instance.IsOwner || __instance.isGrabbingObjectAnimation) return;

                if (__instance.currentlyHeldObjectServer == null) return;

                // HEARTBEAT: Log drop discard under mask (executed only once)
                if (!discardHeartbeatLogged)
                {
                    discardHeartbeatLogged = true;
                    Plugin.Log?.LogInfo($"[InventoryPatches] Diagnostic Heartbeat: DiscardHeldObject on Slot 51 masked as Slot 50.");
                }

                // Masking with the held object lets vanilla discard it as if it were the slot-50
                // utility item.
                __state = BeginMask(__instance, __instance.currentlyHeldObjectServer);
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
        [HarmonyFinalizer]
        public static void DiscardHeldObject_Finalizer(PlayerControllerB __instance, SlotSwapState __state)
        {
            try
            {
                // No state means no mask was applied and nothing needs restoring.
                if (__state == null) return;
                EndMask(__instance, __state);

                // Slot 2 is cleared only if it still points at the discarded item; if
                // SetObjectAsNoLongerHeld_Postfix already cleared it, this test fails and nothing
                // changes.
                if (__state.MaskedItem != null && DualUtilitySlotManager.GetSlot2(__instance) == __state.MaskedItem)
                {
                    DualUtilitySlotManager.SetSlot2(__instance, null);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PlaceObjectClientRpc")]
        [HarmonyPrefix]
        public static void PlaceObjectClientRpc_Prefix(PlayerControllerB __instance, out SlotSwapState __state)
        {
            __state = null;
            try
            {
                // Unlike the discard prefix there is no owner check, so every client applies the
                // mask while the RPC runs.
                if (__instance != null && __instance.currentItemSlot == 51)
                {
                    __state = BeginMask(__instance, DualUtilitySlotManager.GetSlot2(__instance));
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "PlaceObjectClientRpc")]
        [HarmonyFinalizer]
        public static void PlaceObjectClientRpc_Finalizer(PlayerControllerB __instance, SlotSwapState __state)
        {
            try
            {
                // Only restores the layout; slot 2 is cleared by SetObjectAsNoLongerHeld_Postfix
                // if that method is called with the placed item.
                if (__state != null) EndMask(__instance, __state);
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DespawnHeldObject")]
        [HarmonyPrefix]
        public static void DespawnHeldObject_Prefix(PlayerControllerB __instance, out SlotSwapState __state)
        {
            __state = null;
            try
            {
                // Same mask as the discard path, without the owner and grab-animation checks.
                if (__instance != null && __instance.currentItemSlot == 51 && __instance.currentlyHeldObjectServer != null)
                {
                    __state = BeginMask(__instance, __instance.currentlyHeldObjectServer);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DespawnHeldObject")]
        [HarmonyFinalizer]
        public static void DespawnHeldObject_Finalizer(PlayerControllerB __instance, SlotSwapState __state)
        {
            try
            {
                if (__state == null) return;
                EndMask(__instance, __state);

                // Drops the slot-2 reference only when it is still the despawned item.
                if (__state.MaskedItem != null && DualUtilitySlotManager.GetSlot2(__instance) == __state.MaskedItem)
                {
                    DualUtilitySlotManager.SetSlot2(__instance, null);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DespawnHeldObjectOnClient")]
        [HarmonyPrefix]
        public static void DespawnHeldObjectOnClient_Prefix(PlayerControllerB __instance, out SlotSwapState __state)
        {
            __state = null;
            try
            {
                // Client-side counterpart of the DespawnHeldObject mask, with the same conditions.
                if (__instance != null && __instance.currentItemSlot == 51 && __instance.currentlyHeldObjectServer != null)
                {
                    __state = BeginMask(__instance, __instance.currentlyHeldObjectServer);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DespawnHeldObjectOnClient")]
        [HarmonyFinalizer]
        public static void DespawnHeldObjectOnClient_Finalizer(PlayerControllerB __instance, SlotSwapState __state)
        {
            try
            {
                if (__state == null) return;
                EndMask(__instance, __state);

                // Same cleanup as DespawnHeldObject_Finalizer.
                if (__state.MaskedItem != null && DualUtilitySlotManager.GetSlot2(__instance) == __state.MaskedItem)
                {
                    DualUtilitySlotManager.SetSlot2(__instance, null);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "SetObjectAsNoLongerHeld")]
        [HarmonyPostfix]
        public static void SetObjectAsNoLongerHeld_Postfix(PlayerControllerB __instance, GrabbableObject dropObject)
        {
            try
            {
                // Catches every path that ends holding the slot-2 item, whatever the current slot
                // is.
                if (__instance != null && dropObject != null && DualUtilitySlotManager.GetSlot2(__instance) == dropObject)
                {
                    DualUtilitySlotManager.SetSlot2(__instance, null);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "SetAllItemsInElevator")]
        [HarmonyPostfix]
        public static void SetAllItemsInElevator_Postfix(PlayerControllerB __instance, bool inShipRoom, bool inElevator)
        {
            try
            {
                // Vanilla updates only its own slots, so the slot-2 item gets the same ship-room
                // and elevator flags here.
                GrabbableObject item = DualUtilitySlotManager.GetSlot2(__instance);
                if (item != null)
                {
                    __instance.SetItemInElevator(inShipRoom, inElevator, item);
                }
            }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DropAllHeldItems")]
        [HarmonyPrefix]
        public static void DropAllHeldItems_Prefix(PlayerControllerB __instance, bool itemsFall, bool disconnecting, Vector3 syncedPlayerPosition, Vector3 syncedHeldObjectPosition, Vector3 syncedHeldObjectRotation, Vector3 syncedPlayerCamPosition, Vector3 syncedPlayerCamRotation)
        {
            try
            {
                // Runs before vanilla, so the slot-2 item is dropped with the same synced
                // positions and rotations as the other items.
                if (__instance == null) return;
                GrabbableObject item = DualUtilitySlotManager.GetSlot2(__instance);
                if (item == null) return;

                // The two trailing bools are passed as false; if the handle is missing the item is
                // not dropped, but slot 2 is still cleared below.
                if (mDropHeldItem != null)
                {
                    mDropHeldItem.Invoke(__instance, new object[] {
                        item, itemsFall, disconnecting,
                        syncedPlayerPosition, syncedHeldObjectPosition, syncedHeldObjectRotation,
                        syncedPlayerCamPosition, syncedPlayerCamRotation,
                        false, false
                    });
                }

                // Moving from 51 to 50 leaves vanilla's drop pass on a slot number it handles.
                DualUtilitySlotManager.SetSlot2(__instance, null);
                if (__instance.currentItemSlot == 51)
                {
                    __instance.currentItemSlot = 50;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and vanilla's drop still runs afterwards.
                Plugin.Log?.LogWarning($"[InventoryPatches] DropAllHeldItems Slot 51 drop error: {ex.Message}");
            }
        }
    }
}
