// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and its allocator enum (Unity.Collections).
// No transport: a session is a host or a client with a local client id. On a host a named message to its own
// client is handled at once; any other message goes into the Outbox, where the host's part reads it, and the
// host's part hands in what other peers send with Receive. So a client whose host has no handler sees no answer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        /// <summary>
        /// Always present here, with no component to add; in Netcode, Singleton stays null until a
        /// NetworkManager exists.
        /// </summary>
        public static NetworkManager Singleton { get; } = new NetworkManager();

        private readonly List<ulong> connected = new List<ulong>();
        public ulong LocalClientId { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get { return connected; } }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool StartHost() { return Start(true, ServerClientId); }

        // A real client gets its id from the host; here the host's part gives it.
        public bool StartClient(ulong localClientId) { return Start(false, localClientId); }

        private bool Start(bool server, ulong localId)
        {
            if (IsListening) return false;
            IsServer = server;
            LocalClientId = localId;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            ConnectClient(localId);
            return true;
        }

        // The host's part: a peer joins or leaves the session.
        public void ConnectClient(ulong clientId)
        {
            connected.Add(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        public void DisconnectClient(ulong clientId)
        {
            if (connected.Remove(clientId)) OnClientDisconnectCallback?.Invoke(clientId);
        }

        public void Shutdown()
        {
            IsListening = false;
            IsServer = false;
            connected.Clear();
            CustomMessagingManager = null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        public struct SentMessage
        {
            public ulong To;
            public string Name;
            public byte[] Payload;
        }

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public readonly List<SentMessage> Outbox = new List<SentMessage>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }
        public void UnregisterNamedMessageHandler(string name) { handlers.Remove(name); }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
                                     NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            if (manager.IsServer && clientId == manager.LocalClientId) Receive(clientId, messageName, payload);
            else Outbox.Add(new SentMessage { To = clientId, Name = messageName, Payload = payload });
        }

        // The host's part: a message from another peer arrives.
        public void Receive(ulong senderClientId, string messageName, byte[] payload)
        {
            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate h))
                h(senderClientId, new FastBufferReader(payload, Allocator.Temp));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        private readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(size);
            this.maxSize = Math.Max(size, maxSize);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T v = value;
            Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref v, 1)));
        }

        /// <summary>
        /// oneByteChars is ignored, so every char takes two bytes after the length; Netcode writes
        /// one byte per char when it is set.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe(s.Length);
            foreach (char c in s) WriteValueSafe(c);
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            Write(new ReadOnlySpan<byte>(value, offset, size < 0 ? value.Length - offset : size));
        }

        private void Write(ReadOnlySpan<byte> bytes)
        {
            if (stream.Length + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            stream.Write(bytes);
        }

        public byte[] ToArray() { return stream.ToArray(); }
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly MemoryStream stream;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            stream = new MemoryStream(buffer, offset, length < 0 ? buffer.Length - offset : length);
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default(T);
            Read(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)));
        }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int n);
            char[] chars = new char[n];
            for (int i = 0; i < n; i++) ReadValueSafe(out chars[i]);
            s = new string(chars);
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Read(new Span<byte>(value, offset, size));
        }

        private void Read(Span<byte> into)
        {
            if (stream.Read(into) < into.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public void Dispose() { }
    }

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        private static ulong nextObjectId = 1;

        public bool IsSpawned { get; private set; }
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsOwner { get { return OwnerClientId == NetworkManager.Singleton.LocalClientId; } }
        public bool IsServer { get { return NetworkManager.Singleton.IsServer; } }

        // The NetworkObject's part, here on the behaviour: spawn, despawn and hand over ownership.
        public void Spawn(ulong ownerClientId = NetworkManager.ServerClientId)
        {
            // Any peer may spawn here, and ids count up from 1 for the whole process; in Netcode
            // only the server spawns and hands out ids.
            NetworkObjectId = nextObjectId++;
            OwnerClientId = ownerClientId;
            IsSpawned = true;
        }

        /// <summary>
        /// Only clears IsSpawned; Netcode's Despawn also destroys the object unless told not to.
        /// </summary>
        public void Despawn() { IsSpawned = false; }
        /// <summary>
        /// Any peer may change the owner here; Netcode throws when a client tries.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) { OwnerClientId = newOwnerClientId; }
    }
}
