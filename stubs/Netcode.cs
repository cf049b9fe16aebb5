// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Collections), which cannot be had
// here. There is no transport: a named message sent to the local client reaches its handler at once;
// the others are kept in CustomMessagingManager.Sent (stand-in only), and Receive (stand-in only)
// hands in a message as if client N had sent it.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, Reliable }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Set by the run, as the game's spawn would.</summary>
        public ulong OwnerClientId;
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake() => Singleton = this;
        private void OnDestroy() { if (Singleton == this) Singleton = null; }

        public bool StartHost()
        {
            IsServer = true;
            ConnectedClientsIds.Add(LocalClientId = ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;
        /// <summary>Stand-in only: the messages that left for other clients.</summary>
        public readonly List<(string Name, ulong Client, byte[] Data, NetworkDelivery Delivery)> Sent = new List<(string, ulong, byte[], NetworkDelivery)>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string messageName, IReadOnlyList<ulong> clientIds, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            foreach (var clientId in clientIds) SendNamedMessage(messageName, clientId, messageStream, networkDelivery);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            if (clientId == manager.LocalClientId) Receive(messageName, clientId, messageStream.ToArray());
            else Sent.Add((messageName, clientId, messageStream.ToArray(), networkDelivery));
        }

        /// <summary>Stand-in only: a message arrives from client N.</summary>
        public void Receive(string messageName, ulong senderClientId, byte[] data)
        {
            if (handlers.TryGetValue(messageName, out var handler)) handler(senderClientId, new FastBufferReader(data));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        /// <summary>
        /// The size and allocator only seed a growing stream here, so writes past the size still
        /// succeed; Netcode's real writer holds a fixed capacity, and its WriteValueSafe throws
        /// once that is exceeded.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { stream = new MemoryStream(size); }
        public void WriteValueSafe(in ulong value) => stream.Write(BitConverter.GetBytes(value), 0, 8);
        public void WriteValueSafe(in byte value) => stream.WriteByte(value);
        public byte[] ToArray() => stream.ToArray();
        /// <summary>
        /// Dispose does nothing in this stub, whereas the real writer frees its buffer here.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        private readonly byte[] data;
        private int position;
        internal FastBufferReader(byte[] data) { this.data = data; position = 0; }
        public void ReadValueSafe(out ulong value) { value = BitConverter.ToUInt64(data, position); position += 8; }
        public void ReadValueSafe(out byte value) => value = data[position++];
    }
}
