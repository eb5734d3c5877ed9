/*
 * Tests the revive and ghost features in a small simulated game. CPR revives a dead teammate when
 * the player holds Interact near them. A non-host peer applies revive chat messages. After death
 * the ghost camera flies freely. An orb and a name badge show over dead teammates, and their
 * voices come from the ghost's position. Each test builds a fresh World and calls Land, then
 * advances time with EngineLoop.Step or Run while pressing keys or input actions, and checks game
 * fields after that.
 */
using System.Linq;
using Dissonance;
using Dissonance.Integrations.Unity_NFGO;
using DungeonSizeLimiter.Ghost;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DungeonSizeLimiter.Tests
{
    /// <summary>
    /// The "Plugin" collection makes xUnit run these tests one at a time, never in parallel. That
    /// matters because World writes static singletons such as NetworkManager.Singleton and
    /// StartOfRound.Instance.
    /// </summary>
    [Collection("Plugin")]
    public class ReviveAndGhostTests
    {
        private readonly PluginFixture f;
        /// <summary>
        /// xUnit passes the collection's shared PluginFixture into this constructor, so every test
        /// class in the collection gets the same instance.
        /// </summary>
        public ReviveAndGhostTests(PluginFixture fixture) { f = fixture; }

        /// <summary>
        /// Gives the plugin an IngamePlayerSettings with a PlayerInput from which it can look up
        /// the "Interact" action. The test presses and releases the returned action's Control to
        /// simulate holding the key. Each call creates a new GameObject.
        /// </summary>
        private static InputAction Interact()
        {
            var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
            return settings.playerInput.actions.FindAction("Interact");
        }

        [Fact]
        public void Cpr_HoldingInteractRevivesTheTeammateInFront_AndSendsIt_ButLettingGoEarlyDoesNot()
        {
            using var world = new World();
            world.Land();
            ChatRecorder.Install();
            // The prompt needs a TextMeshProUGUI to be written into, and World does not create one
            // for the player.
            world.Local.cursorTip = world.Local.gameObject.AddComponent<TextMeshProUGUI>();
            InputAction interact = Interact();
            PlayerControllerB buddy = world.AddPlayer("Buddy", new Vector3(0, 0, 2));
            // With Local, Buddy and Third, AddPlayer leaves livingPlayers at 3. The later assert
            // that it is 3 again shows the revive restored the count that Buddy's death lowered.
            world.AddPlayer("Third", new Vector3(20, 0, 0));

            EngineLoop.Step();
            // The first Step shows that no prompt appears while Buddy, 2 units ahead at z = 2, is
            // still alive.
            Assert.Equal("", world.Local.cursorTip.text);

            buddy.KillPlayer(Vector3.zero);
            // The body reference is kept before the revive so it can be checked afterwards. `body
            // == null` uses Unity's overloaded equality, which is also true for a destroyed
            // object.
            DeadBodyInfo body = buddy.deadBody;
            EngineLoop.Step();
            Assert.Equal("Hold [E] to Revive Buddy (CPR)", world.Local.cursorTip.text);

            // A 1-second hold released early must leave Buddy dead. This step only tests something
            // when CPRHoldDuration is longer than 1 second.
            interact.Control.Press();
            EngineLoop.Run(1f);
            interact.Control.Release();
            EngineLoop.Step();
            Assert.True(buddy.isPlayerDead);

            interact.Control.Press();
            // Holding for CPRHoldDuration plus 0.1 s completes the revive within one continuous
            // press.
            EngineLoop.Run(Configuration.CPRHoldDuration.Value + 0.1f);
            interact.Control.Release();

            Assert.False(buddy.isPlayerDead);
            Assert.Equal(20, buddy.health);
            // The revived player stands 0.35 above the spot where the body lay, (0,0,2), with 20
            // health.
            Assert.Equal(new Vector3(0, 0.35f, 2), buddy.transform.position);
            Assert.True(body == null);
            Assert.Equal(3, world.Round.livingPlayers);
            // The broadcast is the tag followed by Buddy's client id 1 (he was the second player
            // added), his position in two-decimal form, and the reviver's username "Local".
            Assert.Contains("DSL_REVIVE_EVENT:1:0.00:0.35:2.00:Local", ChatRecorder.Sent);
        }

        [Fact]
        public void ReviveMessage_RevivesTheSamePlayerOnAPeer_AndStaysOutOfChat()
        {
            // host: false sets IsServer and IsHost to false, so this world acts as a client that
            // receives the revive message.
            using var world = new World(host: false);
            world.Land();
            PlayerControllerB buddy = world.AddPlayer("Buddy", new Vector3(5, 0, 5));
            buddy.KillPlayer(Vector3.zero);

            // Client id 1 at (5, 0.35, 5) names Buddy, and the message names "Medic" as the
            // reviver.
            world.Hud.AddChatMessage("DSL_REVIVE_EVENT:1:5.00:0.35:5.00:Medic");

            Assert.False(buddy.isPlayerDead);
            Assert.Equal(new Vector3(5, 0.35f, 5), buddy.transform.position);
            // The revive message is used up and never appears in chat history. The ordinary
            // "hello" message that follows is stored as usual.
            Assert.Empty(world.Hud.ChatMessageHistory);
            world.Hud.AddChatMessage("hello");
            Assert.Equal(new[] { "hello" }, world.Hud.ChatMessageHistory);

            // The local revive shows "REVIVED!" in tipsPanelHeader, which World does not create.
            world.Hud.tipsPanelHeader = world.Hud.gameObject.AddComponent<TextMeshProUGUI>();
            world.Local.KillPlayer(Vector3.zero);
            // Client id 0 is Local, because World adds that player first.
            world.Hud.AddChatMessage("DSL_REVIVE_EVENT:0:0.00:0.35:0.00:Medic");
            Assert.False(world.Local.isPlayerDead);
            Assert.Equal("REVIVED!", world.Hud.tipsPanelHeader.text);
        }

        private static Camera SpectateCamera(World world)
        {
            // Gives StartOfRound a spectate camera that the ghost system can take over, and
            // returns that camera for the test's checks.
            world.Round.spectateCamera = new GameObject("SpectateCamera").AddComponent<Camera>();
            return world.Round.spectateCamera;
        }

        [Fact]
        public void Ghost_FreesTheCameraAboveThePlaceOfDeath_FliesWithTheKeys_AndSyncsItsPosition()
        {
            using var world = new World();
            world.Land();
            world.AddPlayer("Buddy", new Vector3(30, 0, 0));
            Camera spectate = SpectateCamera(world);
            world.Local.transform.position = new Vector3(4, 0, 4);
            world.Local.KillPlayer(Vector3.zero);
            // Moving the body after death shows that the ghost starts 1.2 above the place of
            // death, (4,0,4), not above where the transform ends up.
            world.Local.transform.position = new Vector3(50, 0, 50);

            EngineLoop.Step();
            Assert.Equal(new Vector3(4, 1.2f, 4), spectate.transform.position);
            Assert.True(world.Round.overrideSpectateCamera);

            Keyboard.current.wKey.Press();
            EngineLoop.Run(1f);
            Keyboard.current.wKey.Release();
            // With the camera at its default rotation, holding W for one second should move it
            // about GhostFlySpeed units along +z. The assert allows 5% either way for frame
            // timing.
            Assert.InRange(spectate.transform.position.z, 4 + Configuration.GhostFlySpeed.Value * 0.95f, 4 + Configuration.GhostFlySpeed.Value * 1.05f);
            // serverPlayerPosition follows the ghost to within 0.2 units, and that value is how
            // the ghost's position is synced.
            Assert.True(Vector3.Distance(spectate.transform.position, world.Local.serverPlayerPosition) < 0.2f);

            // E by a door goes through it, and the inside flag follows the side the ghost lands on.
            var outside = World.Spawn<EntranceTeleport>("Outside");
            // Builds a linked pair of entrances. The outside one is marked as the building
            // entrance and placed exactly at the ghost. The inside one is 150 units below, and
            // each one's exitScript points to the other.
            var inside = World.Spawn<EntranceTeleport>("Inside");
            outside.isEntranceToBuilding = true;
            outside.entrancePoint = outside.transform;
            inside.entrancePoint = inside.transform;
            outside.transform.position = spectate.transform.position;
            inside.transform.position = new Vector3(0, -150, 0);
            outside.exitScript = inside;
            inside.exitScript = outside;
            Keyboard.current.eKey.Press();
            EngineLoop.Step();
            Keyboard.current.eKey.Release();
            // The ghost arrives 1 unit above the inside entrance point: (0,-150,0) becomes
            // (0,-149,0).
            Assert.Equal(new Vector3(0, -149, 0), spectate.transform.position);
            Assert.True(world.Local.isInsideFactory);
            // The ghost now sits right by the inside entrance, so a second E press takes it back
            // out and clears isInsideFactory.
            Keyboard.current.eKey.Press();
            EngineLoop.Step();
            Assert.False(world.Local.isInsideFactory);

            // Q ends ghost flight and gives the spectate camera back to the game.
            Keyboard.current.qKey.Press();
            EngineLoop.Step();
            Assert.False(world.Round.overrideSpectateCamera);
        }

        [Fact]
        public void GhostVisuals_AnOrbAndABadgeOverADeadTeammate()
        {
            using var world = new World();
            world.Land();
            PlayerControllerB buddy = world.AddPlayer("Buddy", new Vector3(0, 0, 10));
            buddy.KillPlayer(Vector3.zero);
            // This sets the dead player's ghost position, above the body, for the orb to use.
            buddy.serverPlayerPosition = new Vector3(0, 2, 10);

            EngineLoop.Step();

            // Single throws unless exactly one orb exists, so this also checks that no duplicate
            // is created for the same player.
            GhostVisualEntity orb = Object.FindObjectsOfType<GhostVisualEntity>().Single();
            Assert.Equal("Buddy", orb.PlayerUsername);
            EngineLoop.Step();
            // The second Step lets the orb's light update before its intensity is checked.
            Assert.InRange(orb.GetComponentInChildren<Light>().intensity, 64f, 96f);
            // The badge is an IMGUI label that starts with the username and ends in "m".
            Assert.Contains(GUI.LabelsThisFrame, l => l != null && l.StartsWith("Buddy") && l.EndsWith("m"));

            world.Round.ReviveDeadPlayers();
            EngineLoop.Step();
            // After the revive and one Step, every orb is gone.
            Assert.Empty(Object.FindObjectsOfType<GhostVisualEntity>());
        }

        [Fact]
        public void GhostVoice_TheLivingHearTheDeadFromTheGhost_UntilRevived()
        {
            using var world = new World();
            world.Land();
            PlayerControllerB buddy = world.AddPlayer("Buddy", new Vector3(0, 0, 3));
            // The voice state, audio source and NfgoPlayer give the voice routing its targets.
            // Without them the assignments below would have nothing to act on.
            buddy.voicePlayerState = new VoicePlayerState();
            buddy.currentVoiceChatAudioSource = new GameObject("Voice").AddComponent<AudioSource>();
            NfgoPlayer voice = buddy.gameObject.AddComponent<NfgoPlayer>();
            buddy.KillPlayer(Vector3.zero);
            buddy.serverPlayerPosition = new Vector3(8, 3, 3);

            // For the dead player, the test expects volume GhostVoiceVolume and a fully 3D source
            // (spatialBlend 1). Both the AudioSource and the NfgoPlayer should sit at the ghost
            // position (8,3,3), not at the body.
            world.Round.UpdatePlayerVoiceEffects();
            Assert.Equal(Configuration.GhostVoiceVolume.Value, buddy.voicePlayerState.Volume);
            Assert.Equal(1f, buddy.currentVoiceChatAudioSource.spatialBlend);
            Assert.Equal(new Vector3(8, 3, 3), buddy.currentVoiceChatAudioSource.transform.position);
            Assert.Equal(new Vector3(8, 3, 3), voice.Position);

            buddy.voiceMuffledByEnemy = true;
            // StartGame clears voiceMuffledByEnemy.
            world.Round.StartGame();
            Assert.False(buddy.voiceMuffledByEnemy);

            // After the revive, volume goes back to 1 and the voice position follows the body's
            // transform again.
            world.Round.ReviveDeadPlayers();
            Assert.Equal(1f, buddy.voicePlayerState.Volume);
            Assert.Equal(buddy.transform.position, voice.Position);
        }
    }
}
