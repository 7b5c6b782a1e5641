// Stand-in for Mirror: Transport and TransportError, plus an in-process transport whose remote clients a job
// drives by hand (connect, send messages as that client, read what the server sent it).
using System;
using System.Collections.Generic;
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

        public virtual void OnApplicationQuit()
        {
            Shutdown();
        }
    }

    /// <summary>
    /// An in-process transport. The server side is real; each "remote client" is a connection id whose
    /// messages the caller sends with <see cref="SendFromClient{T}"/> and whose received bytes are kept
    /// in <see cref="Received"/>, so a second player can join one process.
    /// </summary>
    public class LocalTransport : Transport
    {
        bool serverActive;
        int nextConnectionId = 1;

        /// <summary>The bytes the server sent to each remote client, in order.</summary>
        public readonly Dictionary<int, List<byte[]>> Received = new Dictionary<int, List<byte[]>>();

        public override bool Available() => true;

        public override bool ClientConnected() => false;

        public override void ClientConnect(string address)
        {
            OnClientError?.Invoke(TransportError.Refused, $"LocalTransport has no server at {address}: only the host runs in this process");
            OnClientDisconnected?.Invoke();
        }

        public override void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
        }

        public override void ClientDisconnect()
        {
        }

        public override Uri ServerUri() => new Uri("local://localhost");

        public override bool ServerActive() => serverActive;

        public override void ServerStart()
        {
            serverActive = true;
        }

        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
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
            if (Received.Remove(connectionId))
            {
                OnServerDisconnected?.Invoke(connectionId);
            }
        }

        public override string ServerGetClientAddress(int connectionId) => $"local-client-{connectionId}";

        public override void ServerStop()
        {
            foreach (int connectionId in new List<int>(Received.Keys))
            {
                ServerDisconnect(connectionId);
            }
            serverActive = false;
        }

        public override int GetMaxPacketSize(int channelId = Channels.Reliable) => 1200 * 1000;

        public override void Shutdown()
        {
            ServerStop();
        }

        /// <summary>Connects a new remote client to the server; returns its connection id.</summary>
        public int ConnectClient()
        {
            if (!serverActive)
            {
                Debug.LogError("LocalTransport.ConnectClient: server not started");
                return -1;
            }
            int connectionId = nextConnectionId++;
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

        /// <summary>The host client takes in what the server sent it (spawns, RPCs, ...).</summary>
        static void OnEarlyUpdate()
        {
            try
            {
                NetworkClient.NetworkEarlyUpdate();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>The server sends its dirty state.</summary>
        static void OnLateUpdate()
        {
            try
            {
                NetworkServer.NetworkLateUpdate();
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
