/*
 * Stand-in for Unity Netcode (Unity.Netcode): the network manager, behaviours, named messages and
 * the byte buffers they carry. Nobody else is on this machine, so sent messages go on a list the
 * host reads, and an incoming message is handed to its handler when the host calls Receive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Named messages go out as a SentMessage holding a copy of the writer's bytes, and come in
    /// through Receive, which runs the handler registered under that name on a FastBufferReader or
    /// returns false if there is none. Strings travel as a 4-byte character count followed by
    /// UTF-16 bytes.
    /// </summary>
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Settable and true by default here; in Netcode both are read-only and follow the spawned
        /// object.
        /// </summary>
        public bool IsOwner { get; set; } = true;
        public bool IsSpawned { get; set; } = true;
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) { Value = value; }
        public T Value { get; set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();

        private void Awake() => Singleton = this;

        public void StartHost()
        {
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            ConnectedClientsIds.Clear();
            ConnectedClientsIds.Add(ServerClientId);
        }

        /// <summary>
        /// Takes the client id and connects nowhere; Netcode's StartClient takes no argument and
        /// returns a bool, as StartHost does.
        /// </summary>
        public void StartClient(ulong localClientId)
        {
            IsServer = IsHost = false;
            IsClient = IsListening = true;
            LocalClientId = localClientId;
        }
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        /// <summary>One message that went out: its name, who it was for, its bytes and its delivery.</summary>
        public class SentMessage
        {
            public string Name;
            public List<ulong> Clients;
            public byte[] Payload;
            public NetworkDelivery Delivery;
        }

        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        public List<SentMessage> Sent { get; } = new List<SentMessage>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter stream, NetworkDelivery delivery) =>
            Sent.Add(new SentMessage { Name = name, Clients = new List<ulong>(clientIds), Payload = stream.ToArray(), Delivery = delivery });

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter stream, NetworkDelivery delivery) =>
            SendNamedMessage(name, new[] { clientId }, stream, delivery);

        /// <summary>A message arrives from a peer: its handler runs, as Netcode does on receipt.</summary>
        public bool Receive(string name, ulong sender, byte[] payload)
        {
            if (!_handlers.TryGetValue(name, out var handler)) return false;
            handler(sender, new FastBufferReader(payload));
            return true;
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _bytes = new MemoryStream();
        private readonly int _maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _maxSize = Math.Max(size, maxSize);
        }

        private void Write(byte[] data)
        {
            if (_bytes.Length + data.Length > _maxSize) throw new OverflowException("Writing past the end of the buffer");
            _bytes.Write(data, 0, data.Length);
        }

        public void WriteValueSafe(int value) => Write(BitConverter.GetBytes(value));

        public void WriteValueSafe(string value)
        {
            var chars = Encoding.Unicode.GetBytes(value ?? "");
            var all = new byte[4 + chars.Length];
            BitConverter.GetBytes((uint)(value ?? "").Length).CopyTo(all, 0);
            chars.CopyTo(all, 4);
            Write(all);
        }

        public byte[] ToArray() => _bytes.ToArray();
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] _bytes;
        private int _at;

        public FastBufferReader(byte[] bytes) { _bytes = bytes ?? new byte[0]; }

        private void Need(int count)
        {
            if (_at + count > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public void ReadValueSafe(out int value)
        {
            Need(4);
            value = BitConverter.ToInt32(_bytes, _at);
            _at += 4;
        }

        public void ReadValueSafe(out string value)
        {
            Need(4);
            int length = (int)BitConverter.ToUInt32(_bytes, _at);
            _at += 4;
            Need(length * 2);
            value = Encoding.Unicode.GetString(_bytes, _at, length * 2);
            _at += length * 2;
        }
    }
}
