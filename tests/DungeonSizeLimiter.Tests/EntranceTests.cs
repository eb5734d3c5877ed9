/*
 * Exercises entrance handling. It covers pairing outside and inside teleports after generation or
 * on first use, skipping door locks near an entrance, the creak clip, hiding mismatch tips, and
 * the scan-triggered trail to an entrance. Door gives each teleport an AudioSource, because the
 * creak path plays through it. Inside doors sit at y = -150, below the outside ones.
 */
using System.Reflection;
using DungeonSizeLimiter.Radar;
using TMPro;
using UnityEngine;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class EntranceTests
    {
        private readonly PluginFixture f;
        public EntranceTests(PluginFixture fixture) { f = fixture; }

        private static EntranceTeleport Door(string name, bool outside, int id, Vector3 pos)
        {
            var door = World.Spawn<EntranceTeleport>(name);
            door.isEntranceToBuilding = outside;
            door.entranceId = id;
            door.transform.position = pos;
            door.entrancePointAudio = door.gameObject.AddComponent<AudioSource>();
            return door;
        }

        [Fact]
        public void Reconciler_PairsTheMainDoors_AndRenumbersAndPairsFireExits_AfterGeneration()
        {
            using var world = new World();
            var outMain = Door("EntranceTeleportA", true, 0, new Vector3(0, 0, 0));
            var outFire = Door("FireExitOutside", true, 3, new Vector3(60, 0, 0));
            var inMain = Door("EntranceTeleportA(Clone)", false, 0, new Vector3(0, -150, 0));
            var inFire = Door("FireExitInside", false, 7, new Vector3(50, -150, 0));

            // The main pair shares id 0. The fire exits start with mismatched ids 3 and 7, and
            // both must end at 1, paired with each other.
            world.Manager.FinishGeneratingNewLevelClientRpc();

            Assert.Same(inMain, outMain.exitScript);
            Assert.Same(outMain, inMain.exitScript);
            Assert.Equal(1, outFire.entranceId);
            Assert.Equal(1, inFire.entranceId);
            Assert.Same(inFire, outFire.exitScript);
            Assert.Same(outFire, inFire.exitScript);
        }

        [Fact]
        public void TeleportingThroughAnUnpairedDoor_PairsItFirst()
        {
            using var world = new World();
            var outside = Door("Door", true, 0, new Vector3(10, 0, 0));
            var inside = Door("Inside", false, 0, new Vector3(10, -150, 0));

            // No exitScript is set beforehand. The teleport must pair the door with the inside
            // door of the same id, move the player there and mark the player inside.
            outside.TeleportPlayer();

            Assert.Same(inside, outside.exitScript);
            Assert.Equal(inside.transform.position, world.Local.transform.position);
            Assert.True(world.Local.isInsideFactory);
        }

        [Fact]
        public void LockDoor_NearAnEntranceDoesNothing_AndLocksFarAway()
        {
            using var world = new World();
            Door("Inside", false, 0, new Vector3(0, -150, 0));
            var near = World.Spawn<DoorLock>("NearDoor");
            near.transform.position = new Vector3(3, -150, 0);
            var far = World.Spawn<DoorLock>("FarDoor");
            far.transform.position = new Vector3(30, -150, 0);

            // The near door is 3 units from the inside entrance and stays unlocked. The far one,
            // 30 units away, locks.
            near.LockDoor(30f);
            far.LockDoor(30f);

            Assert.False(near.isLocked);
            Assert.True(far.isLocked);
        }

        [Fact]
        public void DoorCreak_PlaysAClip_FromAShortList()
        {
            using var world = new World();
            // The list holds a single clip, so any pick must return it.
            var clip = AudioClip.Create("creak", 10, 1, 44100, false);
            world.Round.creakOpenDoorMetal = new[] { clip };
            var door = Door("Door", true, 0, Vector3.zero);

            door.PlayCreakSFX();

            Assert.Same(clip, door.entrancePointAudio.clip);
            Assert.True(door.entrancePointAudio.isPlaying);
        }

        [Fact]
        public void EntranceMismatchTips_AreNotShown_OtherTipsAre()
        {
            using var world = new World();
            world.Hud.tipsPanelHeader = world.Hud.gameObject.AddComponent<TextMeshProUGUI>();
            world.Hud.tipsPanelBody = world.Hud.gameObject.AddComponent<TextMeshProUGUI>();

            // A tip with this key is dropped, so the body text stays empty.
            world.Hud.DisplayTip("???", "Entrance blocked: teleport mismatch", true, true, "LP_ETBAD");
            Assert.Equal("", world.Hud.tipsPanelBody.text);

            world.Hud.DisplayTip("Scrap", "Bring scrap to the ship", false, false, "LC_ScrapTip");
            Assert.Equal("Bring scrap to the ship", world.Hud.tipsPanelBody.text);
        }

        private static void Scan(World world)
        {
            // Sets the private ping timer to 0.3 as if a scan had started, then steps once so the
            // scan is handled.
            typeof(HUDManager).GetField("playerPingingScan", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(world.Hud, 0.3f);
            EngineLoop.Step();
        }

        [Fact]
        public void EntranceRadar_ScanOutside_DrawsATrailToTheEntrance_ShowsItsNode_AndEnds()
        {
            using var world = new World();
            world.Round.StartGame();
            var main = Door("Main", true, 0, new Vector3(30, 0, 0));
            var fire = Door("Fire", true, 1, new Vector3(-8, 0, 0));
            world.Local.transform.position = new Vector3(0, 0, 0);

            Scan(world);
            PulseTrailRenderer radar = PulseTrailRenderer.Instance;
            Assert.True(radar.IsPulsing);
            LineRenderer trail = radar.GetComponentInChildren<LineRenderer>();
            // The trail runs from the player at the origin to the main door at x = 30, each point
            // raised 0.25. The label reports the 30 m distance.
            Assert.Equal(new Vector3(0, 0.25f, 0), trail.GetPosition(0));
            Assert.Equal(new Vector3(30, 0.25f, 0), trail.GetPosition(trail.positionCount - 1));
            Assert.Equal(0.24f, trail.startWidth, 3);
            Assert.Equal(Configuration.TrailColor, trail.startColor);
            Assert.Contains(GUI.LabelsThisFrame, l => l.Contains("MAIN ENTRANCE") && l.Contains("30 m"));

            // The entrance scan node is reported visible while pulsing.
            MethodInfo notVisible = typeof(HUDManager).GetMethod("NodeIsNotVisible", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.False((bool)notVisible.Invoke(world.Hud, new object[] { EntranceManager.ActiveScanNode, 0 }));

            // 2.6 seconds of engine time ends the pulse.
            EngineLoop.Run(2.6f);
            Assert.False(radar.IsPulsing);

            // Nearest mode picks the fire exit, 8 units away, over the main door at 30. The
            // finally block restores the default mode.
            Configuration.TargetMode.Value = "NearestEntrance";
            try
            {
                Scan(world);
                Assert.Equal(new Vector3(-8, 0.25f, 0), trail.GetPosition(trail.positionCount - 1));
                Assert.Contains(GUI.LabelsThisFrame, l => l.Contains("FIRE EXIT"));
            }
            finally
            {
                Configuration.TargetMode.Value = "MainEntrance";
            }

            // Leaving the ship stops the pulse and disables the trail.
            world.Round.ShipLeave();
            Assert.False(radar.IsPulsing);
            Assert.False(trail.enabled);
        }
    }
}
