/*
 * Tests the six-slot hotbar, the second utility slot and scroll switching on a hand-built HUD.
 * BuildHotbar lays out four frames, each with an Animator and a child icon Image, plus a utility
 * frame, giving the plugin the layout it extends. One engine step then lets it resize the player's
 * and the HUD's arrays. Private player methods are reached by reflection through Invoke.
 */
using System.Reflection;
using DungeonSizeLimiter.Inventory;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class InventoryTests
    {
        private readonly PluginFixture f;
        public InventoryTests(PluginFixture fixture) { f = fixture; }

        /// <summary>
        /// Returns the frame's Image. The icon is the frame's first child, which BuildHotbar reads
        /// back with GetChild(0).
        /// </summary>
        private static Image Frame(Transform parent, string name, float x)
        {
            var frame = new GameObject(name);
            frame.transform.SetParent(parent, false);
            frame.transform.localPosition = new Vector3(x, 0, 0);
            frame.AddComponent<Animator>();
            var icon = new GameObject("Icon");
            icon.transform.SetParent(frame.transform, false);
            icon.AddComponent<Image>();
            return frame.AddComponent<Image>();
        }

        private static void BuildHotbar(HUDManager hud)
        {
            Transform inventory = new GameObject("Inventory").transform;
            hud.itemSlotIconFrames = new Image[4];
            hud.itemSlotIcons = new Image[4];
            for (int i = 0; i < 4; i++)
            {
                // Slots sit at x = -75, -25, 25 and 75, 50 apart. The utility frame is at x = 150.
                hud.itemSlotIconFrames[i] = Frame(inventory, "Slot" + i, -75 + 50 * i);
                hud.itemSlotIcons[i] = hud.itemSlotIconFrames[i].transform.GetChild(0).GetComponent<Image>();
            }
            hud.itemOnlySlotIconFrame = Frame(inventory, "UtilitySlot", 150);
            hud.itemOnlySlotIcon = hud.itemOnlySlotIconFrame.transform.GetChild(0).GetComponent<Image>();
        }

        [Fact]
        public void SixSlots_PlayersAndTheHud_GetSix_AndFourWhenOff()
        {
            using (var world = new World())
            {
                BuildHotbar(world.Hud);
                EngineLoop.Step();
                Assert.Equal(6, world.Local.ItemSlots.Length);
                Assert.Equal(6, world.Hud.itemSlotIconFrames.Length);
                // The sixth frame is asserted at x = 125. The added icons must be new objects, not
                // the fourth slot's Image reused.
                Assert.Equal(new Vector3(125, 0, 0), world.Hud.itemSlotIconFrames[5].transform.localPosition);
                Assert.NotSame(world.Hud.itemSlotIcons[3], world.Hud.itemSlotIcons[4]);
            }

            // With the setting off, the game's four slots stay. The setting is restored in finally
            // so that later tests see six.
            Configuration.SixInventorySlots.Value = false;
            try
            {
                using var world = new World();
                BuildHotbar(world.Hud);
                EngineLoop.Step();
                Assert.Equal(4, world.Local.ItemSlots.Length);
                Assert.Equal(4, world.Hud.itemSlotIconFrames.Length);
            }
            finally
            {
                Configuration.SixInventorySlots.Value = true;
            }
        }

        private static GrabbableObject Utility(string name)
        {
            var item = World.Spawn<GrabbableObject>(name);
            item.itemProperties = ScriptableObject.CreateInstance<Item>();
            item.itemProperties.itemName = name;
            return item;
        }

        private static void Invoke(PlayerControllerB player, string method, params object[] args)
            => typeof(PlayerControllerB).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(player, args);

        [Fact]
        public void SecondUtilitySlot_Fills_Cycles_AndDropsItsOwnItem()
        {
            using var world = new World();
            BuildHotbar(world.Hud);
            EngineLoop.Step();
            PlayerControllerB p = world.Local;
            var walkie = Utility("Walkie");
            var flashlight = Utility("Flashlight");

            // Both grabs go to utility slots. The walkie fills the game's utility slot and the
            // flashlight goes to slot 2, which becomes current with index 51.
            Invoke(p, "GrabObjectClientRpc", true, (NetworkObjectReference)walkie.NetworkObject);
            Invoke(p, "GrabObjectClientRpc", true, (NetworkObjectReference)flashlight.NetworkObject);
            Assert.Same(walkie, p.ItemOnlySlot);
            Assert.Same(flashlight, DualUtilitySlotManager.GetSlot2(p));
            Assert.Equal(51, p.currentItemSlot);
            Assert.True(DualUtilitySlotManager.utilitySlot2Icon != null);

            var tab = new InputAction.CallbackContext();
            // Each press cycles the slot: from 51 to ordinary slot 0, then to utility slot 50,
            // then back to 51. At 51 the flashlight is held and the walkie is pocketed.
            Invoke(p, "UseUtilitySlot_performed", tab);
            Assert.Equal(0, p.currentItemSlot);
            Invoke(p, "UseUtilitySlot_performed", tab);
            Assert.Equal(50, p.currentItemSlot);
            Assert.Same(walkie, p.currentlyHeldObjectServer);
            Invoke(p, "UseUtilitySlot_performed", tab);
            Assert.Equal(51, p.currentItemSlot);
            Assert.Same(flashlight, p.currentlyHeldObjectServer);
            Assert.True(DualUtilitySlotManager.utilitySlot2Animator.GetBool("selectedSlot"));
            // Only the second utility frame's Animator shows as selected.
            Assert.False(world.Hud.itemOnlySlotIconFrame.GetComponent<Animator>().GetBool("selectedSlot"));
            Assert.True(walkie.isPocketed);

            // Dropping empties slot 2 only. The walkie stays in its slot and the index stays at
            // 51.
            p.DiscardHeldObject();
            Assert.False(flashlight.isHeld);
            Assert.Null(DualUtilitySlotManager.GetSlot2(p));
            Assert.Same(walkie, p.ItemOnlySlot);
            Assert.Equal(51, p.currentItemSlot);
        }

        [Fact]
        public void Scroll_SwitchesSlots_WithoutTheGamesCooldown()
        {
            using var world = new World();
            PlayerControllerB p = world.Local;
            p.SwitchToItemSlot(0);
            // Only 0.05 s passes after a switch, so reaching slot 1 shows the scroll is not held
            // back by a cooldown.
            EngineLoop.Run(0.05f);

            Invoke(p, "ScrollMouse_performed", new InputAction.CallbackContext { Value = 1f });

            Assert.Equal(1, p.currentItemSlot);
        }
    }
}
