using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Logging;

namespace Alrinor.Disto.Api.Communication
{
    internal class CTcpListener : ThreadWork, IListener, IConnectionManager, IDisposable
    {
        public static String Key(Socket p_Socket) { return p_Socket.RemoteEndPoint.ToString(); }

        /// <summary>
        /// First byte of the two-byte loopback shutdown message; the second byte is '\r'.
        /// </summary>
        private const char                          TERMINATE               = 't';
        private ConnectionAcceptHandler            _ConnectionAccept;
        private SocketClosedHandler                _ConnectionClosed;
        private DataRecvHandler                    _DataRecv;
        /// <summary>
        /// Locks _ClientSockets, which both the loop thread and callers of the connection methods
        /// change.
        /// </summary>
        private object                            _Guard = new Object();
        /// <summary>
        /// Accepted connections that Listen watches, keyed by Key; loopback connections are
        /// included.
        /// </summary>
        private Dictionary<String, Socket>        _ClientSockets;
        /// <summary>
        /// Listening sockets, used only by the loop thread; Listen tells server sockets from client
        /// sockets by membership here.
        /// </summary>
        private IList<Socket>                     _ServerSockets;
        private int[]                             _Ports;
        private readonly ILog                     _Logger;

        /// <summary>
        /// Custom accessors keep the delegates in private fields so this class can test them for
        /// null and invoke them directly.
        /// </summary>
        public event ConnectionAcceptHandler ConnectionAccept
        {
            add { _ConnectionAccept += value; }
            remove { _ConnectionAccept -= value; }
        }
        public event SocketClosedHandler ConnectionClosed
        {
            add { _ConnectionClosed += value; }
            remove { _ConnectionClosed -= value; }
        }
        public event DataRecvHandler DataRecv
        {
            add { _DataRecv += value; }
            remove { _DataRecv -= value; }
        }

        public int[] Ports
        {
            get { return _Ports; }
        }

        public ILog Logger
        {
            get { return _Logger; }
        }


        /// <summary>
        /// Every socket is bound while constructing, so a port already in use fails here with the
        /// exception thrown by Bind.
        /// </summary>
        public CTcpListener(String p_ThreadName, Int32[] p_Ports, ILog p_Logger)
            : base(p_ThreadName)
        {
            _Logger = p_Logger;
            _Ports = p_Ports;

            _ClientSockets = new Dictionary<String, Socket>();
            _ServerSockets = new List<Socket>();

            // An empty host name makes Dns.GetHostAddresses return the local host's addresses.
            IPAddress[] addresses = Dns.GetHostAddresses(String.Empty);

            // With no local addresses, construction is aborted before any socket is bound.
            if (addresses.Length <= 0)
            {
                throw new CExceptionCommunication();
            }
            _AddServerSocket(IPAddress.Parse("127.0.0.1"), _GetInternalPort());

            for (int i = 0; i < _Ports.Length; ++i)
            {
                int port = _Ports[i];
                foreach (IPAddress address in addresses)
                {
                    _AddServerSocket(address, port);
                }
            }
        }


        /// <summary>
        /// Returns the smallest configured port: the first pass takes Math.Max(-1, port), which is
        /// that port, and later passes keep the minimum. With {5000, 4000, 6000} the value goes
        /// 5000, 4000, 4000. An empty array returns -1. Terminate calls this again to reach the
        /// same loopback socket.
        /// </summary>
        private int _GetInternalPort()
        {
            int internalPort = -1;
            for (int i = 0; i < _Ports.Length; ++i)
            {
                if (internalPort < 0)
                {
                    internalPort = Math.Max(internalPort, _Ports[i]);
                }
                else
                {
                    internalPort = Math.Min(internalPort, _Ports[i]);
                }
            }
            _Logger.Debug("TCP listener is using port " + internalPort + " for internal loopback communication channel");
            return internalPort;
        }


        /// <summary>
        /// IPv6 addresses are skipped because _CreateServerSocket always makes an IPv4 socket,
        /// which cannot bind an IPv6 address.
        /// </summary>
        private void _AddServerSocket(IPAddress p_Addr, int p_Port)
        {
            if (p_Addr.AddressFamily != AddressFamily.InterNetworkV6)
            {
                _ServerSockets.Add(_CreateServerSocket(p_Addr, p_Port));
            }
        }


