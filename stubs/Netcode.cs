// Stand-in for Unity Netcode for GameObjects (Unity.Netcode) and Unity.Collections' Allocator.
// Peers are separate processes joined over TCP on 127.0.0.1: a named message reaches the named
// peer's handler on that peer's frame loop, and the host tells clients when an object's owner
// changes or it is despawned. Only what the plug-in, the game stand-in and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class FastBufferWriter : IDisposable
    {
        internal readonly MemoryStream data = new MemoryStream();

        /// <summary>
        /// size and allocator are ignored and the stream grows as needed, unlike Netcode, where
        /// WriteValueSafe throws OverflowException past the buffer's capacity.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { }

        public void WriteValueSafe<T>(ref T value) where T : unmanaged => data.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1)));

        /// <summary>
        /// Frees nothing here, while Netcode's writer releases its native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] data;
        private int position;

        internal FastBufferReader(byte[] data) => this.data = data;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            // Reading past the end throws ArgumentOutOfRangeException here, where Netcode's
            // ReadValueSafe throws OverflowException.
            value = MemoryMarshal.Read<T>(data.AsSpan(position));
            position += Unsafe.SizeOf<T>();
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// networkDelivery is ignored and every message goes over one ordered TCP stream, unlike
        /// Netcode, which sends by the chosen delivery.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            manager.Send(clientId, NetworkManager.Named, w =>
            {
                w.Write(messageName);
                w.Write(messageStream.data.ToArray());
            });
        }

        // A message nobody registered for is dropped.
        internal void Receive(ulong sender, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var handler))
                handler(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
        internal ulong lastId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal const byte Welcome = 0, Named = 1, Owner = 2, Despawned = 3;

        public static NetworkManager Singleton { get; private set; }
        public int Port = 7777;
        public bool IsServer { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public List<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        private readonly Dictionary<ulong, BinaryWriter> peers = new Dictionary<ulong, BinaryWriter>();
        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private TcpListener listener;

        private void Awake()
        {
            if (Singleton == null)
                Singleton = this;
        }

        // Port 0 takes a free port and stores it back in Port.
        public bool StartHost()
        {
            IsServer = IsConnectedClient = true;
            ConnectedClientsIds.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    for (ulong id = 1; ; id++)
                    {
                        var tcp = listener.AcceptTcpClient();
                        ulong client = id;
                        inbox.Enqueue(() => Accept(client, tcp));
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        private void Accept(ulong id, TcpClient tcp)
        {
            Listen(id, tcp);
            ConnectedClientsIds.Add(id);
            Send(id, Welcome, w => w.Write(id));
            foreach (var obj in SpawnManager.SpawnedObjects.Values)
                Send(id, Owner, w => { w.Write(obj.NetworkObjectId); w.Write(obj.OwnerClientId); });
        }

        /// <summary>Connects to the host on this machine, trying for 30 s while it starts.</summary>
        public bool StartClient()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            for (var until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
            {
                try
                {
                    var tcp = new TcpClient();
                    tcp.Connect(IPAddress.Loopback, Port);
                    Listen(ServerClientId, tcp);
                    return true;
                }
                catch (SocketException) when (DateTime.Now < until)
                {
                }
            }
        }

        public void Shutdown()
        {
            listener?.Stop();
            foreach (var peer in peers.Values)
                peer.Dispose();
            peers.Clear();
            IsServer = IsConnectedClient = false;
        }

        // Frames are read on a thread of their own and handled on the frame loop.
        private void Listen(ulong peer, TcpClient tcp)
        {
            var stream = tcp.GetStream();
            peers[peer] = new BinaryWriter(stream);
            var reader = new BinaryReader(stream);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        byte kind = reader.ReadByte();
                        var body = new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadInt32())));
                        inbox.Enqueue(() => Receive(peer, kind, body));
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
                inbox.Enqueue(() =>
                {
                    peers.Remove(peer);
                    ConnectedClientsIds.Remove(peer);
                    IsConnectedClient &= IsServer;
                });
            }) { IsBackground = true }.Start();
        }

        internal void Send(ulong to, byte kind, Action<BinaryWriter> write)
        {
            if (!peers.TryGetValue(to, out var peer))
                return;
            var body = new MemoryStream();
            write(new BinaryWriter(body));
            try
            {
                peer.Write(kind);
                peer.Write((int)body.Length);
                peer.Write(body.ToArray());
                peer.Flush();
            }
            catch (IOException)
            {
            }
        }

        internal void SendToClients(byte kind, Action<BinaryWriter> write)
        {
            if (IsServer)
                foreach (var id in peers.Keys.ToArray())
                    Send(id, kind, write);
        }

        private void Receive(ulong from, byte kind, BinaryReader r)
        {
            if (kind == Welcome)
            {
                LocalClientId = r.ReadUInt64();
                IsConnectedClient = true;
            }
            else if (kind == Named)
                CustomMessagingManager.Receive(from, r.ReadString(), r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
            else if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out var obj))
            {
                if (kind == Owner)
                    obj.OwnerClientId = r.ReadUInt64();
                else
                    obj.Despawn();
            }
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var handle))
                handle();
        }
    }

    public class NetworkObject : Component
    {
        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; internal set; }

        private static NetworkManager Manager => NetworkManager.Singleton;

        // Every peer spawns its level's objects in the same order, so their ids agree.
        public void Spawn()
        {
            // Any peer may spawn here, unlike Netcode, which throws NotServerException when a
            // client calls Spawn.
            NetworkObjectId = ++Manager.SpawnManager.lastId;
            Manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            // A client changes only its own copy here without telling anyone, unlike Netcode,
            // which throws NotServerException on a client.
            OwnerClientId = newOwnerClientId;
            Manager.SendToClients(NetworkManager.Owner, w => { w.Write(NetworkObjectId); w.Write(newOwnerClientId); });
        }

        public void Despawn()
        {
            // A client may despawn its own copy here, while Netcode throws NotServerException when
            // a client calls Despawn.
            Manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            Manager.SendToClients(NetworkManager.Despawned, w => w.Write(NetworkObjectId));
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();

        public bool IsOwner => NetworkObject != null && NetworkManager.Singleton != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
    }
}
