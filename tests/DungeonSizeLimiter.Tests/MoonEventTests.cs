/*
 * Tests the moon events a landing may start. On the host, finishing level generation rolls a
 * seed-driven chance. A passing roll sets MoonEventManager.CurrentEvent, shows its name on the HUD
 * and sends a DSL_MOON_EVENT:id chat message. A non-host peer starts the event from that chat
 * message, and ShipLeave ends the event.
 */
using DungeonSizeLimiter.Events;
using TMPro;
using UnityEngine;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class MoonEventTests
    {
        private readonly PluginFixture f;
        public MoonEventTests(PluginFixture fixture) { f = fixture; }

        /// <summary>
        /// Scans seeds upward from `from` for the first whose System.Random(seed + 7493) first draw
        /// is at or under 0.65 (under true) or above it. The test relies on this matching the
        /// landing roll at the default trigger chance.
        /// </summary>
        private static int SeedWithRoll(bool under, int from)
        {
            for (int seed = from; ; seed++)
                if ((new System.Random(seed + 7493).NextDouble() <= 0.65) == under) return seed;
        }

        /// <summary>
        /// Sets the round seed and finishes generation, returning whatever event the landing
        /// produced.
        /// </summary>
        private static MoonEvent Land(World world, int seed)
        {
            world.Round.randomMapSeed = seed;
            world.Manager.FinishGeneratingLevel();
            return MoonEventManager.CurrentEvent;
        }

        [Fact]
        public void Landing_RollsTheSeedsEvent_ShowsItsPopup_AndSendsIt()
        {
            using var world = new World();
            ChatRecorder.Install();
            world.Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            world.Round.currentLevel.PlanetName = "Vow";
            world.Hud.globalNotificationText = world.Hud.gameObject.AddComponent<TextMeshProUGUI>();
            int seed = SeedWithRoll(true, 1000);

            MoonEvent first = Land(world, seed);
            Assert.NotNull(first);
            Assert.Contains(first.EventName.ToUpperInvariant(), world.Hud.globalNotificationText.text);
            Assert.Contains($"DSL_MOON_EVENT:{first.EventId}", ChatRecorder.Sent);

            Assert.Null(Land(world, SeedWithRoll(false, 1000)));
            // Landing again on the same seed yields the very same event instance, so the choice
            // depends only on the seed.
            Assert.Same(first, Land(world, seed));

            Configuration.MoonEventTriggerChance.Value = 0f;
            try
            {
                // A zero trigger chance yields no event even on a seed that would otherwise roll.
                Assert.Null(Land(world, seed + 1));
            }
            finally
            {
                Configuration.MoonEventTriggerChance.Value = 0.65f;
            }
            // Ends the event so CurrentEvent does not carry into the next test.
            world.Round.ShipLeave();
        }

        [Fact]
        public void APeer_StartsTheSentEvent_OutOfChat_AndTemporalDilationLastsUntilShipLeave()
        {
            using var world = new World(host: false);
            // An unknown id is ignored and starts nothing.
            world.Hud.AddChatMessage("DSL_MOON_EVENT:99");
            Assert.Null(MoonEventManager.CurrentEvent);

            world.Hud.AddChatMessage("DSL_MOON_EVENT:25");
            Assert.IsType<TemporalDilationEvent>(MoonEventManager.CurrentEvent);
            Assert.Equal(0.5f, world.Clock.globalTimeSpeedMultiplier);
            // The event message is consumed and never shows in chat history.
            Assert.Empty(world.Hud.ChatMessageHistory);

            world.Round.ShipLeave();
            Assert.Null(MoonEventManager.CurrentEvent);
            Assert.Equal(1f, world.Clock.globalTimeSpeedMultiplier);
        }
    }
}
