// Stand-in for Unity Netcode for GameObjects (assembly Unity.Netcode.Runtime). Not Netcode: only
// what the mod and the patcher use. There is no transport: a sent named message is kept as sent to
// its client, and CustomMessagingManager.Receive plays a message arriving from another client.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced }

    public class NetworkBehaviour : MonoBehaviour
    {
        public delegate void RpcReceiveHandler(NetworkBehaviour target, FastBufferReader reader);

        /// <summary>0 while an RPC is called, non-zero while its body executes on a peer.</summary>
        public int __rpc_exec_stage;
        public ulong OwnerClientId;
        /// <summary>The RPC handlers registered by __initializeRpcs, under their hashes.</summary>
        public readonly Dictionary<uint, RpcReceiveHandler> RpcHandlers = new Dictionary<uint, RpcReceiveHandler>();

        public bool IsOwner { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId; } }
        public bool IsServer { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; } }

        protected void __registerRpc(uint hash, RpcReceiveHandler handler, string rpcMethodName) { RpcHandlers[hash] = handler; }

        /// <summary>Called when the object spawns; generated code registers the RPCs here.</summary>
        protected virtual void __initializeRpcs() { }

        internal void InitializeRpcs() { __initializeRpcs(); }
    }

    public class NetworkObject : MonoBehaviour
    {
        private static ulong nextId = 1;
        internal static readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();

        public ulong NetworkObjectId { get; private set; }

        public void Spawn()
        {
            NetworkObjectId = nextId++;
            spawned[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in gameObject.GetComponents<NetworkBehaviour>()) b.InitializeRpcs();
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) { return new NetworkObjectReference(networkObject); }

        /// <summary>Finds the spawned object again by its id.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            return NetworkObject.spawned.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>The clients in the session; a client that joins is added here.</summary>
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Starts this peer as the host: the server, with its own client as ServerClientId.</summary>
        public bool StartHost()
        {
            Singleton = this;
            IsListening = IsServer = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Clear();
            ConnectedClientsIds.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager();
            return true;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        /// <summary>Every message sent, with the client it went to.</summary>
        public readonly List<(string name, ulong clientId, byte[] payload)> sent = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            sent.Add((messageName, clientId, messageStream.ToArray()));
        }

        /// <summary>A message from another client arrives and reaches the handler of its name.</summary>
        public void Receive(string messageName, ulong senderClientId, byte[] payload)
        {
            HandleNamedMessageDelegate handler;
            if (handlers.TryGetValue(messageName, out handler)) handler(senderClientId, new FastBufferReader(payload));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private int position;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { buffer = new byte[Math.Max(size, maxSize)]; }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            if (position + size > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            Array.Copy(value, offset, buffer, position, size);
            position += size;
        }

        public byte[] ToArray()
        {
            byte[] written = new byte[position];
            Array.Copy(buffer, written, position);
            return written;
        }

        public void Dispose() { buffer = null; }
    }

    public class FastBufferReader
    {
        private readonly byte[] buffer;
        private int position;

        public FastBufferReader(byte[] buffer) { this.buffer = buffer; }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (position + size > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            Array.Copy(buffer, position, value, offset, size);
            position += size;
        }
    }
}
