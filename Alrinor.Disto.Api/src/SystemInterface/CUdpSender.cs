/*
 * Polls a remote host for live image data over UDP on its own thread. ThreadMain waits for the
 * idle time or the termination event, then RequestDatagram sends a one-byte request, starts an
 * asynchronous receive and waits for it, while OnDataRecv completes the receive on another thread
 * and signals the shared sync object. Each datagram is raised through DatagramReceived and stored
 * in the observed image; timeouts widen the receive timeout, while other errors stop the loop and
 * raise UnexpectedTerminate. _Lock guards the socket, the pending sync object and the byte count
 * shared by the polling thread, the receive callback and Terminate. The pause between requests is
 * shortened by each request's duration.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using Alrinor.Disto.Api.Logging;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Implementation of an UDP client for receiving live image data.
    /// </summary>
    internal class CUdpSender : ThreadWork
    {
        #region event handling
        public event ErrorHandler UnexpectedTerminate;
        public event DatagramReceivedHandler DatagramReceived;
        public event ErrorHandler RecvFailed;

        private void NotifyUnexpectedTerminate(Exception p_Error)
        {
            if (UnexpectedTerminate != null)
            {
                UnexpectedTerminate(this, p_Error);
            }
        }

        private void NotifyDatagramReceived(byte[] p_Datagram, int p_Size)
        {
            if (DatagramReceived != null)
            {
                DatagramReceived(this, p_Datagram, p_Size);
            }
        }

        private void NotifyRecvFailed(Exception p_Error)
        {
            if (RecvFailed != null)
            {
                RecvFailed(this, p_Error);
            }
        }
        #endregion


        #region private data
        /// <summary>
        /// Guards _Sock, _SyncObj and _BytesReceived, which the receive callback touches from
        /// another thread; lock is reentrant, so a callback that runs inline inside _AsyncRecv can
        /// take it again.
        /// </summary>
        private object _Lock = new object();
        private Socket _Sock = null;
        private EndPoint _RemoteEP = null;

        private int _BytesReceived;
        private int _PeriodMs;
        /// <summary>
        /// Starts at 1, so the first request goes out after about 1 ms; afterwards it is the period
        /// minus the last request's duration and may be zero or negative.
        /// </summary>
        private int _TimeIdleMs = 1;
        private readonly int _DefaultTimeoutMs;
        /// <summary>
        /// Current receive timeout: reset to _DefaultTimeoutMs after a good reply and raised by
        /// ThreadMain after consecutive timeouts.
        /// </summary>
        private int _TimeoutMs;
        private ILiveImage _ObservedImage;

        /// <summary>
        /// Sync object of the receive in flight; non-null only while a receive is awaited, and
        /// cleared under _Lock by whichever of OnDataRecv, CheckException or the termination path
        /// reaches it first.
        /// </summary>
        private SyncObject _SyncObj;
        /// <summary>
        /// One buffer reused for every receive; 65536 bytes hold any UDP datagram. DatagramReceived
        /// handlers get this same array, which the next receive overwrites.
        /// </summary>
        private byte[] _RecvBuffer;
        private readonly ILog _Logger;
        #endregion


        #region construction/destruction
        /// <summary>
        /// Ctor
        /// </summary>
        public CUdpSender(string p_ThreadName, ILog p_Logger, ILiveImage p_ObservedImage, string p_RemoteIPAddress, int p_RemotePort, int p_PeriodMs, int p_TimeoutMs)
            : base(p_ThreadName)
        {
            _Logger = p_Logger;
            _ObservedImage = p_ObservedImage;
            _PeriodMs = p_PeriodMs;
            _DefaultTimeoutMs = p_TimeoutMs;
            _TimeoutMs = _DefaultTimeoutMs;

            // IPAddress.Parse throws FormatException for a malformed address, so construction
            // fails before any socket is created.
            _RemoteEP = new IPEndPoint(IPAddress.Parse(p_RemoteIPAddress), p_RemotePort);
            // Bound to all local IPv4 addresses with port 0, so the operating system picks the
            // local port that replies must reach.
            _Sock = CreateUdpSocket(IPAddress.Any, 0);
            _RecvBuffer = new byte[65536];
        }


        /// <summary>
        /// After base.Terminate, the socket is closed under _Lock so it cannot disappear while a
        /// send or the receive callback is using it; close errors are only logged.
        /// </summary>
        public override void Terminate()
        {
            _Logger.Info("UdpSender being terminated ...");
            base.Terminate();

            lock (_Lock)
            {
                try
                {
                    DisposeSocket(ref _Sock);
                }
                catch (Exception e)
                {
                    _Logger.Error("UdpSender failed to close socket in UdpSender.Terminate!", e);
                }
            }
            _Logger.Info("... UdpSender terminated");
        }
        #endregion


        #region Download image request
        /// <summary>
        /// Sends an image request and waits for the incoming datagram.
        /// </summary>
        private bool RequestDatagram(out Exception p_Exception)
        {
            bool success = false;
            p_Exception = null;

            // Taken before sending, so the send time also counts against the period in
            // _SetIdleTime.
            DateTime startTime = DateTime.UtcNow;

            try
            {
                // A send failure returns false with the exception set, which ThreadMain treats as
                // fatal and ends the thread.
                _SyncSendImageRequest();
            }
            catch (Exception e)
            {
                _Logger.Error("UdpSender failed to send image request", e);
                p_Exception = e;
                return success;
            }

            SyncObject recvSync;
            recvSync = _AsyncRecv();

            SyncObjArray syncObjs = new SyncObjArray();
            syncObjs.Add(recvSync);

            DateTime stopTime;
            try
            {
                // Waits for the receive or the termination event for at most _TimeoutMs; a timeout
                // or an exception carried by the sync object lands in the catch blocks below.
                syncObjs.Synchronize(_TerminationEvent, _TimeoutMs);

                // Polled with a zero timeout to tell which of the two ended the wait.
                if (!_TerminationEvent.WaitOne(0))
                {
                    NotifyDatagramReceived(_RecvBuffer, _BytesReceived);

                    try
                    {
                        // A datagram that cannot be stored in the image is only logged, so one bad
                        // packet does not stop polling.
                        _ObservedImage.Set(_RecvBuffer, _BytesReceived);
                    }
                    catch (Exception e)
                    {
                        _Logger.Error(String.Format("UdpSender failed to unmarshal UDP packet of size={0} and assign it to image data", _BytesReceived), e);
                    }
                }
                else
                {
                    _Logger.Debug("UdpSender received terminate event");

                    // On termination the pending receive is completed and cleared here, so a
                    // callback arriving later finds _SyncObj null and skips EndReceiveFrom.
                    lock (_Lock)
                    {
                        if (_SyncObj != null)
                        {
                            _SyncObj.SignalCompletion();
                            _SyncObj.Synchronize();
                            _SyncObj = null;
                        }
                    }
                    // True means stop: ThreadMain inverts the result, so only this termination
                    // path ends the loop, while a received datagram returns false and polling goes
                    // on.
                    success = true;
                }
            }
            catch (ExceptionTimeout e)
            {
                _Logger.Warn("UdpSender async-recv timed out", e);
                NotifyRecvFailed(e);

                // Settles the pending sync object so a late callback cannot complete a receive
                // that was already given up.
                CheckException(out p_Exception, recvSync);
                p_Exception = e;
            }
            catch (Exception e)
            {
                _Logger.Warn("UdpSender async-recv callback failed", e);
                NotifyRecvFailed(e);

                CheckException(out p_Exception, recvSync);
                p_Exception = e;
            }
            finally
            {
                // Runs on every outcome of the wait, so the next idle time always subtracts this
                // request's duration.
                stopTime = DateTime.UtcNow;
                _SetIdleTime(stopTime, startTime);
            }
            return success;
        }


        /// <summary>
        /// After a failed wait, tells a receive still pending apart from one whose callback already
        /// ran. If _SyncObj is still set, clearing it makes a later OnDataRecv do nothing; if it is
        /// null, the callback has finished and its own exception is fetched by waiting at most 10
        /// ms on the sync object.
        /// </summary>
        private void CheckException(out Exception p_Exception, SyncObject p_SyncObj)
        {
            lock (_Lock)
            {
                if (_SyncObj == null)
                {
                    _Logger.Warn(String.Format("UdpSender async-recv OnDataRecv callback invoked anyway after timeout"));
                    try
                    {
                        p_SyncObj.Synchronize(10);
                        p_Exception = null;
                    }
                    catch (Exception e)
                    {
                        _Logger.Warn("UdpSender delayed OnDataRecv callback generated exception", e);
                        p_Exception = e;
                    }
                }
                else
                {
                    _SyncObj = null;
                    p_Exception = null;
                }
            }
        }


        private void _SyncSendImageRequest()
        {
            // Each request is a single fixed byte sent to _RemoteEP; sending under _Lock keeps
            // Terminate from closing the socket mid-send.
            byte[] request = new byte[] { 73 };

            lock (_Lock)
            {
                _Sock.SendTo(request, SocketFlags.None, _RemoteEP);
            }
        }
        #endregion


        #region Adapt sampling frequency
        /// <summary>
        /// Sets idle time before next request of live image.
        /// </summary>
        /// <param name="p_StopTime">datum location</param>
        /// <param name="p_StartTime">reference for subtracting runtime</param>
        private void _SetIdleTime(DateTime p_StopTime, DateTime p_StartTime)
        {
            // Example: a period of 100 ms and a request taking 30 ms give 70 ms idle; a request
            // taking 150 ms gives -50, which ThreadMain raises to 1 ms.
            int actualTimeMs = (int)(p_StopTime - p_StartTime).TotalMilliseconds;
            _TimeIdleMs = _PeriodMs - actualTimeMs;
        }
        #endregion


        #region Thread main
        /// <summary>
        /// Client thread main loop. Ends only if sent instructed or an exception 
        /// is thrown in an asynchronous call.
        /// </summary>
        protected override void ThreadMain()
        {
            bool shallRun = true;
            int receiveErrorCount = 0;

            _Logger.Info("UdpSender started");

            do
            {
                WaitHandle[] whs = new WaitHandle[] { _TerminationEvent };

                // WaitAny returns 0, the index of the termination event, when it fires, and
                // WaitTimeout once the idle time passes; Math.Max keeps the wait at least 1 ms
                // when the idle time is zero or negative.
                int status = WaitHandle.WaitAny(whs, Math.Max(_TimeIdleMs, 1));

                if (status == 0)
                {
                    shallRun = false;
                    _Logger.Info("UdpSender thread terminates upon request...");
                }
                else
                {
                    Exception exception;
                    shallRun = !(this.RequestDatagram(out exception));

                    if (exception != null
                    && exception is ExceptionTimeout)
                    {
                        _Logger.Warn("UdpSender did not receive reply packet in a timely fashion!", exception);
                        // The count is logged before it is incremented, so the first lost packet
                        // reads 0.
                        _Logger.Warn(String.Format("UDP packets lost: {0}", receiveErrorCount));
                        receiveErrorCount++;
                        // The timeout grows with consecutive losses and is capped at 10000 ms;
                        // with a 500 ms default it goes 500, 1000, 1500 and so on up to the cap.
                        _TimeoutMs = Math.Min(_DefaultTimeoutMs * receiveErrorCount, 10000);
                    }
                    else if (exception != null)
                    {
                        _Logger.Error("UdpSender unknown exception caught!", exception);
                        shallRun = false;
                        _Logger.Error("UdpSender terminates due to error!");
                        NotifyUnexpectedTerminate(exception);
                    }
                    else
                    {
                        // A good reply resets both the timeout and the loss count.
                        _TimeoutMs = _DefaultTimeoutMs;
                        receiveErrorCount = 0;
                    }
                }
            } while (shallRun == true);

            _Logger.Info("UdpSender thread exiting");
        }
        #endregion


        #region async socket recv
        /// <summary>
        /// Invokes an asynchronous socket receive. Once the request gets completed and 
        /// data arrived from remote host, the notification handler OnDataRecv is 
        /// invoked.
        /// </summary>
        private SyncObject _AsyncRecv()
        {
            SyncObject syncObj;

            syncObj = new SyncObject(false);

            EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);

            lock (_Lock)
            {
                // Cleared so that leftover state from a previous receive cannot be taken for this
                // one.
                _SyncObj = null;
                _BytesReceived = 0;
                try
                {
                    // The sync object is published before BeginReceiveFrom, because a datagram
                    // already waiting completes the receive at once and runs the callback inside
                    // this call, on this thread.
                    _SyncObj = syncObj;
                    _Sock.BeginReceiveFrom(_RecvBuffer, 0, _RecvBuffer.Length, SocketFlags.None, ref remoteEP, OnDataRecv, null);
                }
                catch (Exception e)
                {
                    _Logger.Error("UDP live image client is unable to receive UDP packet!", e);
                    // A failed start attaches the error to the sync object returned to the caller
                    // instead of throwing here.
                    syncObj.AttachException(e);
                }
            }

            return syncObj;
        }


        /// <summary>
        /// Receive call back after async receive is completed or an error occurs.
        /// </summary>
        private void OnDataRecv(IAsyncResult p_AsyncResult)
        {
            EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);

            lock (_Lock)
            {
                // A null socket means Terminate has closed it, and a null _SyncObj means the
                // receive was given up; EndReceiveFrom is skipped in both cases.
                if (null != _Sock)
                {
                    if (_SyncObj != null)
                    {
                        try
                        {
                            // EndReceiveFrom returns the datagram size and fills remoteEP with the
                            // sender's address.
                            _BytesReceived = _Sock.EndReceiveFrom(p_AsyncResult, ref remoteEP);
                            _Logger.Debug(string.Format("UDP datagram received of size={0} from {1}", _BytesReceived, remoteEP.ToString()));

                            _SyncObj.SignalCompletion();
                        }
                        catch (Exception e)
                        {
                            _Logger.Error("UDP live image client failed to receive UDP packet", e);
                            _SyncObj.AttachException(e);
                        }
                        finally
                        {
                            // Cleared on success and failure alike, so a second call for the same
                            // receive finds nothing to complete.
                            _SyncObj = null;
                        }
                    }
                }
            }
        }
        #endregion


        #region socket handling
        private Socket CreateUdpSocket(IPAddress p_Addr, int p_Port)
        {
            Socket sd = null;

            // Only IPv4 addresses get a socket and an IPv6 address returns null; the constructor
            // passes IPAddress.Any, so a socket is always created there.
            if (p_Addr.AddressFamily != AddressFamily.InterNetworkV6)
            {
                sd = BindUdpSocket(p_Addr, p_Port);
            }
            return sd;
        }


        private Socket BindUdpSocket(IPAddress p_Addr, int p_Port)
        {
            Socket sd;

            sd = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            // The receive buffer is raised to 131072 bytes before binding.
            SetRecvBufferSize(sd, 131072);

            sd.Bind(new IPEndPoint(p_Addr, p_Port));
            _Logger.Info(String.Format("UDP new socket bound to: {0}", sd.LocalEndPoint.ToString()));
            return sd;
        }


        private void DisposeSocket(ref Socket p_Socket)
        {
            if (p_Socket != null)
            {
                // The error code and local endpoint are read before Close, since a closed socket
                // throws ObjectDisposedException on these calls.
                int errorCode = (int)p_Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
                string endPoint = p_Socket.LocalEndPoint.ToString();
                p_Socket.Close();
                // Nulling the caller's field through ref is what OnDataRecv checks to know the
                // socket is gone.
                p_Socket = null;
                _Logger.Info(String.Format("UDP closed socket {0} with error-code {1}", endPoint, errorCode));
            }
        }


        private void SetRecvBufferSize(Socket p_sd, int p_NewSize)
        {
            int oldSize = (int)p_sd.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);

            if (oldSize != p_NewSize)
            {
                p_sd.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, p_NewSize);
                // Read back because the operating system may adjust the requested size, so the
                // logged value is the one in effect.
                oldSize = (int)p_sd.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
            }
            _Logger.Debug(String.Format("UDP recv buffer size={0}", oldSize));
        }
        #endregion
    }
}
