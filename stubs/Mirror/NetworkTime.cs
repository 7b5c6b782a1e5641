// Stand-in for Mirror: NetworkTime (the server's clock; in one process it is the local clock).
using UnityEngine;

namespace Mirror
{
    public static class NetworkTime
    {
        public static float PingInterval = 2;

        /// <summary>Seconds since the network started, on the engine's clock.</summary>
        public static double localTime => Time.unscaledTimeAsDouble - startTime;

        /// <summary>The server's time; host and server share one clock here.</summary>
        public static double time => localTime;

        public static double offset => 0;

        /// <summary>Round trip time in seconds; 0 between the host and itself.</summary>
        public static double rtt => 0;

        public static double rttVariance => 0;

        public static double predictedTime => time;

        static double startTime;

        public static void ResetStatics()
        {
            startTime = Time.unscaledTimeAsDouble;
        }

        internal static void OnServerPing(NetworkConnectionToClient conn, NetworkPingMessage message)
        {
            NetworkPongMessage pongMessage = new NetworkPongMessage
            {
                localTime = message.localTime,
                predictionErrorUnadjusted = 0,
                predictionErrorAdjusted = 0
            };
            conn.Send(pongMessage, Channels.Unreliable);
        }
    }
}