        private Socket _CreateServerSocket(IPAddress p_Addr, int p_Port)
        {
            Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            Socket.Bind(new IPEndPoint(p_Addr, p_Port));
            // Allows a backlog of 5 pending connections per listening socket.
            Socket.Listen(5);

            _Logger.Info("listening socket on: " + Socket.LocalEndPoint.ToString());

            return Socket;
        }


        /// <summary>
        /// Used only by Terminate to open the loopback control connection.
        /// </summary>
        private Socket _CreateClientSocket(IPAddress p_Addr, int p_Port)
        {
            Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            Socket.Connect(new IPEndPoint(p_Addr, p_Port));

            _Logger.Info("connected socket to: " + Socket.RemoteEndPoint.ToString());

            return Socket;
        }


        ~CTcpListener()
        {
        }


        public void Dispose()
        {
        }


        /// <summary>
        /// Handles one round of readiness. Select drops every socket that is not readable from
        /// readSockets, so the loop below sees only readable ones. The list is rebuilt on each call
        /// so that connections added or removed in the previous round are included. Returns true
        /// once the loopback peer has sent the terminate message, whatever else was read that round.
        /// </summary>
        public Boolean Listen()
        {
            Boolean terminate = false;
            ArrayList readSockets = new ArrayList();

            foreach (Socket socket in _ServerSockets)
            {
                readSockets.Add(socket);
            }

            // RemoveConnection changes the dictionary from other threads, so it is copied under
            // the lock, and a socket it closed meanwhile only ends this round.
            Monitor.Enter(_Guard);
            try
            {
                foreach (Socket socket in _ClientSockets.Values)
                {
                    readSockets.Add(socket);
                }
            }
            finally
            {
                Monitor.Exit(_Guard);
            }

            try
            {
                // The timeout is in microseconds, so Int32.MaxValue is about 36 minutes; if it
                // passes with nothing readable, Select empties the list, this round returns false,
                // and ThreadMain calls Listen again.
                Socket.Select(readSockets, null, null, Int32.MaxValue);
            }
            catch (ObjectDisposedException)
            {
                // A socket closed by another thread makes Select throw; the round ends without
                // terminating and the next round rebuilds the list from the current dictionary.
                return terminate;
            }


            for (Int32 i = 0; i < readSockets.Count; ++i)
            {
                Socket readableSocket = (Socket) readSockets[i];

                // Membership in _ServerSockets, not the address, decides whether to accept or to
                // read.
                if (_ServerSockets.Contains(readableSocket))
                {
                    _HandleReadableServerSocket(readableSocket);
                }
                else
                {
                    // The OR keeps terminate set once any socket in the round has delivered the
                    // shutdown message.
                    terminate |= _HandleReadableClientSocket(readableSocket);
                }
            }
            return terminate;
        }


        /// <summary>
        /// Accept does not wait here because Select reported the listening socket readable.
        /// </summary>
        private void _HandleReadableServerSocket(Socket p_ReadableServerSocket)
        {
            Socket newSocket = p_ReadableServerSocket.Accept();
            IPEndPoint remoteEndPoint = (IPEndPoint) newSocket.RemoteEndPoint;

            _Logger.Info("accepted connection from: " + remoteEndPoint.ToString());


            // Loopback peers, such as the one Terminate opens, are tracked straight away without
            // asking the ConnectionAccept handler.
            if (remoteEndPoint.Address.ToString().Equals("127.0.0.1")) // connection from LPM?
            {
                _Logger.Debug("handling internal connection: " + remoteEndPoint.ToString());
                _AddConnection(newSocket);
            }
            else
            {
                _Logger.Debug("handling external connection: " + remoteEndPoint.ToString());
                _NotifyConnectionAccept(newSocket);
            }
        }


