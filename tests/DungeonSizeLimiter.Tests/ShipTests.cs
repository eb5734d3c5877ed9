/*
 * Tests the plugin's ship features in a simulated game. Furniture layout is saved to a file and
 * restored after ResetShip, even when unlockable IDs shift. Door power holds, drains near an
 * outdoor enemy and opens the doors at zero. Placed furniture and a doorway barrier carve the
 * NavMesh against enemies. In orbit, players are protected from suction, fall damage and death.
 * Quicksand is removed from levels while water stays. Furniture and Door build the smallest set of
 * objects each case needs, on top of a fresh World per test.
 */
using System.IO;
using DungeonSizeLimiter.Ship;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class ShipTests
    {
        private readonly PluginFixture f;
        public ShipTests(PluginFixture fixture) { f = fixture; }

        /// <summary>
        /// Adds an unlocked unlockable with the given name to the end of unlockablesList, creating
        /// the list on the first call. It returns a PlaceableShipObject whose unlockableID is the
        /// new index. Its 2×1×0.5 box collider becomes placeObjectCollider, and the carving test
        /// expects an obstacle of that size.
        /// </summary>
        private static PlaceableShipObject Furniture(World world, string name)
        {
            if (world.Round.unlockablesList == null) world.Round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
            world.Round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = name, spawnPrefab = true, hasBeenUnlockedByPlayer = true });
            var piece = new GameObject(name).AddComponent<PlaceableShipObject>();
            piece.unlockableID = world.Round.unlockablesList.unlockables.Count - 1;
            var box = piece.gameObject.AddComponent<BoxCollider>();
            box.size = new Vector3(2f, 1f, 0.5f);
            piece.placeObjectCollider = box;
            return piece;
        }

        [Fact]
        public void ShipLayout_IsSavedOnPlacement_AndRestoredAfterAReset_AlsoWhenTheIDsMove()
        {
            using var world = new World();
            World.Spawn<ShipBuildModeManager>("ShipBuildModeManager");
            PlaceableShipObject lights = Furniture(world, "Cozy lights");

            // Placing a piece writes the layout file right away. The file holds the piece by name.
            ShipBuildModeManager.Instance.PlaceShipObject(new Vector3(3, 0, 2), new Vector3(0, 90, 0), lights);
            string json = File.ReadAllText(PersistentShipLayoutManager.LayoutFilePath);
            Assert.Contains("Cozy lights", json);

            world.Round.ResetShip();

            Assert.Equal(new Vector3(3, 0, 2), lights.transform.position);
            // The yaw is compared to 2 decimal places, because eulerAngles can come back with
            // float error.
            Assert.Equal(90f, lights.transform.eulerAngles.y, 2);

            // A mod adds an unlockable in front of two saved pieces, so their IDs move by one.
            PlaceableShipObject fern = Furniture(world, "Fern"), desk = Furniture(world, "Desk");
            ShipBuildModeManager.Instance.PlaceShipObject(new Vector3(-2, 0, 4), Vector3.zero, desk);
            ShipBuildModeManager.Instance.PlaceShipObject(new Vector3(5, 0, -1), Vector3.zero, fern);
            PlaceableShipObject lamp = Furniture(world, "Wall lamp");
            var unlockables = world.Round.unlockablesList.unlockables;
            // Before this line the list is [Cozy lights, Fern, Desk, Wall lamp] with IDs 0–3.
            // Inserting element 3 at index 1 gives [lights, lamp, Fern, Desk, lamp], and removing
            // index 4 drops the duplicate. The result is [lights, lamp, Fern, Desk], so Fern and
            // Desk move to IDs 2 and 3.
            unlockables.Insert(1, unlockables[3]);
            unlockables.RemoveAt(4);
            (lamp.unlockableID, fern.unlockableID, desk.unlockableID) = (1, 2, 3);

            // The saved IDs are now out of date, so the restore must still find Fern and Desk at
            // their new IDs. The lamp was never placed and stays at the origin.
            world.Round.ResetShip();

            Assert.Equal(new Vector3(5, 0, -1), fern.transform.position);
            Assert.Equal(new Vector3(-2, 0, 4), desk.transform.position);
            Assert.Equal(Vector3.zero, lamp.transform.position);
        }

        private static HangarShipDoor Door(World world)
        {
            // Lands the ship and places shipDoorNode at (0,0,-5), the point the door's enemy
            // checks measure from.
            world.Land();
            world.Clock.normalizedTimeOfDay = 0.6f;
            world.Round.shipDoorNode = new GameObject("ShipDoorNode").transform;
            world.Round.shipDoorNode.position = new Vector3(0, 0, -5);
            return World.Spawn<HangarShipDoor>("HangarShipDoor");
        }

        [Fact]
        public void DoorPower_HoldsAlone_DrainsNearOutsideEnemies_OpensAtZero_AndResetsOnClose()
        {
            using var world = new World();
            HangarShipDoor door = Door(world);
            world.Round.SetShipDoorsClosed(true);
            // Doors closed for 5 seconds with no enemy around keep full power, 1.
            EngineLoop.Run(5f);
            Assert.Equal(1f, door.doorPower);

            var thumper = World.Spawn<EnemyAI>("Thumper");
            thumper.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            thumper.enemyType.enemyName = "Thumper";
            thumper.isOutside = true;
            thumper.enemyHP = 3;
            // The Thumper is 4 units from the door node, outdoors and alive with 3 HP.
            thumper.transform.position = new Vector3(0, 0, -9);
            EngineLoop.Run(1f);
            // One second next to it drains power to between 0.8 and 0.95.
            Assert.InRange(door.doorPower, 0.8f, 0.95f);

            EngineLoop.Run(8f);
            // After 8 more seconds the power reaches zero and the doors open by themselves.
            Assert.False(world.Round.hangarDoorsClosed);

            world.Round.SetShipDoorsClosed(true);
            // Closing the doors again puts power back to 1.
            Assert.Equal(1f, door.doorPower);
            // The overheat RPC neither overheats the door nor opens it.
            world.Round.SetShipDoorsOverheatServerRpc();
            Assert.False(door.overheated);
            Assert.True(world.Round.hangarDoorsClosed);
        }

        [Fact]
        public void ShipBlocksEnemies_FurnitureCarves_AndTheDoorwayBarrierFollowsTheDoors()
        {
            using var world = new World();
            World.Spawn<ShipBuildModeManager>("ShipBuildModeManager");
            PlaceableShipObject table = Furniture(world, "Table");
            ShipBuildModeManager.Instance.PlaceShipObject(new Vector3(1, 0, 1), Vector3.zero, table);
            // Placing a piece gives it a carving NavMeshObstacle whose size copies the piece's box
            // collider.
            NavMeshObstacle obstacle = table.GetComponent<NavMeshObstacle>();
            Assert.True(obstacle.carving);
            Assert.Equal(new Vector3(2f, 1f, 0.5f), obstacle.size);

            Door(world);
            // The Step creates the barrier under elevatorTransform. Find returns null if it is
            // looked up before that.
            EngineLoop.Step();
            Transform barrier = world.Round.elevatorTransform.Find("DRASAVEL_ShipDoorwayEnemyBarrier");
            world.Round.SetShipDoorsClosed(true);
            EngineLoop.Step();
            // The barrier is active and carving while the doors are closed, and switched off when
            // they open.
            Assert.True(barrier.gameObject.activeSelf);
            Assert.True(barrier.GetComponent<NavMeshObstacle>().carving);
            world.Round.SetShipDoorsClosed(false);
            EngineLoop.Step();
            Assert.False(barrier.gameObject.activeSelf);
        }

        [Fact]
        public void OrbitSafety_NoSuctionFallOrDeath_AndALostPlayerIsPutBack()
        {
            using var world = new World();
            // middleOfShipNode at (1,0.5,1) is where a player is put back. This test never calls
            // Land.
            world.Round.middleOfShipNode = new GameObject("MiddleOfShip").transform;
            world.Round.middleOfShipNode.position = new Vector3(1, 0.5f, 1);
            var p = world.Local;

            world.Round.suckingPlayersOutOfShip = true;
            EngineLoop.Step();
            // One Step clears the suction flag. A direct call to SuckLocalPlayerOutOfShipDoor then
            // adds no force.
            Assert.False(world.Round.suckingPlayersOutOfShip);
            world.Round.SuckLocalPlayerOutOfShipDoor();
            Assert.Equal(Vector3.zero, p.externalForces);

            p.DamagePlayer(60, true, true, CauseOfDeath.Gravity, 0, true);
            // 60 points of gravity damage leave health at 100.
            Assert.Equal(100, p.health);
            p.KillPlayer(Vector3.zero);
            Assert.False(p.isPlayerDead);
            // KillPlayer does not kill the player and moves them to the middle of the ship
            // instead.
            Assert.Equal(new Vector3(1, 0.5f, 1), p.transform.position);

            p.transform.position = new Vector3(0, -40, 0);
            EngineLoop.Step();
            // A player found at y = -40 is put back at the middle of the ship within one Step.
            Assert.Equal(new Vector3(1, 0.5f, 1), p.transform.position);
        }

        [Fact]
        public void Quicksand_IsFilteredFromTheLevel_AndSinksNobody_WhileWaterStays()
        {
            using var world = new World();
            world.Land();
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            // Builds a spawnable outside object whose prefab carries a QuicksandTrigger, marked as
            // water or not.
            SpawnableOutsideObjectWithRarity Hazard(string name, bool water)
            {
                var prefab = new GameObject(name);
                prefab.AddComponent<QuicksandTrigger>().isWater = water;
                var obj = ScriptableObject.CreateInstance<SpawnableOutsideObject>();
                obj.prefabToSpawn = prefab;
                return new SpawnableOutsideObjectWithRarity { spawnableObject = obj };
            }
            SpawnableOutsideObjectWithRarity sand = Hazard("Quicksand", false), water = Hazard("Water", true);
            level.spawnableOutsideObjects = new[] { sand, water };
            world.Manager.currentLevel = level;

            world.Manager.SpawnOutsideHazards();
            // SpawnOutsideHazards leaves only the water entry in the level's list.
            Assert.Equal(new[] { water }, level.spawnableOutsideObjects);

            var pit = new GameObject("QuicksandPit").AddComponent<QuicksandTrigger>();
            pit.OnTriggerStay(world.Local.thisController);
            // A trigger left at its default isWater, false, does not sink the player. One marked
            // as water does.
            Assert.False(pit.sinkingLocalPlayer);
            var pond = new GameObject("Pond").AddComponent<QuicksandTrigger>();
            pond.isWater = true;
            pond.OnTriggerStay(world.Local.thisController);
            Assert.True(pond.sinkingLocalPlayer);
        }
    }
}
