using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Configuration;

namespace Alrinor.Disto.Api.Communication
{
    /// <summary>
    /// Client side connection manager: opens named TCP connections to the device and, while
    /// monitoring, watches them from one thread. The monitor never reads data. The command
    /// channel is read by the receive that CTcpReceiver starts for each request; the event
    /// channel, the connection made to SystemSettings.TcpEvtPort, is read by the DataReceived
    /// handler. ConnectionClosed is raised once for each connection the device closes.
    /// </summary>
    internal class CConnector : IConnectionManager, IDisposable
    {
        /// <summary>
        /// Time between two monitor rounds in ms.
        /// </summary>
        private const Int32 MONITOR_INTERVAL = 20;

        private readonly object _Guard = new object();
        private readonly Dictionary<String, Socket> _Connections = new Dictionary<String, Socket>();
        private readonly Dictionary<String, Socket> _PendingConnects = new Dictionary<String, Socket>();
        private readonly HashSet<String> _EventChannels = new HashSet<String>();
        /// <summary>
        /// Connections seen closed in the last monitor round, and connections whose close has been
        /// reported.
        /// </summary>
        private readonly HashSet<String> _ClosedSeen = new HashSet<String>();
        private readonly HashSet<String> _ClosedReported = new HashSet<String>();
        private Thread _MonitorThread;
        private ManualResetEvent _StopMonitoring;

        public event ConnectionClosedHandler ConnectionClosed;

        /// <summary>
        /// Raised on the monitor thread when data waits on the event channel. The next monitor
        /// round starts only after the handler has returned, so the handler should read what is
        /// waiting; unread data raises the event again.
        /// </summary>
        public event DataReceivedHandler DataReceived;

        public Boolean IsMonitoring
        {
            get
            {
                lock (_Guard)
                {
                    return _MonitorThread != null;
                }
            }
        }


        /// <summary>
        /// Starts connecting and returns at once. The returned object completes when the
        /// connection is registered under p_Id, or gets the exception of a failed connect, for
        /// example the SocketException of a refused one.
        /// </summary>
        public SyncObject CreateConnection(String p_Id, AddressFamily p_AddressFamily, SocketType p_SocketType,
            ProtocolType p_ProtocolType, String p_Host, Int32 p_Port)
        {
            SyncObject syncObject = new SyncObject(false);
            Socket socket = new Socket(p_AddressFamily, p_SocketType, p_ProtocolType);

            lock (_Guard)
            {
                _PendingConnects[p_Id] = socket;
            }
            try
            {
                socket.BeginConnect(p_Host, p_Port,
                    delegate (IAsyncResult p_AsyncResult) { _cbConnect(p_AsyncResult, p_Id, socket, p_Port, syncObject); }, null);
            }
            catch (Exception e)
            {
                _FailConnect(p_Id, socket, syncObject, e);
            }
            return syncObject;
        }


        /// <summary>
        /// Closes a connect that is still pending. Its sync object then gets an exception.
        /// </summary>
        public void AbortConnect(String p_Id)
        {
            Socket socket;

            lock (_Guard)
            {
                if (_PendingConnects.TryGetValue(p_Id, out socket))
                {
                    _PendingConnects.Remove(p_Id);
                }
            }
            if (socket != null)
            {
                socket.Close();
            }
        }


        /// <summary>
        /// The socket is closed before this returns, so the returned object is already completed,
        /// or holds the exception of a failed close.
        /// </summary>
        public SyncObject AsyncRemoveConnection(String p_Id)
        {
            SyncObject syncObject = new SyncObject(false);

            try
            {
                RemoveConnection(p_Id);
                syncObject.SignalCompletion();
            }
            catch (Exception e)
            {
                syncObject.AttachException(e);
            }
            return syncObject;
        }


        /// <summary>
        /// Always false: AsyncRemoveConnection never leaves a disconnect pending.
        /// </summary>
        public Boolean AbortDisconnect(String p_Id)
        {
            return false;
        }


        /// <summary>
        /// False for an unknown name, and for a registered socket that reports itself disconnected.
        /// A socket the device has closed still counts as connected until it is removed.
        /// </summary>
        public Boolean HasConnection(String p_Connection)
        {
            lock (_Guard)
            {
                Socket socket;
                return _Connections.TryGetValue(p_Connection, out socket) && socket.Connected;
            }
        }


        /// <summary>
        /// Null for an unknown name.
        /// </summary>
        public Socket GetConnection(String p_Destination)
        {
            Socket socket;

            lock (_Guard)
            {
                _Connections.TryGetValue(p_Destination, out socket);
            }
            return socket;
        }


        /// <summary>
        /// As in CTcpListener, claiming is a plain lookup and releasing does nothing.
        /// </summary>
        public Socket ClaimConnection(String p_Connection)
        {
            return GetConnection(p_Connection);
        }

        public void ReleaseConnection(String p_Connection)
        {
        }


        /// <summary>
        /// Unregisters and closes the connection; an unknown name does nothing. A receive still
        /// pending on the socket ends with an exception.
        /// </summary>
        public void RemoveConnection(String p_Destination)
        {
            Socket socket;

            lock (_Guard)
            {
                if (_Connections.TryGetValue(p_Destination, out socket))
                {
                    _Connections.Remove(p_Destination);
                }
                _EventChannels.Remove(p_Destination);
                _ClosedSeen.Remove(p_Destination);
                _ClosedReported.Remove(p_Destination);
            }
            if (socket != null)
            {
                socket.Close();
            }
        }


