// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): a small working replacement for one
// peer, started as the host or as a client. Objects spawn with ids and owners, buffers really
// serialise what is written, and named messages reach the registered handler. There is no
// transport: what this peer sends is kept in CustomMessagingManager.Sent, Deliver hands it another
// peer's message, and a client plays the host's spawns with NetworkObject.SpawnFromServer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>The host adds a remote client's id here when it joins.</summary>
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        internal ulong lastObjectId;

        private void Awake() { Singleton = this; }
        private void OnDestroy() { if (IsListening) Shutdown(); if (Singleton == this) Singleton = null; }

        public bool StartHost()
        {
            if (IsListening) return false;
            IsServer = IsListening = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }

        /// <summary>Starts this peer as a client with the id that the host gave it.</summary>
        public bool StartClient(ulong localClientId)
        {
            if (IsListening) return false;
            IsListening = true;
            LocalClientId = localClientId;
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }

        /// <summary>Despawns and destroys every spawned object, as the session ends.</summary>
        public void Shutdown()
        {
            foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values.ToArray()) o.Despawn();
            IsServer = IsListening = false;
            ConnectedClientsIds.Clear();
            CustomMessagingManager = null;
        }
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        private static NetworkManager Server()
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || !m.IsServer) throw new InvalidOperationException("Only the server can spawn, despawn or change ownership.");
            return m;
        }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager m = Server();
            if (!IsSpawned) Spawned(m, ++m.lastObjectId, NetworkManager.ServerClientId);
        }

        /// <summary>On a client: plays the host's spawn of this object, with the id and owner the host gave it.</summary>
        public void SpawnFromServer(ulong networkObjectId, ulong ownerClientId)
        {
            if (!IsSpawned) Spawned(NetworkManager.Singleton, networkObjectId, ownerClientId);
        }

        private void Spawned(NetworkManager m, ulong networkObjectId, ulong ownerClientId)
        {
            NetworkObjectId = networkObjectId;
            OwnerClientId = ownerClientId;
            IsSpawned = true;
            m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in Behaviours()) b.OnNetworkSpawn();
        }

        public void ChangeOwnership(ulong newOwnerClientId) { Server(); OwnerClientId = newOwnerClientId; }

        /// <summary>On a client it plays the host's despawn of this object.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            foreach (NetworkBehaviour b in Behaviours()) b.OnNetworkDespawn();
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy() { Despawn(false); }

        /// <summary>The behaviours below this object that no nearer network object claims.</summary>
        private NetworkBehaviour[] Behaviours() { return GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToArray(); }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject { get { return GetComponentInParent<NetworkObject>(); } }
        public bool IsSpawned { get { NetworkObject o = NetworkObject; return o != null && o.IsSpawned; } }
        public ulong NetworkObjectId { get { return NetworkObject.NetworkObjectId; } }
        public ulong OwnerClientId { get { return NetworkObject.OwnerClientId; } }
        public bool IsServer { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; } }
        public bool IsOwner { get { return IsSpawned && NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId; } }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        public int Length { get; private set; }

        public FastBufferWriter(int size, Allocator allocator) { buffer = new byte[size]; }

        public void WriteValueSafe<T>(ref T value) where T : unmanaged
        {
            ReadOnlySpan<byte> bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1));
            if (Length + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer.AsSpan(Length));
            Length += bytes.Length;
        }

        public byte[] ToArray() { return buffer.AsSpan(0, Length).ToArray(); }
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator) { data = (byte[])buffer.Clone(); }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
            if (position + size > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(data.AsSpan(position, size));
            position += size;
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        /// <summary>What this peer sent, oldest first: a host's messages to remote clients, a client's to the server.</summary>
        public List<(ulong ClientId, string Name, byte[] Data)> Sent { get; } = new List<(ulong, string, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Sent.Add((clientId, messageName, messageStream.ToArray()));
        }

        /// <summary>Hands this peer a message that another peer sent; unknown names are dropped.</summary>
        public void Deliver(ulong senderClientId, string messageName, byte[] data)
        {
            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) handler(senderClientId, new FastBufferReader(data, Allocator.Temp));
        }
    }
}
