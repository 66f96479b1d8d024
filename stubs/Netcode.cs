// Stand-in for Unity Netcode for GameObjects: a host and its clients joined over TCP on 127.0.0.1, named
// messages handled on the receiver's frame loop, and buffers that read and write strings. Not Netcode.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced,
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private int _length;

        public FastBufferWriter(int size, Allocator allocator)
        {
            _buffer = new byte[size];
        }

        /// <summary>The length, then UTF-16 characters.</summary>
        public void WriteValueSafe(string s)
        {
            byte[] characters = Encoding.Unicode.GetBytes(s);
            if (_length + 4 + characters.Length > _buffer.Length)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            BitConverter.GetBytes(s.Length).CopyTo(_buffer, _length);
            characters.CopyTo(_buffer, _length + 4);
            _length += 4 + characters.Length;
        }

        internal byte[] ToArray()
        {
            return _buffer.Take(_length).ToArray();
        }

        /// <summary>
        /// Does nothing, and the allocator given to the constructor is ignored; Netcode's
        /// FastBufferWriter frees its native buffer here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;

        internal FastBufferReader(byte[] data)
        {
            _data = data;
        }

        public void ReadValueSafe(out string s)
        {
            int length = _position + 4 <= _data.Length ? BitConverter.ToInt32(_data, _position) : -1;
            if (length < 0 || _position + 4 + length * 2L > _data.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            s = Encoding.Unicode.GetString(_data, _position + 4, length * 2);
            _position += 4 + length * 2;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _network;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager network)
        {
            _network = network;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            _network.Send(messageName, clientId, messageStream.ToArray());
        }

        /// <summary>A message with no handler is dropped.</summary>
        internal void Deliver(ulong senderClientId, string messageName, byte[] data)
        {
            HandleNamedMessageDelegate handler;
            if (_handlers.TryGetValue(messageName, out handler))
            {
                handler(senderClientId, new FastBufferReader(data));
            }
        }
    }

    /// <summary>The host listens on 127.0.0.1 at Port and is client 0; clients get 1, 2, ... and talk to the host only.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private readonly ConcurrentQueue<Tuple<ulong, string, byte[]>> _inbox = new ConcurrentQueue<Tuple<ulong, string, byte[]>>();
        private readonly Dictionary<ulong, TcpClient> _connections = new Dictionary<ulong, TcpClient>();
        private TcpListener _listener;
        private ulong _nextClientId;

        public static NetworkManager Singleton { get; private set; }

        public int Port = 7777;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
        }

        public bool StartHost()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Loopback, Port);
                _listener.Start();
            }
            catch (SocketException ex)
            {
                Console.WriteLine("[Error:Netcode] " + ex.Message);
                return false;
            }
            _nextClientId = 1;
            Begin(ServerClientId, true);
            TcpListener listener = _listener;
            Background(() =>
            {
                while (true)
                {
                    TcpClient connection = listener.AcceptTcpClient();
                    connection.NoDelay = true;
                    ulong clientId;
                    lock (_connections)
                    {
                        clientId = _nextClientId++;
                        _connections[clientId] = connection;
                    }
                    new BinaryWriter(connection.GetStream()).Write(clientId);
                    Console.WriteLine("[Info:Netcode] Client " + clientId + " connected.");
                    Receive(connection, clientId);
                }
            });
            return true;
        }

        /// <summary>
        /// Nothing refuses a second start while connected: the new connection replaces the old one
        /// in _connections, and the old socket stays open with its receive loop running; Netcode
        /// refuses to start while an instance is already running.
        /// </summary>
        public bool StartClient()
        {
            TcpClient connection = new TcpClient { NoDelay = true };
            ulong clientId;
            try
            {
                connection.Connect(IPAddress.Loopback, Port);
                clientId = new BinaryReader(connection.GetStream()).ReadUInt64();
            }
            catch (Exception ex) when (ex is SocketException || ex is IOException)
            {
                Console.WriteLine("[Error:Netcode] " + ex.Message);
                connection.Dispose();
                return false;
            }
            _connections[ServerClientId] = connection;
            Begin(clientId, false);
            Receive(connection, ServerClientId);
            return true;
        }

        public void Shutdown()
        {
            _listener?.Stop();
            _listener = null;
            lock (_connections)
            {
                foreach (TcpClient connection in _connections.Values)
                {
                    connection.Dispose();
                }
                _connections.Clear();
            }
            IsServer = false;
            IsClient = false;
            CustomMessagingManager = null;
        }

        private void Begin(ulong localClientId, bool host)
        {
            _inbox.Clear();
            LocalClientId = localClientId;
            IsServer = host;
            IsClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        internal void Send(string messageName, ulong clientId, byte[] data)
        {
            if (clientId == LocalClientId)
            {
                _inbox.Enqueue(Tuple.Create(LocalClientId, messageName, data));
                return;
            }

            TcpClient connection;
            lock (_connections)
            {
                if (!_connections.TryGetValue(IsServer ? clientId : ServerClientId, out connection))
                {
                    throw new InvalidOperationException("No connection to client " + clientId + ".");
                }
            }
            lock (connection)
            {
                BinaryWriter writer = new BinaryWriter(connection.GetStream());
                writer.Write(messageName);
                writer.Write(data.Length);
                writer.Write(data);
            }
        }

        private void Receive(TcpClient connection, ulong senderClientId)
        {
            Background(() =>
            {
                BinaryReader reader = new BinaryReader(connection.GetStream());
                while (true)
                {
                    string messageName = reader.ReadString();
                    byte[] data = reader.ReadBytes(reader.ReadInt32());
                    _inbox.Enqueue(Tuple.Create(senderClientId, messageName, data));
                }
            });
        }

        private static void Background(Action work)
        {
            // Each loop ends when its socket is closed.
            new Thread(() =>
            {
                try
                {
                    // When the host closes its sockets, a client's receive loop just ends here and
                    // the client stays IsClient; Netcode shuts a client down when it loses the
                    // server.
                    work();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        private void Update()
        {
            Tuple<ulong, string, byte[]> message;
            while (_inbox.TryDequeue(out message))
            {
                CustomMessagingManager?.Deliver(message.Item1, message.Item2, message.Item3);
            }
        }
    }
}
