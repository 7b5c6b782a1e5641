// Stand-in for Mirror: Transport and TransportError, plus a transport that carries Mirror's messages over TCP
// sockets between processes on this machine (the host listens on its port, a client dials networkAddress), and
// whose in-process remote clients a job drives by hand (connect, send messages as that client, read what the
// server sent it).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    public enum TransportError : byte
    {
        DnsResolve,
        Refused,
        Timeout,
        Congestion,
        InvalidReceive,
        InvalidSend,
        ConnectionClosed,
        Unexpected
    }

    /// <summary>Moves bytes between server and clients; NetworkServer and NetworkClient hook its events.</summary>
    public abstract class Transport : MonoBehaviour
    {
        /// <summary>The transport in use (the NetworkManager's).</summary>
        public static Transport active;

        public Action OnClientConnected;
        public Action<ArraySegment<byte>, int> OnClientDataReceived;
        public Action<ArraySegment<byte>, int> OnClientDataSent;
        public Action<TransportError, string> OnClientError;
        public Action<Exception> OnClientTransportException;
        public Action OnClientDisconnected;

        public Action<int> OnServerConnected;
        public Action<int, ArraySegment<byte>, int> OnServerDataReceived;
        public Action<int, ArraySegment<byte>, int> OnServerDataSent;
        public Action<int, TransportError, string> OnServerError;
        public Action<int, Exception> OnServerTransportException;
        public Action<int> OnServerDisconnected;

        public abstract bool Available();
        public abstract bool ClientConnected();
        public abstract void ClientConnect(string address);
        public abstract void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable);
        public abstract void ClientDisconnect();
        public abstract Uri ServerUri();
        public abstract bool ServerActive();
        public abstract void ServerStart();
        public abstract void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable);
        public abstract void ServerDisconnect(int connectionId);
        public abstract string ServerGetClientAddress(int connectionId);
        public abstract void ServerStop();
        public abstract int GetMaxPacketSize(int channelId = Channels.Reliable);
        public abstract void Shutdown();

        /// <summary>Hands what arrived to the client's events; the network loop calls it early each frame.</summary>
        public virtual void ClientEarlyUpdate()
        {
        }

        /// <summary>Hands what arrived to the server's events; the network loop calls it early each frame.</summary>
        public virtual void ServerEarlyUpdate()
        {
        }

        public virtual void OnApplicationQuit()
        {
            Shutdown();
        }
    }

    /// <summary>
    /// A TCP transport between processes, with in-process remote clients beside it. The server listens on
    /// <see cref="port"/>; a client dials networkAddress (a host name or address, optionally "address:port") on
    /// it. Each message goes as one frame (length, channel, bytes); threads read the sockets and the network loop
    /// hands what arrived to the events on the engine's thread. An in-process "remote client" is a connection id
    /// whose messages the caller sends with <see cref="SendFromClient{T}"/> and whose received bytes are kept in
    /// <see cref="Received"/>.
    /// </summary>
    public class LocalTransport : Transport
    {
        /// <summary>The port the server listens on and a client dials (0: the server takes any free one); the
        /// setting GAME_PORT, where set, stands in for it (the tests' hosts take any free one).</summary>
        public ushort port = 7777;

        ushort Port => ushort.TryParse(Environment.GetEnvironmentVariable("GAME_PORT"), out ushort setting) ? setting : port;

        bool serverActive;
        int nextConnectionId = 1;

        /// <summary>The bytes the server sent to each remote client, in order.</summary>
        public readonly Dictionary<int, List<byte[]>> Received = new Dictionary<int, List<byte[]>>();

        TcpListener listener;
        readonly ConcurrentDictionary<int, TcpClient> sockets = new ConcurrentDictionary<int, TcpClient>();
        readonly ConcurrentQueue<(int connectionId, byte[] data, int channelId)> serverEvents = new ConcurrentQueue<(int, byte[], int)>();

        TcpClient client;
        bool clientConnected;
        readonly ConcurrentQueue<(TcpClient socket, byte[] data, int channelId, string error)> clientEvents = new ConcurrentQueue<(TcpClient, byte[], int, string)>();

        // event kinds in the queues: data, or a connect (null data) / disconnect (empty data) mark
        static readonly byte[] Disconnected = new byte[0];

        /// <summary>The port the server listens on once started.</summary>
        public int ListeningPort => listener != null ? ((IPEndPoint)listener.LocalEndpoint).Port : 0;

        public override bool Available() => true;

        public override bool ClientConnected() => clientConnected;

        public override void ClientConnect(string address)
        {
            string host = address;
            int dialPort = Port;
            int colon = address.LastIndexOf(':');
            if (colon > 0 && int.TryParse(address.Substring(colon + 1), out int given))
            {
                host = address.Substring(0, colon);
                dialPort = given;
            }
            TcpClient socket = new TcpClient { NoDelay = true };
            client = socket;
            new Thread(() =>
            {
                try
                {
                    socket.Connect(host, dialPort);
                }
                catch (Exception e)
                {
                    clientEvents.Enqueue((socket, null, 0, $"could not connect to {host}:{dialPort}: {e.Message}"));
                    clientEvents.Enqueue((socket, Disconnected, 0, null));
                    return;
                }
                clientEvents.Enqueue((socket, null, 0, null));
                ReadFrames(socket, (data, channelId) => clientEvents.Enqueue((socket, data, channelId, null)));
                clientEvents.Enqueue((socket, Disconnected, 0, null));
            }) { IsBackground = true, Name = "LocalTransport client" }.Start();
        }

        public override void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (!clientConnected)
            {
                return;
            }
            if (WriteFrame(client, segment, channelId))
            {
                OnClientDataSent?.Invoke(segment, channelId);
            }
            else
            {
                ClientDisconnect();
            }
        }

        public override void ClientDisconnect()
        {
            if (client == null)
            {
                return;
            }
            client.Close();
            client = null;
            clientConnected = false;
            OnClientDisconnected?.Invoke();
        }

        public override void ClientEarlyUpdate()
        {
            while (clientEvents.TryDequeue(out (TcpClient socket, byte[] data, int channelId, string error) e))
            {
                // what a socket closed here still sent is dropped
                if (e.socket != client)
                {
                    continue;
                }
                if (e.error != null)
                {
                    OnClientError?.Invoke(TransportError.Refused, e.error);
                }
                else if (e.data == null)
                {
                    clientConnected = true;
                    OnClientConnected?.Invoke();
                }
                else if (e.data == Disconnected)
                {
                    clientConnected = false;
                    client = null;
                    OnClientDisconnected?.Invoke();
                }
                else if (clientConnected)
                {
                    OnClientDataReceived?.Invoke(new ArraySegment<byte>(e.data), e.channelId);
                }
            }
        }

        public override Uri ServerUri() => new Uri($"tcp4://localhost:{ListeningPort}");

        public override bool ServerActive() => serverActive;

        public override void ServerStart()
        {
            serverActive = true;
            try
            {
                listener = new TcpListener(IPAddress.Any, Port);
                listener.Start();
            }
            catch (SocketException e)
            {
                listener = null;
                Debug.LogWarning($"LocalTransport: cannot listen on port {Port} ({e.Message}): only clients in this process can join");
                return;
            }
            TcpListener listening = listener;
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient socket;
                    try
                    {
                        socket = listening.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    socket.NoDelay = true;
                    int connectionId = Interlocked.Increment(ref nextConnectionId) - 1;
                    sockets[connectionId] = socket;
                    serverEvents.Enqueue((connectionId, null, 0));
                    new Thread(() =>
                    {
                        ReadFrames(socket, (data, channelId) => serverEvents.Enqueue((connectionId, data, channelId)));
                        serverEvents.Enqueue((connectionId, Disconnected, 0));
                    }) { IsBackground = true, Name = "LocalTransport connection " + connectionId }.Start();
                }
            }) { IsBackground = true, Name = "LocalTransport listener" }.Start();
        }

        public override void ServerEarlyUpdate()
        {
            while (serverEvents.TryDequeue(out (int connectionId, byte[] data, int channelId) e))
            {
                if (e.data == null)
                {
                    OnServerConnected?.Invoke(e.connectionId);
                }
                else if (e.data == Disconnected)
                {
                    // a connection closed here was reported when it was closed
                    if (sockets.TryRemove(e.connectionId, out TcpClient socket))
                    {
                        socket.Close();
                        OnServerDisconnected?.Invoke(e.connectionId);
                    }
                }
                else if (sockets.ContainsKey(e.connectionId))
                {
                    OnServerDataReceived?.Invoke(e.connectionId, new ArraySegment<byte>(e.data), e.channelId);
                }
            }
        }

        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (sockets.TryGetValue(connectionId, out TcpClient socket))
            {
                if (WriteFrame(socket, segment, channelId))
                {
                    OnServerDataSent?.Invoke(connectionId, segment, channelId);
                }
                else
                {
                    ServerDisconnect(connectionId);
                }
                return;
            }
            if (!Received.TryGetValue(connectionId, out List<byte[]> list))
            {
                return;
            }
            byte[] copy = new byte[segment.Count];
            Array.Copy(segment.Array, segment.Offset, copy, 0, segment.Count);
            list.Add(copy);
            OnServerDataSent?.Invoke(connectionId, segment, channelId);
        }

        public override void ServerDisconnect(int connectionId)
        {
            bool known = Received.Remove(connectionId);
            if (sockets.TryRemove(connectionId, out TcpClient socket))
            {
                socket.Close();
                known = true;
            }
            if (known)
            {
                OnServerDisconnected?.Invoke(connectionId);
            }
        }

        public override string ServerGetClientAddress(int connectionId) =>
            sockets.TryGetValue(connectionId, out TcpClient socket) && socket.Client?.RemoteEndPoint is IPEndPoint endPoint
                ? endPoint.Address.ToString() : $"local-client-{connectionId}";

        public override void ServerStop()
        {
            foreach (int connectionId in new List<int>(Received.Keys))
            {
                ServerDisconnect(connectionId);
            }
            foreach (int connectionId in new List<int>(sockets.Keys))
            {
                ServerDisconnect(connectionId);
            }
            listener?.Stop();
            listener = null;
            serverEvents.Clear();
            serverActive = false;
        }

        public override int GetMaxPacketSize(int channelId = Channels.Reliable) => 1200 * 1000;

        public override void Shutdown()
        {
            ClientDisconnect();
            clientEvents.Clear();
            ServerStop();
        }

        /// <summary>Writes one frame: its length (4 bytes, little-endian), the channel (1 byte), the bytes.</summary>
        static bool WriteFrame(TcpClient socket, ArraySegment<byte> segment, int channelId)
        {
            try
            {
                byte[] frame = new byte[segment.Count + 5];
                BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), segment.Count);
                frame[4] = (byte)channelId;
                Array.Copy(segment.Array, segment.Offset, frame, 5, segment.Count);
                socket.GetStream().Write(frame, 0, frame.Length);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException || e is SocketException)
            {
                return false;
            }
        }

        /// <summary>Reads frames until the socket closes, handing each on.</summary>
        static void ReadFrames(TcpClient socket, Action<byte[], int> received)
        {
            try
            {
                Stream stream = socket.GetStream();
                byte[] header = new byte[5];
                while (true)
                {
                    stream.ReadExactly(header, 0, 5);
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 0 || length > 1200 * 1000)
                    {
                        return;
                    }
                    byte[] data = new byte[length];
                    stream.ReadExactly(data, 0, length);
                    received(data, header[4]);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException || e is SocketException)
            {
            }
        }

        /// <summary>Connects a new remote client to the server; returns its connection id.</summary>
        public int ConnectClient()
        {
            if (!serverActive)
            {
                Debug.LogError("LocalTransport.ConnectClient: server not started");
                return -1;
            }
            int connectionId = Interlocked.Increment(ref nextConnectionId) - 1;
            Received[connectionId] = new List<byte[]>();
            OnServerConnected?.Invoke(connectionId);
            return connectionId;
        }

        /// <summary>Sends a message to the server as the given remote client.</summary>
        public void SendFromClient<T>(int connectionId, T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            using (NetworkWriterPooled writer = NetworkWriterPool.Get())
            {
                NetworkMessages.Pack(message, writer);
                byte[] copy = writer.ToArray();
                OnServerDataReceived?.Invoke(connectionId, new ArraySegment<byte>(copy), channelId);
            }
        }

        /// <summary>Disconnects a remote client as if it left.</summary>
        public void DisconnectClient(int connectionId)
        {
            ServerDisconnect(connectionId);
        }

        /// <summary>The messages of type T the server sent to a remote client, decoded.</summary>
        public List<T> ReceivedMessages<T>(int connectionId) where T : struct, NetworkMessage
        {
            List<T> result = new List<T>();
            if (!Received.TryGetValue(connectionId, out List<byte[]> list))
            {
                return result;
            }
            ushort id = NetworkMessageId<T>.Id;
            foreach (byte[] bytes in list)
            {
                NetworkReader reader = new NetworkReader(bytes);
                if (NetworkMessages.UnpackId(reader, out ushort msgType) && msgType == id)
                {
                    result.Add(reader.Read<T>());
                }
            }
            return result;
        }
    }

    /// <summary>Runs the network updates from the engine's loop, as Mirror's NetworkLoop does in Unity's.</summary>
    internal static class NetworkLoop
    {
        static bool hooked;

        internal static void Hook()
        {
            if (hooked)
            {
                return;
            }
            hooked = true;
            EngineLoop.EarlyUpdate += OnEarlyUpdate;
            EngineLoop.EndOfFrame += OnLateUpdate;
            EngineLoop.Resetting += OnResetting;
        }

        /// <summary>The server takes in what its clients sent; the client what the server sent it (spawns, RPCs, ...).</summary>
        static void OnEarlyUpdate()
        {
            try
            {
                NetworkServer.NetworkEarlyUpdate();
                NetworkClient.NetworkEarlyUpdate();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>The server sends its dirty state; a remote client the state it owns.</summary>
        static void OnLateUpdate()
        {
            try
            {
                NetworkServer.NetworkLateUpdate();
                NetworkClient.NetworkLateUpdate();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>An engine reset ends any running host.</summary>
        static void OnResetting()
        {
            NetworkManager.ResetStatics();
            NetworkIdentity.ResetNextNetworkId();
        }
    }
}
