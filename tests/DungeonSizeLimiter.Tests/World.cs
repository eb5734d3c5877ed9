/*
 * Builds the smallest game a test needs: a NetworkManager, the round, HUD and clock managers, and
 * a local owning player. All of these are wired into the singletons and player arrays the plugin
 * reads. Land switches the round to a started day on a moon. AddPlayer registers more players,
 * each with a camera and a client id. The LethalLevelLoader helpers reach that library's types by
 * name through reflection.
 */
using System;
using System.Collections;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DungeonSizeLimiter.Tests
{
    /// <summary>
    /// The game objects a test needs, built on the stand-ins as the game would have them; Dispose
    /// unloads them and clears input, so the next test starts clean.
    /// </summary>
    public sealed class World : IDisposable
    {
        public NetworkManager Net;
        public StartOfRound Round;
        public RoundManager Manager;
        public HUDManager Hud;
        public TimeOfDay Clock;
        public GameNetworkManager Game;
        public PlayerControllerB Local;

        public World(bool host = true)
        {
            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Net.IsServer = host;
            Net.IsHost = host;
            // The NetworkManager becomes the singleton before any Spawn call creates a
            // NetworkObject.
            NetworkManager.Singleton = Net;
            Game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            Round = Spawn<StartOfRound>("StartOfRound");
            Round.elevatorTransform = new GameObject("Elevator").transform;
            Manager = Spawn<RoundManager>("RoundManager");
            Hud = Spawn<HUDManager>("HUDManager");
            Clock = Spawn<TimeOfDay>("TimeOfDay");
            // Local is added after Round exists, because AddPlayer writes into Round's player
            // arrays. As the first player it gets client id 0.
            Local = AddPlayer("Local", new Vector3(0, 0, 0));
            Local.IsOwner = true;
            Game.localPlayerController = Local;
        }

        /// <summary>The ship is down on a moon and the day has started.</summary>
        public void Land()
        {
            Round.inShipPhase = false;
            Round.shipHasLanded = true;
            Clock.currentDayTimeStarted = true;
        }

        public static SelectableLevel Moon(string name, int id)
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = name;
            level.levelID = id;
            return level;
        }

        /// <summary>LethalLevelLoader's stand-in's list of moons, reached by name as the plugin reaches it.</summary>
        public static IList LoaderLevels => (IList)AccessTools.Property(AccessTools.TypeByName("LethalLevelLoader.PatchedContent"), "ExtendedLevels").GetValue(null);

        /// <summary>Lists the moon with LethalLevelLoader, locked or not; the caller takes it out of LoaderLevels.</summary>
        public static object LoaderLevel(SelectableLevel level, bool locked)
        {
            Type type = AccessTools.TypeByName("LethalLevelLoader.ExtendedLevel");
            // Activator needs a public parameterless constructor on ExtendedLevel. Entries stay in
            // the static list until removed, even across tests.
            object entry = Activator.CreateInstance(type);
            AccessTools.Property(type, "SelectableLevel").SetValue(entry, level);
            AccessTools.Property(type, "IsRouteLocked").SetValue(entry, locked);
            LoaderLevels.Add(entry);
            return entry;
        }

        /// <summary>
        /// The NetworkObject is added and spawned before T is attached, so T is created on an
        /// object that is already spawned.
        /// </summary>
        public static T Spawn<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.AddComponent<NetworkObject>().Spawn();
            return go.AddComponent<T>();
        }

        public PlayerControllerB AddPlayer(string name, Vector3 position)
        {
            PlayerControllerB p = Spawn<PlayerControllerB>(name);
            p.playerUsername = name;
            p.transform.position = position;
            p.thisController = p.gameObject.AddComponent<CharacterController>();
            // The camera is a child placed 1.6 above the player's feet.
            p.gameplayCamera = new GameObject(name + "Camera").AddComponent<Camera>();
            p.gameplayCamera.transform.SetParent(p.transform, false);
            p.gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
            // The client id equals the player count before the add: Local gets 0, the next player
            // 1, and so on.
            p.playerClientId = (ulong)Round.allPlayerScripts.Length;
            Round.allPlayerScripts = Append(Round.allPlayerScripts, p);
            Round.allPlayerObjects = Append(Round.allPlayerObjects, p.gameObject);
            Round.connectedPlayersAmount = Round.allPlayerScripts.Length;
            // livingPlayers is reset to the full count, so adding a player after a death counts
            // the dead one as living again.
            Round.livingPlayers = Round.allPlayerScripts.Length;
            return p;
        }

        /// <summary>
        /// Returns a new array one element longer with the item last, and leaves the input
        /// unchanged. A null array throws at array.Length.
        /// </summary>
        public static T[] Append<T>(T[] array, T item)
        {
            var result = new T[array.Length + 1];
            array.CopyTo(result, 0);
            result[array.Length] = item;
            return result;
        }

        public void Dispose()
        {
            // The static instances are nulled so that no test sees the managers of the previous
            // World. New Keyboard and Mouse objects drop any key still held down.
            EngineLoop.Clear();
            NetworkManager.Singleton = null;
            StartOfRound.Instance = null;
            RoundManager.Instance = null;
            HUDManager.Instance = null;
            TimeOfDay.Instance = null;
            GameNetworkManager.Instance = null;
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
        }
    }
}
