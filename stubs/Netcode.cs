// Stand-in for Unity Netcode's named messages and Unity.Collections' fixed strings. Games talk over
// TCP on 127.0.0.1: the host listens, each client connects and is given its id, and every message
// is a name and a payload. Messages received are handled in the frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }

    /// <summary>
    /// This stub holds a string of any length, unlike Unity.Collections, where FixedString128Bytes
    /// has room for at most 125 bytes of UTF-8.
    /// </summary>
    public readonly struct FixedString128Bytes(string value)
    {
        public override string ToString() => value ?? "";
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { ReliableSequenced }

    public sealed class FastBufferWriter(int size, Allocator allocator) : IDisposable
    {
        private readonly MemoryStream buffer = new();
        internal byte[] ToArray() => buffer.ToArray();

        private void Write(byte[] bytes)
        {
            if (buffer.Length + bytes.Length > size) throw new OverflowException("Writing past the end of the buffer");
            buffer.Write(bytes);
        }

        public void WriteValueSafe(int value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(ulong value) => Write(BitConverter.GetBytes(value));
        public void WriteValueSafe(bool value) => Write(BitConverter.GetBytes(value));

        public void WriteValueSafe(in FixedString128Bytes value)
        {
            var bytes = Encoding.UTF8.GetBytes(value.ToString());
            Write(BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray());
        }

        public void Dispose() => buffer.Dispose();
    }

    public sealed class FastBufferReader(byte[] data)
    {
        private int position;
        public int Length => data.Length;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            position += count;
            return data.AsSpan(position - count, count);
        }

        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4));
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(8));
        public void ReadValueSafe(out bool value) => value = BitConverter.ToBoolean(Take(1));
        public void ReadValueSafe(out FixedString128Bytes value) => value = new(Encoding.UTF8.GetString(Take(BitConverter.ToInt32(Take(4)))));
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        private readonly NetworkManager manager;
        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery argument is ignored in this stub, and every message goes over one reliable
        /// TCP stream, unlike Netcode, which sends with the delivery asked for.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced) =>
            manager.Send(clientId, name, writer.ToArray());

        internal void Handle(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private readonly ConcurrentQueue<(ulong, string, byte[])> inbox = new();
        private readonly ConcurrentDictionary<ulong, TcpClient> peers = new();
        private TcpListener listener;
        private ulong nextClientId = 1;

        // The first NetworkManager in the scene, until it is destroyed.
        public static NetworkManager Singleton { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => peers.Keys.Prepend(LocalClientId).Where(id => IsServer || id == LocalClientId).Order().ToList();

        // The port the host listens on, useful when it was started on port 0.
        public int Port { get; private set; }

        private void Awake() { if (!Singleton) Singleton = this; }
        private void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        public void StartHost(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            (IsServer, IsListening, LocalClientId, CustomMessagingManager) = (true, true, ServerClientId, new(this));
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void StartClient(int port)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            LocalClientId = new BinaryReader(client.GetStream()).ReadUInt64();
            (Port, IsServer, IsListening, CustomMessagingManager) = (port, false, true, new(this));
            Listen(ServerClientId, client);
        }

        public void Shutdown()
        {
            IsListening = false;
            listener?.Stop();
            foreach (var peer in peers.Values) peer.Close();
            peers.Clear();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    var id = Interlocked.Increment(ref nextClientId) - 1;
                    client.GetStream().Write(BitConverter.GetBytes(id));
                    Listen(id, client);
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { }
        }

        private void Listen(ulong peerId, TcpClient client)
        {
            peers[peerId] = client;
            new Thread(() =>
            {
                var reader = new BinaryReader(client.GetStream());
                try { while (true) inbox.Enqueue((peerId, reader.ReadString(), reader.ReadBytes(reader.ReadInt32()))); }
                catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException) { peers.TryRemove(peerId, out _); }
            }) { IsBackground = true }.Start();
        }

        // Clients reach only the server; the server reaches any client.
        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (!peers.TryGetValue(IsServer ? clientId : ServerClientId, out var peer)) return;
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(name);
            writer.Write(payload.Length);
            writer.Write(payload);
            lock (peer) peer.GetStream().Write(frame.ToArray());
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var message)) CustomMessagingManager?.Handle(message.Item1, message.Item2, message.Item3);
        }
    }
}