        /// <summary>
        /// The ConnectionAccept handler decides whether the socket is watched: true adds it to
        /// _ClientSockets so later data raises DataRecv, false leaves it out of Listen's select
        /// set. With no handler the socket is closed through _DisposeSocket, which also raises
        /// ConnectionClosed for it.
        /// </summary>
        private void _NotifyConnectionAccept(Socket p_NewSocket)
        {
            if (_ConnectionAccept != null)
            {
                Boolean isListening = _ConnectionAccept(this, p_NewSocket);

                if (isListening)
                {
                    _Logger.Info("listening on connection from: " + p_NewSocket.RemoteEndPoint.ToString());
                    _AddConnection(p_NewSocket);
                }
                else
                {
                    _Logger.Info("not listening on connection from: " + p_NewSocket.RemoteEndPoint.ToString());
                }
            }
            else
            {
                _Logger.Warn("no handler for new connections installed - rejected connection from: " + p_NewSocket.RemoteEndPoint.ToString());
                _DisposeSocket(ref p_NewSocket);
            }
        }


        /// <summary>
        /// Returns true only for the loopback shutdown message. A socket that Select reports
        /// readable but with nothing available means the peer closed, so the socket is disposed and
        /// leaves the dictionary.
        /// </summary>
        private Boolean _HandleReadableClientSocket(Socket p_ReadableClientSocket)
        {
            Boolean terminate = false;
            IPEndPoint remoteEndPoint = (IPEndPoint) p_ReadableClientSocket.RemoteEndPoint;

            if (remoteEndPoint.Address.ToString().Equals("127.0.0.1")) // connection from LPM?
            {
                if (p_ReadableClientSocket.Available > 0)
                {
                    Int32 len;
                    // Up to 10 bytes are read, and only a read of exactly the two bytes 't' and
                    // '\r' counts as shutdown, so those bytes arriving together with others do
                    // not.
                    Byte[] buffer = new Byte[10];

                    len = p_ReadableClientSocket.Receive(buffer);

                    if (len > 0)
                    {
                        if (len == 2)
                        {
                            terminate = buffer[0] == (Byte) TERMINATE && buffer[1] == (Byte) '\r';
                        }

                        // Every non-empty loopback read is answered with '\r', which is what the
                        // blocking Receive in Terminate waits for.
                        p_ReadableClientSocket.Send(new Byte[] {(Byte) '\r'});
                    }
                }
                else
                {
                    _DisposeSocket(ref p_ReadableClientSocket);
                }
            }
            else
            {
                if (p_ReadableClientSocket.Available > 0)
                {
                    // The DataRecv handler must read the data itself; if none is set the bytes
                    // stay queued and Select reports the socket readable again next round.
                    if (_DataRecv != null)
                    {
                        _DataRecv(this, p_ReadableClientSocket);
                    }
                }
                else
                {
                    _DisposeSocket(ref p_ReadableClientSocket);
                }
            }
            return terminate;
        }


        /// <summary>
        /// Reads the error option and the local endpoint before closing, since a closed socket can
        /// no longer be queried. It then removes the socket from the dictionary so Listen stops
        /// watching it, and closes it, which raises ConnectionClosed for non-loopback peers. It is
        /// called both on the loop thread and from RemoveConnection.
        /// </summary>
        private void _DisposeSocket(ref Socket p_Socket)
        {
            int socketError       = (int) p_Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
            string socketEndPoint = p_Socket.LocalEndPoint.ToString();
            String key            = Key(p_Socket);

            Monitor.Enter(_Guard);
            try
            {
                if (_ClientSockets.ContainsKey(key))
                {
                    _ClientSockets.Remove(key);
                }
            }
            finally
            {
                Monitor.Exit(_Guard);
            }
            _CloseSocket(ref p_Socket);

            _Logger.Debug(string.Format("closed socket {0} with error-code: {1}", socketEndPoint, socketError));
        }


        /// <summary>
        /// Runs on the listener thread; the loop ends only when a round reads the loopback shutdown
        /// message, and the sockets are closed on this same thread afterwards.
        /// </summary>
        protected override void ThreadMain()
        {
            Boolean terminate = false;
            while (!terminate)
            {
                terminate = Listen();
            }

            _Cleanup();
        }


        /// <summary>
        /// One Listen round accepts this loopback connection and a later round reads its message
        /// and replies with '\r' in the round that returns true; only after that reply does Receive
        /// return and base.Terminate run. The listener thread must be running ThreadMain, because
        /// Receive waits for its reply.
        /// </summary>
        public override void Terminate()
        {
            Socket clientSocket = _CreateClientSocket(IPAddress.Parse("127.0.0.1"), _GetInternalPort());
            Byte[] buffer;
            Byte[] recvBuffer;

            buffer = new Byte[2];

            buffer[0] = ((Byte)TERMINATE);
            buffer[1] = ((Byte)'\r');
          
            clientSocket.Send(buffer);

            recvBuffer = new Byte[10];

            clientSocket.Receive(recvBuffer);
            clientSocket.Close();
            clientSocket = null;
            base.Terminate();
        }


