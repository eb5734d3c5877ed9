/*
 * Drives the local player through ladder, kick, brawl and door scenarios in a World. The tests
 * press real input controls and step the engine loop so the plugin's patches can react as in play.
 * Enemies are spawned below the facility line, and kick events are checked two ways: as chat lines
 * this peer sends, and as chat lines received from another client id. Settings the tests change
 * are set back before the test ends, because the collection shares one fixture.
 */
using DungeonSizeLimiter.Combat;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    [Collection("Plugin")]
    public class CombatTests
    {
        private readonly PluginFixture f;
        public CombatTests(PluginFixture fixture) { f = fixture; }

        /// <summary>
        /// The ladder forbids two-handed items, so a two-handed climb only succeeds through the
        /// plugin's setting.
        /// </summary>
        private static InteractTrigger Ladder(Vector3 pos)
        {
            var ladder = new GameObject("Ladder").AddComponent<InteractTrigger>();
            ladder.isLadder = true;
            ladder.twoHandedItemAllowed = false;
            ladder.transform.position = pos;
            return ladder;
        }

        [Fact]
        public void Ladders_TwoHandedClimb_AutoClimb_AndSpaceJumpOff()
        {
            using var world = new World();
            var p = world.Local;
            var ladder = Ladder(new Vector3(0, 0, 0.6f));
            p.twoHanded = true;

            ladder.Interact(p.transform);
            Assert.True(p.isClimbingLadder);
            ladder.StopSpecialAnimation();
            // With the setting off, the same interaction is refused. It is switched back on so
            // that later tests see the default.
            Configuration.EnableTwoHandedLadders.Value = false;
            ladder.Interact(p.transform);
            Assert.False(p.isClimbingLadder);
            Configuration.EnableTwoHandedLadders.Value = true;

            // Holding forward for just over a second starts a climb with no interaction.
            p.moveInputVector = new Vector2(0, 1);
            EngineLoop.Run(1.1f);
            Assert.True(p.isClimbingLadder);

            Keyboard.current.spaceKey.Press();
            EngineLoop.Step();
            Assert.False(p.isClimbingLadder);
            // Jumping off pushes the player 4.5 units along -z, away from the ladder, which sits
            // at z = 0.6.
            Assert.Equal(new Vector3(0, 0, -4.5f), p.externalForces);
        }

        // Inside the facility (below y = -200), where the outside-enemy time gate leaves enemies alone.
        private static readonly Vector3 Inside = new Vector3(0, -250, 0);

        private static EnemyAI Enemy(Vector3 pos)
        {
            pos += Inside;
            var enemy = World.Spawn<EnemyAI>("Enemy");
            enemy.enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemy.enemyType.enemyName = "Crawler";
            enemy.transform.position = pos;
            return enemy;
        }

        /// <summary>
        /// Press, one step so the press is seen, release, then one second of engine time so the
        /// action can finish.
        /// </summary>
        private static void Click(ButtonControl button)
        {
            button.Press();
            EngineLoop.Step();
            button.Release();
            EngineLoop.Run(1f);
        }

        [Fact]
        public void Kick_DamagesSendsAndKnocksDown_APeerAppliesIt_AndTheSenderIgnoresItsEcho()
        {
            using var world = new World();
            world.Land();
            world.Local.transform.position = Inside;
            ChatRecorder.Install();
            // The enemy is 1.5 units ahead and 1 up, within reach of a kick from the facility
            // origin.
            EnemyAI enemy = Enemy(new Vector3(0, 1, 1.5f));
            EngineLoop.Step();
            // HP is set after the first step, so spawn-time setup cannot overwrite it. The kick
            // should leave 5 minus the configured damage.
            enemy.enemyHP = 5;

            Click(Mouse.current.middleButton);

            Assert.Equal(5 - Configuration.KickDamage.Value, enemy.enemyHP);
            // Sender id 0 is the local client. The enemy's network id follows, then the kick
            // parameters.
            Assert.Contains(ChatRecorder.Sent, m => m.StartsWith($"DSL_KICK_EVENT:0:{enemy.NetworkObjectId}:"));
            EnemyRagdollController ragdoll = enemy.GetComponent<EnemyRagdollController>();
            Assert.True(ragdoll.isKnockedDown);
            // Knocked down again while getting up, it stays down for the whole new stun.
            for (int i = 0; i < 1000 && !ragdoll.isGettingUp; i++) EngineLoop.Step();
            // The loop above waits up to 1000 steps for the get-up phase. Run(5f) then covers the
            // 2.5-second stun plus getting up.
            ragdoll.TriggerKnockdown(Vector3.forward, Configuration.KickKnockbackForce.Value, 2.5f);
            EngineLoop.Run(1f);
            Assert.True(ragdoll.isKnockedDown);
            EngineLoop.Run(5f);
            Assert.False(ragdoll.isKnockedDown);

            EnemyAI other = Enemy(new Vector3(30, 0, 0));
            // A line from client 0 is treated as the local peer's own echo and ignored, so no
            // ragdoll controller is added.
            world.Hud.AddChatMessage($"DSL_KICK_EVENT:0:{other.NetworkObjectId}:0.00:0.00:1.00:8.5:2.5");
            Assert.Null(other.GetComponent<EnemyRagdollController>());
            // From client 7 the event is applied: the enemy is knocked down and its stun timer
            // takes the last field, 2.5.
            world.Hud.AddChatMessage($"DSL_KICK_EVENT:7:{other.NetworkObjectId}:0.00:0.00:1.00:8.5:2.5");
            Assert.True(other.GetComponent<EnemyRagdollController>().isKnockedDown);
            Assert.Equal(2.5f, other.stunNormalizedTimer);
        }

        [Fact]
        public void Brawl_PunchDealsPunchDamage_AndBlocksItemUse()
        {
            using var world = new World();
            world.Land();
            world.Local.transform.position = Inside;
            EnemyAI enemy = Enemy(new Vector3(0, 1, 1.5f));
            EngineLoop.Step();
            enemy.enemyHP = 5;
            var item = World.Spawn<GrabbableObject>("Shovel");
            world.Local.currentlyHeldObjectServer = item;

            // Left Alt toggles brawling on, and the second press below toggles it off.
            Click(Keyboard.current.leftAltKey);
            Assert.True(UnarmedCombatController.Instance.IsBrawling);
            Click(Mouse.current.leftButton);
            // The game's private item-use handler is called directly, to show that brawling keeps
            // the held shovel from being used.
            typeof(GameNetcodeStuff.PlayerControllerB).GetMethod("ActivateItem_performed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(world.Local, new object[] { new InputAction.CallbackContext() });

            Assert.Equal(5 - Configuration.PunchDamage.Value, enemy.enemyHP);
            Assert.False(item.isBeingUsed);
            Click(Keyboard.current.leftAltKey);
            Assert.False(UnarmedCombatController.Instance.IsBrawling);
        }

        [Fact]
        public void Kick_OpensALockedDoor_OneAttemptPerPlayer()
        {
            using var world = new World();
            var door = World.Spawn<DoorLock>("Door");
            door.transform.position = new Vector3(0, 1, 1.5f);
            door.isLocked = true;

            // The door 1.5 units ahead is kicked open and unlocked. After relocking, a second kick
            // by the same player leaves it locked.
            Click(Mouse.current.middleButton);
            Assert.False(door.isLocked);
            Assert.True(door.isDoorOpened);

            door.isLocked = true;
            Click(Mouse.current.middleButton);
            Assert.True(door.isLocked);
        }
    }
}
