// Stand-in for Mirror: connections (to a client, to the server, and the host's local pair).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>One end of a connection; messages sent on it are packed with their id and handed on.</summary>
    public abstract class NetworkConnection
    {
        public const int LocalConnectionId = 0;

        public readonly int connectionId;

        public bool isAuthenticated;

        public object authenticationData;

        /// <summary>A ready connection receives state updates and spawn messages.</summary>
        public bool isReady;

        public float lastMessageTime;

        /// <summary>The player object of this connection.</summary>
        public NetworkIdentity identity { get; internal set; }

        /// <summary>The objects this connection owns.</summary>
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        public double remoteTimeStamp { get; internal set; }

        internal NetworkConnection()
        {
            lastMessageTime = Time.time;
        }

        internal NetworkConnection(int networkConnectionId) : this()
        {
            connectionId = networkConnectionId;
        }

        internal void AddOwnedObject(NetworkIdentity obj)
        {
            owned.Add(obj);
        }

        internal void RemoveOwnedObject(NetworkIdentity obj)
        {
            owned.Remove(obj);
        }

        /// <summary>Packs the message (id + fields) and sends the bytes.</summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            using (NetworkWriterPooled writer = NetworkWriterPool.Get())
            {
                NetworkMessages.Pack(message, writer);
                Send(writer.ToArraySegment(), channelId);
            }
        }

        internal abstract void Send(ArraySegment<byte> segment, int channelId = Channels.Reliable);

        public abstract void Disconnect();

        public override string ToString() => $"connection({connectionId})";
    }

    /// <summary>The server's side of a client's connection.</summary>
    public class NetworkConnectionToClient : NetworkConnection
    {
        public readonly string address;

        /// <summary>The objects this client sees.</summary>
        public readonly HashSet<NetworkIdentity> observing = new HashSet<NetworkIdentity>();

        /// <summary>Round trip time in seconds (0 for in-process connections).</summary>
        public double rtt;

        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "localhost") : base(networkConnectionId)
        {
            address = clientAddress;
        }

        internal override void Send(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            // The bytes go to the transport at once. Mirror instead adds each message to a batch
            // for its channel and hands whole batches to the transport later, so several messages
            // can share one transport send.
            Transport.active?.ServerSend(connectionId, segment, channelId);
        }

        internal void AddToObserving(NetworkIdentity netIdentity)
        {
            observing.Add(netIdentity);
            NetworkServer.ShowForConnection(netIdentity, this);
        }

        internal void RemoveFromObserving(NetworkIdentity netIdentity, bool isDestroyed)
        {
            observing.Remove(netIdentity);
            if (!isDestroyed)
            {
                NetworkServer.HideForConnection(netIdentity, this);
            }
        }

        internal void RemoveFromObservingsObservers()
        {
            foreach (NetworkIdentity netIdentity in observing)
            {
                netIdentity.RemoveObserver(this);
            }
            observing.Clear();
        }

        internal void DestroyOwnedObjects()
        {
            HashSet<NetworkIdentity> tmp = new HashSet<NetworkIdentity>(owned);
            foreach (NetworkIdentity netIdentity in tmp)
            {
                if (netIdentity != null)
                {
                    if (netIdentity.sceneId != 0)
                    {
                        NetworkServer.RemovePlayerForConnection(this, false);
                    }
                    else
                    {
                        NetworkServer.Destroy(netIdentity.gameObject);
                    }
                }
            }
            owned.Clear();
        }

        public override void Disconnect()
        {
            isReady = false;
            Transport.active?.ServerDisconnect(connectionId);
        }
    }

    /// <summary>The host's own client as the server sees it: messages queue for the host client.</summary>
    public class LocalConnectionToClient : NetworkConnectionToClient
    {
        internal LocalConnectionToServer connectionToServer;

        internal bool disconnectedFlag;

        public LocalConnectionToClient() : base(LocalConnectionId)
        {
        }

        internal override void Send(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            byte[] copy = new byte[segment.Count];
            Array.Copy(segment.Array, segment.Offset, copy, 0, segment.Count);
            connectionToServer.queue.Enqueue(copy);
        }

        public override void Disconnect()
        {
            DisconnectInternal();
            connectionToServer.DisconnectInternal();
        }

        internal void DisconnectInternal()
        {
            isReady = false;
            RemoveFromObservingsObservers();
        }
    }

    /// <summary>The client's side of its connection to the server.</summary>
    public class NetworkConnectionToServer : NetworkConnection
    {
        public double rtt => NetworkTime.rtt;

        internal override void Send(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            Transport.active?.ClientSend(segment, channelId);
        }

        public override void Disconnect()
        {
            isReady = false;
            NetworkClient.ready = false;
            Transport.active?.ClientDisconnect();
        }
    }

    /// <summary>The host client's connection to its own server: sends run on the server at once.</summary>
    public class LocalConnectionToServer : NetworkConnectionToServer
    {
        internal LocalConnectionToClient connectionToClient;

        internal readonly Queue<byte[]> queue = new Queue<byte[]>();

        bool connectedEventPending;
        bool disconnectedEventPending;

        internal void QueueConnectedEvent() => connectedEventPending = true;

        internal void QueueDisconnectedEvent() => disconnectedEventPending = true;

        internal override void Send(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (segment.Count == 0)
            {
                Debug.LogError("LocalConnection.SendBytes cannot send zero bytes");
                return;
            }
            byte[] copy = new byte[segment.Count];
            Array.Copy(segment.Array, segment.Offset, copy, 0, segment.Count);
            NetworkServer.OnTransportData(connectionId, new ArraySegment<byte>(copy), channelId);
        }

        /// <summary>Runs the queued connect event and the messages the server sent to the host client.</summary>
        internal void Update()
        {
            if (connectedEventPending)
            {
                connectedEventPending = false;
                NetworkClient.OnConnectedEvent?.Invoke();
            }
            while (queue.Count > 0)
            {
                byte[] message = queue.Dequeue();
                NetworkClient.OnTransportData(new ArraySegment<byte>(message), Channels.Reliable);
            }
            if (disconnectedEventPending)
            {
                disconnectedEventPending = false;
                NetworkClient.OnDisconnectedEvent?.Invoke();
            }
        }

        internal void DisconnectInternal()
        {
            isReady = false;
            NetworkClient.ready = false;
        }

        public override void Disconnect()
        {
            connectionToClient.DisconnectInternal();
            DisconnectInternal();
            NetworkServer.RemoveLocalConnection();
            QueueDisconnectedEvent();
        }
    }
}
