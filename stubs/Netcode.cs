// Stand-in for the engine's netcode (Unity.Netcode, Unity.Collections). No transport: the managers
// started in one process are joined by a loopback, and a named message reaches its target peer's
// handler at once, with Singleton switched to that peer during the call.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableFragmentedSequenced }

    public struct NetworkTime
    {
        public float TimeAsFloat;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong NetworkObjectId;
        public virtual void OnDestroy() { }
    }

    public class NetworkManager : MonoBehaviour
    {
        static readonly List<NetworkManager> peers = new List<NetworkManager>();
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        // One process, one clock: the server's time is the engine's.
        public NetworkTime ServerTime => new NetworkTime { TimeAsFloat = Time.time };

        public bool StartHost() { return Join(true, ServerClientId); }
        /// <summary>
        /// The client id is one more than the highest id among the joined peers, so the first
        /// client after the host gets 1; in Netcode the server assigns the id when the client
        /// connects.
        /// </summary>
        public bool StartClient() { return Join(false, peers.Select(p => p.LocalClientId).DefaultIfEmpty(ServerClientId).Max() + 1); }

        bool Join(bool server, ulong clientId)
        {
            IsServer = server;
            LocalClientId = clientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            peers.Add(this);
            Singleton = this;
            return true;
        }

        void OnDestroy()
        {
            peers.Remove(this);
            if (ReferenceEquals(Singleton, this)) Singleton = null;
        }

        internal static void Deliver(NetworkManager from, Func<NetworkManager, bool> to, string name, FastBufferWriter payload)
        {
            foreach (NetworkManager peer in peers.Where(p => p != from && to(p)).ToArray())
            {
                CustomMessagingManager.HandleNamedMessageDelegate handler;
                if (!peer.CustomMessagingManager.handlers.TryGetValue(name, out handler)) continue;
                NetworkManager previous = Singleton;
                Singleton = peer;
                // The handler runs inside the send call, before it returns; Netcode sends over its
                // transport, and the receiver's handler runs in a later network update.
                try { handler(from.LocalClientId, new FastBufferReader(payload.ToArray())); }
                finally { Singleton = previous; }
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager owner;

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            NetworkManager.Deliver(owner, p => p.LocalClientId == clientId, name, messageStream);
        }

        // Every peer but the sender.
        public void SendNamedMessageToAll(string name, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            NetworkManager.Deliver(owner, p => true, name, messageStream);
        }
    }

    // A writer's copies share its buffer. Safe writes past maxSize throw.
    public struct FastBufferWriter : IDisposable
    {
        class Buffer { public byte[] bytes; public int length, maxSize; }
        readonly Buffer buffer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new Buffer { bytes = new byte[size], maxSize = Math.Max(size, maxSize) };
        }

        public void WriteValueSafe(in int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            new ReadOnlySpan<byte>(value, offset, size).CopyTo(Reserve(size));
        }

        Span<byte> Reserve(int count)
        {
            if (buffer.length + count > buffer.maxSize) throw new OverflowException("Writing past the end of the buffer");
            if (buffer.length + count > buffer.bytes.Length) Array.Resize(ref buffer.bytes, buffer.length + count);
            var span = new Span<byte>(buffer.bytes, buffer.length, count);
            buffer.length += count;
            return span;
        }

        public byte[] ToArray() { return buffer.bytes.Take(buffer.length).ToArray(); }
        /// <summary>
        /// Frees nothing; Netcode's Dispose releases the writer's native buffer.
        /// </summary>
        public void Dispose() { }
    }

    // Safe reads past the end throw.
    public struct FastBufferReader
    {
        readonly byte[] data;
        int position;

        internal FastBufferReader(byte[] data) { this.data = data; position = 0; }

        public void ReadValueSafe(out int value)
        {
            value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Take(size).CopyTo(new Span<byte>(value, offset, size));
        }

        ReadOnlySpan<byte> Take(int count)
        {
            if (position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            position += count;
            return new ReadOnlySpan<byte>(data, position - count, count);
        }
    }
}
