// Stand-in for Mirror: a host whose local client receives what the server sends, messages packed
// through the Writer<T>/Reader<T> codecs that their users set, handlers, connections, identities and
// behaviours. Remote connections keep their packets in an outbox for a test to hand on.
// Written from the plug-in's calls; not Mirror's code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Keeps handlers, connections and ready flags in static tables with no transport,
    /// authentication check or spawning, so a host's handler runs inside the very Send that packed
    /// its message, unlike Mirror, which passes packets through a transport.
    /// </summary>
    public interface NetworkMessage { }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SyncVarAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class CommandAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientRpcAttribute : Attribute { }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        public void WriteByte(byte value) => _stream.WriteByte(value);
        public void WriteInt(int value) => _stream.Write(BitConverter.GetBytes(value), 0, 4);
        public void WriteUShort(ushort value) => _stream.Write(BitConverter.GetBytes(value), 0, 2);
        public void WriteFloat(float value) => _stream.Write(BitConverter.GetBytes(value), 0, 4);
        public byte[] ToArray() => _stream.ToArray();
    }

    public class NetworkReader
    {
        private readonly byte[] _buffer;
        private int _position;

        public NetworkReader(byte[] bytes) { _buffer = bytes; }

        private int Take(int count)
        {
            if (_position + count > _buffer.Length) throw new EndOfStreamException("ReadBlittable: not enough data in buffer");
            int at = _position;
            _position += count;
            return at;
        }

        public byte ReadByte() => _buffer[Take(1)];
        public int ReadInt() => BitConverter.ToInt32(_buffer, Take(4));
        public ushort ReadUShort() => BitConverter.ToUInt16(_buffer, Take(2));
        public float ReadFloat() => BitConverter.ToSingle(_buffer, Take(4));
    }

    public static class NetworkMessages
    {
        /// <summary>A stable id for each message type, from its full name.</summary>
        public static ushort GetId<T>() => GetId(typeof(T));

        internal static ushort GetId(Type type)
        {
            unchecked
            {
                int hash = 23;
                foreach (char c in type.FullName) hash = hash * 31 + c;
                return (ushort)(hash & 0xFFFF);
            }
        }

        public static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            if (Writer<T>.write == null) throw new InvalidOperationException("No writer for " + typeof(T).Name);
            var writer = new NetworkWriter();
            writer.WriteUShort(GetId<T>());
            Writer<T>.write(writer, message);
            return writer.ToArray();
        }

        internal static Action<NetworkReader> Unpacker<T>(Action<T> handler) where T : struct, NetworkMessage =>
            reader =>
            {
                if (Reader<T>.read == null) throw new InvalidOperationException("No reader for " + typeof(T).Name);
                handler(Reader<T>.read(reader));
            };
    }

    public abstract class NetworkConnection
    {
        protected NetworkConnection(int networkConnectionId) { connectionId = networkConnectionId; }

        public int connectionId { get; }
        public bool isReady { get; set; }
        public NetworkIdentity identity { get; set; }

        public abstract void Send<T>(T message) where T : struct, NetworkMessage;
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        /// <summary>Packets sent to a remote client, waiting for its transport.</summary>
        public readonly List<byte[]> outbox = new List<byte[]>();
        internal bool isLocal;

        public NetworkConnectionToClient(int networkConnectionId) : base(networkConnectionId) { }

        public override void Send<T>(T message)
        {
            byte[] packet = NetworkMessages.Pack(message);
            if (isLocal) NetworkClient.Receive(packet);
            else outbox.Add(packet);
        }
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        public NetworkConnectionToServer() : base(0) { }
        public override void Send<T>(T message) => NetworkClient.Send(message);
    }

    public static class NetworkServer
    {
        private static readonly Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>> Handlers =
            new Dictionary<ushort, Action<NetworkConnectionToClient, NetworkReader>>();

        public static bool active { get; private set; }
        public static Dictionary<int, NetworkConnectionToClient> connections { get; } = new Dictionary<int, NetworkConnectionToClient>();
        public static NetworkConnectionToClient localConnection { get; private set; }

        public static void Listen(int maxConns)
        {
            // maxConns is ignored and no transport is started; in Mirror, Listen stores the
            // connection limit and starts the active transport's server.
            active = true;
        }

        public static void Shutdown()
        {
            active = false;
            connections.Clear();
            localConnection = null;
            Handlers.Clear();
        }

        internal static void SetLocalConnection(NetworkConnectionToClient conn)
        {
            conn.isLocal = true;
            localConnection = conn;
            AddConnection(conn);
        }

        public static bool AddConnection(NetworkConnectionToClient conn)
        {
            if (connections.ContainsKey(conn.connectionId)) return false;
            connections[conn.connectionId] = conn;
            return true;
        }

        public static void SetClientReady(NetworkConnectionToClient conn) => conn.isReady = true;

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            // requireAuthentication is ignored, so the handler runs for every connection; Mirror,
            // when it is true, skips messages from connections that are not authenticated.
            Handlers[NetworkMessages.GetId<T>()] = (conn, reader) =>
            {
                if (Reader<T>.read == null) throw new InvalidOperationException("No reader for " + typeof(T).Name);
                handler(conn, Reader<T>.read(reader));
            };
        }

        public static void SendToReady<T>(T message) where T : struct, NetworkMessage
        {
            if (!active) return;
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(connections.Values))
                if (conn.isReady) conn.Send(message);
        }

        /// <summary>A packet from a client arrives on the server.</summary>
        public static void Receive(NetworkConnectionToClient conn, byte[] packet)
        {
            var reader = new NetworkReader(packet);
            ushort id = reader.ReadUShort();
            if (Handlers.TryGetValue(id, out var handler)) handler(conn, reader);
            else Debug.LogWarning("NetworkServer: unknown message id " + id + " from connection " + conn.connectionId);
        }

        /// <summary>
        /// Only destroys the object locally; Mirror's NetworkServer.Destroy also unspawns it and
        /// tells observing clients to destroy their copies.
        /// </summary>
        public static void Destroy(GameObject obj) => UnityEngine.Object.Destroy(obj);
    }

    public static class NetworkClient
    {
        private static readonly Dictionary<ushort, Action<NetworkReader>> Handlers = new Dictionary<ushort, Action<NetworkReader>>();

        public static bool active { get; private set; }
        public static bool ready { get; set; }
        public static NetworkConnectionToServer connection { get; private set; }
        public static NetworkIdentity localPlayer { get; set; }
        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        public static void ConnectHost()
        {
            active = true;
            connection = new NetworkConnectionToServer();
            NetworkServer.SetLocalConnection(new NetworkConnectionToClient(0));
        }

        public static void Shutdown()
        {
            active = false;
            ready = false;
            connection = null;
            Handlers.Clear();
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            Handlers[NetworkMessages.GetId<T>()] = NetworkMessages.Unpacker(handler);

        public static void RegisterPrefab(GameObject prefab)
        {
            NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
            if (identity != null) prefabs[identity.assetId] = prefab;
        }

        /// <summary>Sends to the server; the host's own client hands it straight over.</summary>
        public static void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (!active) return;
            NetworkServer.Receive(NetworkServer.localConnection, NetworkMessages.Pack(message));
        }

        /// <summary>A packet from the server arrives on this client.</summary>
        public static void Receive(byte[] packet)
        {
            var reader = new NetworkReader(packet);
            ushort id = reader.ReadUShort();
            if (Handlers.TryGetValue(id, out var handler)) handler(reader);
            else Debug.LogWarning("NetworkClient: unknown message id " + id);
        }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private static uint _nextNetId;
        private uint _netId;

        /// <summary>
        /// The id comes from a static counter on first read, so every identity gets a nonzero netId
        /// without being spawned; in Mirror netId stays 0 until the server spawns the object.
        /// </summary>
        public uint netId => _netId != 0 ? _netId : (_netId = ++_nextNetId);
        public uint assetId { get; set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Adds a NetworkIdentity when the object has none, which Mirror never does from this
        /// getter.
        /// </summary>
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>() ?? gameObject.AddComponent<NetworkIdentity>();
        public uint netId => netIdentity.netId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }

        public virtual void Awake() { singleton = this; }

        /// <summary>Starts the server and this machine's own client, and readies that client.</summary>
        public virtual void StartHost()
        {
            NetworkServer.Listen(16);
            NetworkClient.ConnectHost();
            NetworkClient.ready = true;
            NetworkServer.SetClientReady(NetworkServer.localConnection);
            OnServerReady(NetworkServer.localConnection);
        }

        public virtual void StopHost()
        {
            NetworkClient.Shutdown();
            NetworkServer.Shutdown();
        }

        public virtual void OnServerReady(NetworkConnectionToClient conn) => NetworkServer.SetClientReady(conn);
    }
}
