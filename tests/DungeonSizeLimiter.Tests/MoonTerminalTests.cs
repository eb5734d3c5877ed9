/*
 * Covers the plugin's moon-wide and terminal changes. Scrap and monster lists are shared across
 * every moon, with item groups repaired, unless the options are off. Other tests cover terminal
 * route nodes, the moon catalogue and reroute prices, ship decor stock, mouse-wheel scrolling,
 * locker scrap kept on a team wipe and full healing when the ship is ready to land. Helpers create
 * inactive prefabs so nothing runs on its own, and the setup is processed with EngineLoop.Step.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class MoonTerminalTests
    {
        private readonly PluginFixture f;
        public MoonTerminalTests(PluginFixture fixture) { f = fixture; }

        /// <summary>
        /// Creates scrap with a max value of 60 and an inactive prefab; its spawn groups default to
        /// an empty list rather than null.
        /// </summary>
        private static Item Scrap(string name, List<ItemGroup> groups = null)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.itemName = name;
            item.isScrap = true;
            item.maxValue = 60;
            item.spawnPrefab = new GameObject(name);
            item.spawnPrefab.SetActive(false);
            item.spawnPositionTypes = groups ?? new List<ItemGroup>();
            return item;
        }

        /// <summary>
        /// Creates an enemy type flagged as outside or daytime, which decides the list it should
        /// end up in on every moon.
        /// </summary>
        private static EnemyType Monster(string name, bool outside = false, bool daytime = false)
        {
            var type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = name;
            type.isOutsideEnemy = outside;
            type.isDaytimeEnemy = daytime;
            type.enemyPrefab = new GameObject(name);
            type.enemyPrefab.SetActive(false);
            return type;
        }

        [Fact]
        public void AllScrapAndMonstersOnAllMoons_FillEveryMoonsLists_AndRepairItemGroups()
        {
            using var world = new World();
            Item bolt = Scrap("Big bolt"), bell = Scrap("Brass bell");
            EnemyType crawler = Monster("Crawler"), dog = Monster("Eyeless dog", outside: true), bee = Monster("Manticoil", daytime: true);
            SelectableLevel vow = World.Moon("56 Vow", 0), march = World.Moon("61 March", 1);
            vow.spawnableScrap.Add(new SpawnableItemWithRarity(bolt, 40));
            march.spawnableScrap.Add(new SpawnableItemWithRarity(bell, 5));
            vow.Enemies.Add(new SpawnableEnemyWithRarity(crawler, 30));
            march.OutsideEnemies.Add(new SpawnableEnemyWithRarity(dog, 20));
            march.DaytimeEnemies.Add(new SpawnableEnemyWithRarity(bee, 20));
            // Each item and enemy starts on only one moon, so its presence on the other shows the
            // sharing.
            world.Round.levels = new[] { vow, march };

            var general = ScriptableObject.CreateInstance<ItemGroup>();
            general.name = "GeneralItemClass";
            var tabletop = ScriptableObject.CreateInstance<ItemGroup>();
            tabletop.name = "TabletopItems";
            // Holds a null entry so the assert below shows nulls are dropped while the real groups
            // are kept in order.
            Item cup = Scrap("Cup", new List<ItemGroup> { general, tabletop, null });
            // Starts with no spawn groups, so it ends up with the general and tabletop groups too.
            Item bare = Scrap("Bare");
            world.Round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
            world.Round.allItemsList.itemsList.AddRange(new[] { bolt, bell, cup, bare });

            EngineLoop.Step();

            foreach (SelectableLevel moon in world.Round.levels)
            {
                Assert.Contains(moon.spawnableScrap, s => s.spawnableItem == bolt);
                Assert.Contains(moon.spawnableScrap, s => s.spawnableItem == bell);
                // Added entries keep rarities between 1 and 40, the highest native rarity here.
                Assert.All(moon.spawnableScrap, s => Assert.InRange(s.rarity, 1, 40));
                Assert.Contains(moon.Enemies, e => e.enemyType == crawler);
                Assert.Contains(moon.OutsideEnemies, e => e.enemyType == dog);
                Assert.Contains(moon.DaytimeEnemies, e => e.enemyType == bee);
            }
            Assert.Equal(26, march.spawnableScrap.Single(s => s.spawnableItem == bolt).rarity);
            // Bell is native to March, so its own rarity of 5 stays unchanged.
            Assert.Equal(5, march.spawnableScrap.Single(s => s.spawnableItem == bell).rarity);
            Assert.Equal(new[] { general, tabletop }, cup.spawnPositionTypes);
            Assert.Equal(new[] { general, tabletop }, bare.spawnPositionTypes);
        }

        [Fact]
        public void AllScrapOnAllMoons_Off_LeavesTheListsAlone()
        {
            // Both sharing options off; they are restored in finally because Configuration is
            // shared by the collection.
            Configuration.EnableAllScrapOnAllMoons.Value = false;
            Configuration.EnableAllMonstersOnAllMoons.Value = false;
            try
            {
                using var world = new World();
                SelectableLevel vow = World.Moon("56 Vow", 0), march = World.Moon("61 March", 1);
                vow.spawnableScrap.Add(new SpawnableItemWithRarity(Scrap("Big bolt"), 40));
                march.Enemies.Add(new SpawnableEnemyWithRarity(Monster("Crawler"), 30));
                world.Round.levels = new[] { vow, march };
                EngineLoop.Step();
                // March never had scrap and Vow never had enemies, so both lists stay empty.
                Assert.Empty(march.spawnableScrap);
                Assert.Empty(vow.Enemies);
            }
            finally
            {
                Configuration.EnableAllScrapOnAllMoons.Value = true;
                Configuration.EnableAllMonstersOnAllMoons.Value = true;
            }
        }

        /// <summary>
        /// Builds a terminal keyword from its word.
        /// </summary>
        private static TerminalKeyword Word(string word) { var k = ScriptableObject.CreateInstance<TerminalKeyword>(); k.word = word; return k; }

        [Fact]
        public void TerminalRoutes_ConfirmRoutes_TheMoonIsCatalogued_ALockedOneIsNot_AndAZeroPriceIsFilled()
        {
            using var world = new World();
            SelectableLevel rend = World.Moon("85 Rend", 0), dine = World.Moon("7 Dine", 1);
            world.Round.levels = new[] { rend, dine };
            var reroute = ScriptableObject.CreateInstance<TerminalNode>();
            // Reroute to moon index 0, which is Rend, with a zero price that should be filled in.
            reroute.buyRerouteToMoon = 0;
            var echo = ScriptableObject.CreateInstance<TerminalNode>();
            // Confirm starts pointing at the echo node and deny at the reroute, so the asserts can
            // show the two results swapped back.
            var confirm = new CompatibleNoun { noun = Word("confirm"), result = echo };
            var deny = new CompatibleNoun { noun = Word("deny"), result = reroute };
            var moonNode = ScriptableObject.CreateInstance<TerminalNode>();
            moonNode.terminalOptions = new[] { confirm, deny };
            TerminalKeyword route = Word("route");
            var dineReroute = ScriptableObject.CreateInstance<TerminalNode>();
            dineReroute.buyRerouteToMoon = 1;
            var dineNode = ScriptableObject.CreateInstance<TerminalNode>();
            dineNode.terminalOptions = new[] { new CompatibleNoun { noun = Word("confirm"), result = dineReroute } };
            route.compatibleNouns = new[] { new CompatibleNoun { noun = Word("rend"), result = moonNode }, new CompatibleNoun { noun = Word("dine"), result = dineNode } };
            // LethalLevelLoader locks Dine.
            object locked = World.LoaderLevel(dine, true);
            // Advances the engine 2.1 seconds with the locked loader level in place before the
            // terminal exists.
            EngineLoop.Run(2.1f);
            var terminal = World.Spawn<Terminal>("Terminal");
            terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            terminal.terminalNodes.allKeywords = new[] { route };

            try
            {
                EngineLoop.Step();
            }
            finally
            {
                // Removes the locked entry from the static list even if the step throws, so later
                // tests do not see Dine as locked.
                World.LoaderLevels.Remove(locked);
            }
            Assert.DoesNotContain(dine, terminal.moonsCatalogueList);

            Assert.Same(reroute, confirm.result);
            Assert.Same(echo, deny.result);
            Assert.Contains(rend, terminal.moonsCatalogueList);
            // Both the reroute node and the moon's confirm node get a price of 550 in place of
            // zero.
            Assert.Equal(550, reroute.itemCost);
            Assert.Equal(550, moonNode.itemCost);
        }

        [Fact]
        public void ShipDecor_EveryShopUnlockableIsInStock_AndRotationChangesNothing()
        {
            using var world = new World();
            world.Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            var nodes = new List<TerminalNode>();
            for (int i = 0; i < 5; i++)
            {
                var node = ScriptableObject.CreateInstance<TerminalNode>();
                node.shipUnlockableID = i;
                nodes.Add(node);
                // Only the last unlockable is always in stock; the other four should all be
                // offered.
                world.Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Decor" + i, shopSelectionNode = node, alwaysInStock = i == 4 });
            }
            var terminal = World.Spawn<Terminal>("Terminal");
            EngineLoop.Step();
            Assert.Equal(nodes.Take(4), terminal.ShipDecorSelection);

            terminal.RotateShipDecorSelection();
            // Rotation must leave the selection unchanged rather than drawing a new subset.
            Assert.Equal(nodes.Take(4), terminal.ShipDecorSelection);
        }

        [Fact]
        public void MouseWheel_ScrollDeltaIsNormalised_AndSensitivityRaised()
        {
            using var world = new World();
            var scroll = new GameObject("Scroll").AddComponent<ScrollRect>();
            scroll.scrollSensitivity = 40f;
            // A raw wheel delta of 120 on the y axis.
            var data = new PointerEventData(null) { scrollDelta = new Vector2(0, 120f) };

            scroll.OnScroll(data);

            // The delta is reduced to one notch, and sensitivity goes from 40 to 92, which is also
            // recorded as the last scroll amount.
            Assert.Equal(1f, data.scrollDelta.y);
            Assert.Equal(92f, scroll.scrollSensitivity);
            Assert.Equal(92f, scroll.LastScrollAmount);
        }

        [Fact]
        public void LockerScrap_SurvivesATeamWipe_AndCountsAsScrapAgain()
        {
            // Ship scrap preservation is off, so only the closet parent can keep the stored item
            // alive.
            Configuration.PreserveShipScrapOnSquadWipe.Value = false;
            try
            {
                using var world = new World();
                Transform closet = new GameObject("StorageCloset").transform;
                Item cash = Scrap("Cash register");
                var stored = World.Spawn<GrabbableObject>("Cash register");
                stored.itemProperties = cash;
                // Parenting under an object named StorageCloset marks this item as stored in the
                // locker.
                stored.transform.SetParent(closet);
                var onTheFloor = World.Spawn<GrabbableObject>("Cash register");
                onTheFloor.itemProperties = cash;
                onTheFloor.isInShipRoom = true;
                world.Round.allPlayersDead = true;

                world.Manager.DespawnPropsAtEndOfRound();

                Assert.True(stored != null);
                // The loose item in the ship room is destroyed by the wipe; Unity's == reports
                // destroyed objects as null.
                Assert.True(onTheFloor == null);
                Assert.Same(cash, stored.itemProperties);
                Assert.True(cash.isScrap);
                // The kept item keeps its Item data, stays scrap and is flagged as carried over
                // from the round.
                Assert.True(stored.scrapPersistedThroughRounds);
            }
            finally
            {
                Configuration.PreserveShipScrapOnSquadWipe.Value = true;
            }
        }

        [Fact]
        public void ShipReadyToLand_HealsEveryoneToFull()
        {
            using var world = new World();
            PlayerControllerB buddy = world.AddPlayer("Buddy", Vector3.zero);
            buddy.health = 15;
            // Set along with low health, so the test can check the flag is cleared too.
            buddy.criticallyInjured = true;
            world.Local.health = 40;

            // Readying the ship to land restores every player, remote and local, to 100 health.
            world.Round.SetShipReadyToLand();

            Assert.Equal(100, buddy.health);
            Assert.False(buddy.criticallyInjured);
            Assert.Equal(100, world.Local.health);
        }
    }
}