        /// <summary>
        /// Closes every tracked connection, raising ConnectionClosed for non-loopback ones, then
        /// closes the listening sockets.
        /// </summary>
        private void _Cleanup()
        {
            foreach (String key in _ClientSockets.Keys)
            {
                Socket socket = _ClientSockets[key];
                _CloseSocket(ref socket);
            }
            _ClientSockets.Clear();

            foreach (Socket socket in _ServerSockets)
            {
                socket.Close();
            }
            _ServerSockets.Clear();
        }


        /// <summary>
        /// A key that is present but whose socket reports not Connected returns false and logs a
        /// warning; the entry stays in the dictionary.
        /// </summary>
        public Boolean HasConnection(String p_Connection)
        {
            Boolean hasConnection = false;

            Monitor.Enter(_Guard);
            try
            {
                if (_ClientSockets.ContainsKey(p_Connection))
                {
                    Socket cnx = _ClientSockets[p_Connection];

                    hasConnection = cnx.Connected;
                    if (!hasConnection)
                    {
                        _Logger.Warn(string.Format("CTcpListener contains *not* connected socket for {0}", p_Connection));
                    }
                }
            }
            finally
            {
                Monitor.Exit(_Guard);
            }
            return hasConnection;
        }


        public Socket GetConnection(String p_Destination)
        {
            Socket socket = null;

            Monitor.Enter(_Guard);
            try
            {
                if (_ClientSockets.ContainsKey(p_Destination))
                {
                    socket = _ClientSockets[p_Destination];
                }
            }
            finally
            {
                Monitor.Exit(_Guard);
            }
            return socket;
        }

        /// <summary>
        /// Hands out the same socket as GetConnection; ReleaseConnection does nothing, so a claim
        /// keeps no state here.
        /// </summary>
        public Socket ClaimConnection(String p_Connection)
        {
            return GetConnection(p_Connection);
        }

        public void ReleaseConnection(String p_Connection)
        {
        }


        /// <summary>
        /// Holds _Guard while _DisposeSocket takes it again; Monitor is reentrant on the same
        /// thread, so this does not deadlock. _DisposeSocket already removes the key, so the later
        /// Remove finds nothing. An unknown key does nothing.
        /// </summary>
        public void RemoveConnection(String p_Destination)
        {
            Monitor.Enter(_Guard);
            try
            {
                if (_ClientSockets.ContainsKey(p_Destination))
                {
                    Socket socket = _ClientSockets[p_Destination];

                    _DisposeSocket(ref socket);
                    _ClientSockets.Remove(p_Destination);
                }
            }
            finally
            {
                Monitor.Exit(_Guard);
            }
        }


        /// <summary>
        /// ConnectionClosed is raised before Close, so handlers still see an open socket with its
        /// remote endpoint; the null is written back through the ref to the caller's variable.
        /// </summary>
        private void _CloseSocket(ref Socket p_Socket)
        {
            _SocketClosed(p_Socket);
            p_Socket.Close();
            p_Socket = null;
        }


        /// <summary>
        /// A second socket with a key already present is not added and stays out of the select set.
        /// </summary>
        private void _AddConnection(Socket p_Socket)
        {
            String key = Key(p_Socket);

            Monitor.Enter(_Guard);
            try
            {
                if (!_ClientSockets.ContainsKey(key))
                {
                    _ClientSockets.Add(key, p_Socket);
                }
            }
            finally
            {
                Monitor.Exit(_Guard);
            }
        }


        /// <summary>
        /// Reads RemoteEndPoint, so the socket must still be open; loopback peers raise no event.
        /// </summary>
        private void _SocketClosed(Socket p_Socket)
        {
            IPEndPoint remoteEndPoint = (IPEndPoint)p_Socket.RemoteEndPoint;

            if (!(remoteEndPoint.Address.ToString().Equals("127.0.0.1")))
            {
                if (_ConnectionClosed != null)
                {
                    _ConnectionClosed(this, p_Socket);
                }
            }
        }
    }
}
