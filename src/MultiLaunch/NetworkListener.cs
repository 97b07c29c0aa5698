/*
 * Accepts TCP clients on a fixed port on all local addresses and gives each one its own
 * NetworkConnection on a new thread. Open connections are kept in a locked list so Stop can close
 * them. Connections call back into OnConnectionClosed, OnClientConnected, OnMessageReceived and
 * OnRequestReceived, which raise events whose handlers reply by changing the args' Message. Start
 * blocks its caller until accepting fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MultiLaunch
{
    public class NetworkListener
    {
        private readonly TcpListener _listener;
        private bool _isRunning;
        /// <summary>
        /// Holds only the most recently started connection thread.
        /// </summary>
        private Thread _connectionThread;
        private readonly List<NetworkConnection> _networkConnections = new List<NetworkConnection>();

        public NetworkListener()
        {
            _listener = new TcpListener(IPAddress.Any, NetworkConstants.PORT);
        }

        public event EventHandler<LauncherEventArgs> ClientConnected;

        public event EventHandler<LauncherEventArgs> MessageReceived;

        public event EventHandler<LauncherEventArgs> RequestReceived;

        public string Token { get; set; }

        public void Start()
        {
            _listener.Start();
            _isRunning = true;
            while (_isRunning)
            {
                TcpClient client;
                try
                {
                    // Throws once Stop closes the listener, which ends Start.
                    client = _listener.AcceptTcpClient();
                }
                catch
                {
                    // Socket closed?
                    _isRunning = false;
                    break;
                }

                // Every open connection is kept here until it closes, so Stop can close them all.
                var networkConnection = new NetworkConnection(this, client);
                lock (_networkConnections)
                {
                    _networkConnections.Add(networkConnection);
                }

                _connectionThread = new Thread(networkConnection.Start);
                _connectionThread.Start();
            }
        }

        public void Stop()
        {
            _listener?.Stop();
            lock (_networkConnections)
            {
                // A copy is iterated because each Close calls OnConnectionClosed, which removes
                // from the same list; the lock is re-entrant on one thread, so that nested lock
                // does not block.
                foreach (var networkConnection in _networkConnections.ToArray())
                {
                    networkConnection.Close();
                }
            }
        }

        internal void OnConnectionClosed(NetworkConnection networkConnection)
        {
            lock (_networkConnections)
            {
                _networkConnections.Remove(networkConnection);
            }
        }

        internal bool OnMessageReceived(string remoteEndPoint, string message)
        {
            var handler = MessageReceived;
            var args = new LauncherEventArgs(remoteEndPoint, message);
            handler?.Invoke(this, args);

            // True when no handler changed Message, including when no handler is attached.
            return args.Message == message;
        }

        internal void OnClientConnected(string remoteEndPoint)
        {
            ClientConnected?.Invoke(this, new LauncherEventArgs(remoteEndPoint, string.Empty));
        }

        /// <summary>
        /// With no handler the reply is empty; otherwise it is whatever the handler left in
        /// Message, the request itself if unchanged.
        /// </summary>
        internal string OnRequestReceived(string remoteEndPoint, string message)
        {
            var handler = RequestReceived;
            if (handler == null)
            {
                return string.Empty;
            }

            var args = new LauncherEventArgs(remoteEndPoint, message);
            handler.Invoke(this, args);

            return args.Message;
        }
    }
}
