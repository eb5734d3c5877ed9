/*
 * Tests the host-rolled quota deadline and the scrap kept after a team wipe. SetNewProfitQuota
 * picks a day count from the configured range and sets the time to the deadline. A client
 * receiving the sync RPC gets the host's count. DespawnPropsAtEndOfRound keeps ship scrap on a
 * wipe unless firing or the option says otherwise. Configuration changes are restored in finally
 * blocks for the shared collection.
 */
using UnityEngine;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class QuotaAndScrapTests
    {
        private readonly PluginFixture f;
        public QuotaAndScrapTests(PluginFixture fixture) { f = fixture; }

        [Fact]
        public void QuotaDays_AreRolledInRange_Clamped_AndEveryPeerGetsTheHostsNumber()
        {
            using var world = new World();
            TimeOfDay host = world.Clock;
            host.SetNewProfitQuota();
            Assert.InRange(host.daysUntilDeadline, 3, 7);
            // The time to the deadline equals one day's totalTime times the rolled day count.
            Assert.Equal(host.totalTime * host.daysUntilDeadline, host.timeUntilDeadline);

            TimeOfDay client = new GameObject("ClientTimeOfDay").AddComponent<TimeOfDay>();
            // The client rolls nothing itself, yet ends with the host's day count after the RPC.
            client.SyncNewProfitQuotaClientRpc(host.profitQuota, host.timesFulfilledQuota);
            Assert.Equal(host.daysUntilDeadline, client.daysUntilDeadline);

            Configuration.MinQuotaDays.Value = 10;
            Configuration.MaxQuotaDays.Value = 5;
            try
            {
                host.SetNewProfitQuota();
                // With the minimum (10) above the maximum (5), the minimum wins.
                Assert.Equal(10, host.daysUntilDeadline);

                Configuration.EnableDynamicQuotaDays.Value = false;
                host.quotaVariables.deadlineDaysAmount = 4;
                host.SetNewProfitQuota();
                // Dynamic days off falls back to the quota variables' fixed deadline of 4.
                Assert.Equal(4, host.daysUntilDeadline);
            }
            finally
            {
                Configuration.MinQuotaDays.Value = 3;
                Configuration.MaxQuotaDays.Value = 7;
                Configuration.EnableDynamicQuotaDays.Value = true;
            }
        }

        /// <summary>
        /// Spawns a scrap item, marking it both in the ship room and in the elevator when inShip is
        /// true.
        /// </summary>
        private static GrabbableObject Scrap(Item type, bool inShip)
        {
            var item = World.Spawn<GrabbableObject>(type.itemName);
            item.itemProperties = type;
            item.isInShipRoom = inShip;
            item.isInElevator = inShip;
            return item;
        }

        [Fact]
        public void TeamWipe_KeepsShipScrap_LosesOutsideScrap_AndFiringLosesAll()
        {
            using var world = new World();
            var gold = ScriptableObject.CreateInstance<Item>();
            gold.itemName = "Gold bar";
            gold.isScrap = true;
            GrabbableObject kept = Scrap(gold, true), lost = Scrap(gold, false);
            world.Round.allPlayersDead = true;

            world.Manager.DespawnPropsAtEndOfRound();
            Assert.True(kept != null);
            Assert.True(kept.scrapPersistedThroughRounds);
            Assert.Same(gold, kept.itemProperties);
            Assert.True(gold.isScrap);
            // Scrap outside the ship is lost on a wipe.
            Assert.True(lost == null);

            // Passing true here removes the kept ship scrap as well, matching the test's firing
            // case.
            world.Manager.DespawnPropsAtEndOfRound(true);
            Assert.True(kept == null);

            Configuration.PreserveShipScrapOnSquadWipe.Value = false;
            try
            {
                GrabbableObject shipScrap = Scrap(gold, true);
                world.Manager.DespawnPropsAtEndOfRound();
                // With preservation off, even scrap in the ship is lost on a wipe.
                Assert.True(shipScrap == null);
            }
            finally
            {
                Configuration.PreserveShipScrapOnSquadWipe.Value = true;
            }
        }
    }
}
