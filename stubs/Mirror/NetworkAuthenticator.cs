// Stand-in for Mirror: NetworkAuthenticator, the hook that accepts or rejects a connection before play.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Mirror
{
    [Serializable]
    public class UnityEventNetworkConnection : UnityEvent<NetworkConnectionToClient>
    {
    }

    /// <summary>Base of the game's authenticator; the NetworkManager listens to its two events.</summary>
    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        /// <summary>Raised on the server when a connection is accepted.</summary>
        public UnityEventNetworkConnection OnServerAuthenticated = new UnityEventNetworkConnection();

        /// <summary>Raised on the client when the server accepted it.</summary>
        public UnityEvent OnClientAuthenticated = new UnityEvent();

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        /// <summary>Called on the server for each new connection; call ServerAccept or ServerReject.</summary>
        public virtual void OnServerAuthenticate(NetworkConnectionToClient conn)
        {
        }

        protected void ServerAccept(NetworkConnectionToClient conn)
        {
            OnServerAuthenticated.Invoke(conn);
        }

        protected void ServerReject(NetworkConnectionToClient conn)
        {
            conn.Disconnect();
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        /// <summary>Called on the client once connected; call ClientAccept or ClientReject.</summary>
        public virtual void OnClientAuthenticate()
        {
        }

        protected void ClientAccept()
        {
            OnClientAuthenticated.Invoke();
        }

        protected void ClientReject()
        {
            NetworkClient.connection.isAuthenticated = false;
            NetworkClient.connection.Disconnect();
        }
    }
}
