// Stand-in for Mirror: network discovery's request and response messages (Mirror.Discovery).
using System;
using System.Net;

namespace Mirror.Discovery
{
    public struct ServerRequest : NetworkMessage
    {
    }

    public struct ServerResponse : NetworkMessage
    {
        /// <summary>The server that sent this message (not sent over the wire).</summary>
        public IPEndPoint EndPoint { get; set; }

        public Uri uri;

        /// <summary>Tells apart servers reached through several addresses.</summary>
        public long serverId;
    }
}
