using System;
using System.Net.Sockets;
using System.Text;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Logging;

namespace Alrinor.Disto.Api.Communication
{
    /// <summary>
    /// Sends messages as ASCII text terminated by '\r' on a named connection, taking the socket
    /// from the connection manager (a CConnector on the client side, a CTcpListener on the
    /// device side).
    /// </summary>
    internal class CTcpForwarder : IForwarder
    {
        private const Char TERMINATOR = '\r';

        private readonly IConnectionManager _ConnectionManager;
        private readonly ILog _Logger;
        private SyncObject _SyncObjPending;

        public CTcpForwarder(ILog p_Logger, IConnectionManager p_Manager)
        {
            _Logger = p_Logger;
            _ConnectionManager = p_Manager;
        }

        /// <summary>
        /// "get 13" gives the 7 bytes "get 13\r". Characters above 127 become '?'.
        /// </summary>
        public Byte[] Marshal(Message p_Message)
        {
            return Encoding.ASCII.GetBytes(p_Message.Payload + TERMINATOR);
        }

        /// <summary>
        /// Blocks until every byte has been handed to the socket.
        /// </summary>
        public void Deliver(String p_Destination, Byte[] p_Data)
        {
            Socket socket = _ConnectionManager.GetConnection(p_Destination);

            socket.Send(p_Data, 0, p_Data.Length, SocketFlags.None);
        }

        public void SendMsg(String p_Destination, Message p_Message)
        {
            _Logger.Info(string.Format("send[{0}]: {1}", p_Destination, p_Message.Payload));

            Deliver(p_Destination, Marshal(p_Message));
        }

        /// <summary>
        /// Starts the send and returns at once. The returned object completes when the socket has
        /// taken the bytes, or gets the exception of a failed send. Abort only reaches the send
        /// started last.
        /// </summary>
        public SyncObject AsyncSendMsg(String p_Destination, Message p_Message)
        {
            SyncObject syncObject = new SyncObject(false);

            lock (this)
            {
                _SyncObjPending = syncObject;
            }
            try
            {
                Socket socket = _ConnectionManager.GetConnection(p_Destination);
                Byte[] data = Marshal(p_Message);

                _Logger.Info(string.Format("async send[{0}]: {1}", p_Destination, p_Message.Payload));

                socket.BeginSend(data, 0, data.Length, SocketFlags.None,
                    delegate (IAsyncResult p_AsyncResult) { _cbSend(p_AsyncResult, socket, syncObject); }, null);
            }
            catch (SystemException e)
            {
                _Logger.Error("AsyncSendMsg failed!", e);
                _CompleteAsyncSendMsg(syncObject, e);
            }
            return syncObject;
        }

        /// <summary>
        /// Completes a pending asynchronous send without waiting for the socket. The callback that
        /// arrives afterwards changes nothing, because a sync object completes only once.
        /// </summary>
        public void Abort()
        {
            lock (this)
            {
                if (_SyncObjPending != null)
                {
                    _SyncObjPending.SignalCompletion();
                    _SyncObjPending = null;
                    _Logger.Warn("tcp forwarder aborted before callback completed");
                }
            }
        }

        private void _cbSend(IAsyncResult p_AsyncResult, Socket p_Socket, SyncObject p_SyncObject)
        {
            try
            {
                p_Socket.EndSend(p_AsyncResult);
                _CompleteAsyncSendMsg(p_SyncObject, null);
            }
            catch (Exception e)
            {
                _Logger.Error("error in _cbSend callback!", e);
                _CompleteAsyncSendMsg(p_SyncObject, e);
            }
        }

        private void _CompleteAsyncSendMsg(SyncObject p_SyncObject, Exception p_Error)
        {
            lock (this)
            {
                if (_SyncObjPending == p_SyncObject)
                {
                    _SyncObjPending = null;
                }
            }
            if (p_Error != null)
            {
                p_SyncObject.AttachException(p_Error);
            }
            else
            {
                p_SyncObject.SignalCompletion();
            }
        }
    }
}
