// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): a small working replacement for one
// host. Objects spawn with ids and owners, buffers really serialise what is written, and named
// messages reach the registered handler. There is no transport: what the host sends to a remote
// client is kept in CustomMessagingManager.Sent, and Deliver hands the host a client's message.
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
            if (IsSpawned) return;
            NetworkObjectId = ++m.lastObjectId;
            OwnerClientId = NetworkManager.ServerClientId;
            IsSpawned = true;
            m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in Behaviours()) b.OnNetworkSpawn();
        }

        public void ChangeOwnership(ulong newOwnerClientId) { Server(); OwnerClientId = newOwnerClientId; }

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
        /// <summary>What the host sent to remote clients, oldest first.</summary>
        public List<(ulong ClientId, string Name, byte[] Data)> Sent { get; } = new List<(ulong, string, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            Sent.Add((clientId, messageName, messageStream.ToArray()));
        }

        /// <summary>Hands the host a message that a client sent; unknown names are dropped.</summary>
        public void Deliver(ulong senderClientId, string messageName, byte[] data)
        {
            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) handler(senderClientId, new FastBufferReader(data, Allocator.Temp));
        }
    }
}
