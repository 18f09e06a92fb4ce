// Stand-in for Unity Netcode for GameObjects, which no registry serves. It holds only what the
// plugin, the example and the tests call. The example runs as host: the server is its own client,
// so a [ClientRpc] method runs where it is called. StartClient makes this machine a plain client.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }

        private void Awake() => Singleton = this;

        public bool StartHost() => IsServer = true;

        public bool StartClient()
        {
            IsServer = false;
            return true;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool DontDestroyWithOwner;
        public bool IsSpawned { get; private set; }

        /// <summary>Spawns the object on the network: each of its behaviours gets OnNetworkSpawn.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            IsSpawned = true;
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnNetworkSpawn();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>The server owns what it spawns.</summary>
        public bool IsOwner => IsServer;

        public bool IsSpawned => GetComponent<NetworkObject>()?.IsSpawned ?? false;

        public virtual void OnNetworkSpawn() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }
}