        /// <summary>
        /// Starts the monitor thread; does nothing while it runs.
        /// </summary>
        public void MonitorConnections()
        {
            lock (_Guard)
            {
                if (_MonitorThread == null)
                {
                    ManualResetEvent stopMonitoring = new ManualResetEvent(false);

                    _StopMonitoring = stopMonitoring;
                    _MonitorThread = new Thread(delegate () { _Monitor(stopMonitoring); });
                    _MonitorThread.Name = "CConnector.Monitor";
                    _MonitorThread.IsBackground = true;
                    _MonitorThread.Start();
                }
            }
        }


        /// <summary>
        /// Stops the monitor thread and, unless called from a handler on that thread, waits until
        /// it has ended, so no event is raised after this returns.
        /// </summary>
        public void UnmonitorConnections()
        {
            Thread monitorThread;

            lock (_Guard)
            {
                monitorThread = _MonitorThread;
                if (monitorThread != null)
                {
                    _StopMonitoring.Set();
                    _MonitorThread = null;
                    _StopMonitoring = null;
                }
            }
            if (monitorThread != null && monitorThread != Thread.CurrentThread)
            {
                monitorThread.Join();
            }
        }


        public void Dispose()
        {
            List<Socket> sockets;

            UnmonitorConnections();

            lock (_Guard)
            {
                sockets = new List<Socket>(_Connections.Values);
                sockets.AddRange(_PendingConnects.Values);
                _Connections.Clear();
                _PendingConnects.Clear();
                _EventChannels.Clear();
                _ClosedSeen.Clear();
                _ClosedReported.Clear();
            }
            foreach (Socket socket in sockets)
            {
                socket.Close();
            }
        }


        /// <summary>
        /// Registers the connection only if its connect was not aborted in the meantime.
        /// </summary>
        private void _cbConnect(IAsyncResult p_AsyncResult, String p_Id, Socket p_Socket, Int32 p_Port, SyncObject p_SyncObject)
        {
            Boolean registered = false;

            try
            {
                p_Socket.EndConnect(p_AsyncResult);
            }
            catch (Exception e)
            {
                _FailConnect(p_Id, p_Socket, p_SyncObject, e);
                return;
            }

            lock (_Guard)
            {
                Socket pending;
                if (_PendingConnects.TryGetValue(p_Id, out pending) && pending == p_Socket)
                {
                    _PendingConnects.Remove(p_Id);
                    _Connections[p_Id] = p_Socket;
                    _ClosedSeen.Remove(p_Id);
                    _ClosedReported.Remove(p_Id);
                    if (p_Port == SystemSettings.TcpEvtPort)
                    {
                        _EventChannels.Add(p_Id);
                    }
                    else
                    {
                        _EventChannels.Remove(p_Id);
                    }
                    registered = true;
                }
            }

            if (registered)
            {
                p_SyncObject.SignalCompletion();
            }
            else
            {
                _FailConnect(p_Id, p_Socket, p_SyncObject, new CExceptionCommunication());
            }
        }


        private void _FailConnect(String p_Id, Socket p_Socket, SyncObject p_SyncObject, Exception p_Error)
        {
            lock (_Guard)
            {
                Socket pending;
                if (_PendingConnects.TryGetValue(p_Id, out pending) && pending == p_Socket)
                {
                    _PendingConnects.Remove(p_Id);
                }
            }
            p_Socket.Close();
            p_SyncObject.AttachException(p_Error);
        }


        /// <summary>
        /// One round every MONITOR_INTERVAL ms until p_Stop is set. The sockets are checked under
        /// the lock, and the handlers run after it is released, one after the other.
        /// </summary>
        private void _Monitor(ManualResetEvent p_Stop)
        {
            while (!p_Stop.WaitOne(MONITOR_INTERVAL))
            {
                List<String> closed = new List<String>();
                List<String> readable = new List<String>();

                lock (_Guard)
                {
                    foreach (KeyValuePair<String, Socket> entry in _Connections)
                    {
                        if (!_ClosedReported.Contains(entry.Key))
                        {
                            _CheckConnection(entry.Key, entry.Value, closed, readable);
                        }
                    }
                }

                foreach (String connection in closed)
                {
                    ConnectionClosedHandler handler = ConnectionClosed;
                    if (handler != null && !p_Stop.WaitOne(0))
                    {
                        handler(this, connection);
                    }
                }
                foreach (String connection in readable)
                {
                    DataReceivedHandler handler = DataReceived;
                    if (handler != null && !p_Stop.WaitOne(0))
                    {
                        handler(this, connection);
                    }
                }
            }
        }


        /// <summary>
        /// A socket that is readable with nothing to read has been closed (or reset) by the device.
        /// The command channel's receive may take the bytes between Poll and Available, so a close
        /// counts only when two rounds in a row see it.
        /// </summary>
        private void _CheckConnection(String p_Id, Socket p_Socket, List<String> p_Closed, List<String> p_Readable)
        {
            Boolean closed;

            try
            {
                closed = p_Socket.Poll(0, SelectMode.SelectRead) && p_Socket.Available == 0;
            }
            catch (SocketException)
            {
                closed = true;
            }

            if (closed)
            {
                if (!_ClosedSeen.Add(p_Id))
                {
                    _ClosedReported.Add(p_Id);
                    p_Closed.Add(p_Id);
                }
            }
            else
            {
                _ClosedSeen.Remove(p_Id);
                if (_EventChannels.Contains(p_Id) && p_Socket.Available > 0)
                {
                    p_Readable.Add(p_Id);
                }
            }
        }
    }
}
