// Stand-in for Unity Netcode for GameObjects (assembly Unity.Netcode.Runtime): one local peer,
// host or client as the caller sets it, with spawned objects looked up by network id.
// No transport: messages between peers go through the game's chat stand-in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }
        public bool IsServer { get; set; }
        public bool IsHost { get; set; }
        public ulong LocalClientId { get; set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        internal NetworkMessageManager MessageManager { get; } = new NetworkMessageManager();

        /// <summary>Delivers one incoming message to its handler, as the transport would.</summary>
        public void ReceiveMessage(Action handler) => MessageManager.HandleMessage(handler);
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    internal class NetworkMessageManager
    {
        internal void HandleMessage(Action handler) => handler();
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            NetworkObjectId = nextId++;
            IsSpawned = true;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Add(NetworkObjectId, this);
        }
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        /// <summary>Set by the caller; the game sets it for the local player's own objects.</summary>
        public bool IsOwner { get; set; }
        public virtual void OnDestroy() { }
    }

    public struct NetworkObjectReference
    {
        private ulong id;
        public NetworkObjectReference(NetworkObject networkObject) { id = networkObject.NetworkObjectId; }
        public NetworkObjectReference(GameObject gameObject) { id = gameObject.GetComponent<NetworkObject>().NetworkObjectId; }
        public ulong NetworkObjectId => id;
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            NetworkManager nm = networkManager ?? NetworkManager.Singleton;
            return nm != null && nm.SpawnManager.SpawnedObjects.TryGetValue(id, out networkObject);
        }
        public static implicit operator NetworkObjectReference(NetworkObject o) => new NetworkObjectReference(o);
        public static implicit operator NetworkObject(NetworkObjectReference r) { r.TryGet(out NetworkObject o); return o; }
        public static implicit operator NetworkObjectReference(GameObject g) => new NetworkObjectReference(g);
    }

}

namespace Unity.Netcode.Components
{
    // The plugin names this namespace in a using directive and calls nothing in it.
    public class NetworkTransform : NetworkBehaviour { }
}
