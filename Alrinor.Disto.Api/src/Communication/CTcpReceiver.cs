/*
 * Turns bytes read from a TCP socket into Message objects, where each message is ASCII text ending
 * in '\r' and the terminator is not part of the payload. Three read paths share the one _Buffer: a
 * single-frame read behind ReceiveMsg, a multi-frame read behind ReceiveMsgs that joins a frame
 * split across reads, and an asynchronous read whose pending SyncObject and Message sit in fields
 * guarded by lock(this) until the callback or Abort completes them. Sockets come from the
 * connection manager by _ConnectionName, a CConnector when _IsServer is false or a CTcpListener
 * when it is true. Over a listener the receiver subscribes to DataRecv and raises MessageReceived
 * for each message, and Dispose removes that subscription.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Logging;

namespace Alrinor.Disto.Api.Communication
{
    internal class CTcpReceiver : IReceiver, IDisposable
    {
        private String _ConnectionName;
        /// <summary>
        /// Reused by every read path, and each read clears it first; a single socket read never
        /// fills more than its length, so BufferSize caps how much one Receive call takes.
        /// </summary>
        private Byte[] _Buffer;
        /// <summary>
        /// Set while an asynchronous read is in progress and cleared by either completion method;
        /// _cbReceive ignores a callback while it is null.
        /// </summary>
        private SyncObject<Message> _SyncObjPending;
        /// <summary>
        /// Collects payload text across asynchronous reads until a terminator arrives.
        /// </summary>
        private Message _MessagePending;
        private MessageReceivedHandler _MessageReceivedEvent;
        private readonly IConnectionManager _ConnectionManager;
        private readonly ILog         _Logger;
        /// <summary>
        /// True when built over a CTcpListener; Dispose checks it to decide whether to unsubscribe
        /// from DataRecv.
        /// </summary>
        private Boolean _IsServer;
        private Boolean _Disposed;

        public event MessageReceivedHandler MessageReceived
        {
            add { _MessageReceivedEvent += value; }
            remove { _MessageReceivedEvent -= value; }
        }
       
        private Int32 _BufferSize = 512;
        public Int32 BufferSize
        {
            get { return _BufferSize; }
            // Replaces the buffer with a new zeroed array; set it only while no asynchronous read
            // is pending, since a pending BeginReceive writes into the old array while _cbReceive
            // parses the new one.
            set
            {
                _BufferSize = value;
                _Buffer = new Byte[_BufferSize];
            }
        }


        private  CTcpReceiver(ILog p_Logger, String p_ConnectionName)
        {
            _Logger         = p_Logger;
            _ConnectionName = p_ConnectionName;
            _Buffer         = new Byte[_BufferSize];
        }

        public CTcpReceiver(ILog p_Logger, String p_ConnectionName, CConnector p_Connector)
            : this(p_Logger, p_ConnectionName)
        {
            _IsServer = false;
            _ConnectionManager = p_Connector;
        }


        internal CTcpReceiver(ILog p_Logger, String p_ConnectionName, CTcpListener p_Listener)
            : this(p_Logger, p_ConnectionName)
        {
            _IsServer = true;
            _ConnectionManager = p_Listener;
            // Server mode: the listener invokes OnDataReceived on its own thread whenever a
            // watched external socket becomes readable.
            p_Listener.DataRecv += OnDataReceived;
        }

        /// <summary>
        /// Takes full control over managing resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Reads once into the cleared buffer and returns the bytes before the first '\r', without
        /// the terminator. A read of 0 bytes returns an empty array: the scan of the cleared buffer
        /// finds no '\r', so frameSize is cut to 0 and the missing-terminator warning is logged.
        /// </summary>
        public Byte[] Receive(Socket p_Socket)
        {
            // clear the inputbuffer
            Array.Clear(_Buffer, 0, _Buffer.Length);

            // get new data from client
            Int32 bytesReceived = p_Socket.Receive(_Buffer, _Buffer.Length, SocketFlags.None);
            
            // reconstruct strings
            int frameSize = GetFrameSize(_Buffer, 0, '\r');

            // frameSize + 1 < bytesReceived means bytes followed the terminator. For example,
            // "A\rB\r" (4 bytes) returns "A" and logs 2 discarded bytes. With no '\r' among the
            // received bytes the scan runs on through the cleared rest of the buffer, and only the
            // received bytes are returned.
            if (frameSize + 1 < bytesReceived)
            {
                _Logger.Warn("terminator found before the end of the received datagram - discarding received data after the terminator");
                _Logger.Warn(string.Format("bufferLength={0} bytesReceived={1} frameSize={2} - discarded {3} bytes", _Buffer.Length, bytesReceived, frameSize, bytesReceived - frameSize - 1));
            }
            else if (frameSize >= bytesReceived)
            {
                frameSize = bytesReceived;
                _Logger.Warn("no terminator found - receive buffer may be too small");
                _Logger.Warn(string.Format("bufferLength={0} bytesReceived={1}", _Buffer.Length, bytesReceived));
            }

            Byte[] data = new Byte[frameSize];
            Array.Copy(_Buffer, data, frameSize);

            return (data);
        }


        /// <summary>
        /// Collects frames until a read ends on a terminator. A further read first completes the
        /// unterminated last frame and then starts new frames. A read of 0 bytes ends the loop with
        /// the frames collected so far.
        /// </summary>
        public void Receive(Socket p_Socket, out List<Byte[]> p_DataFrames)
        {
            // The elapsed time is written to the console, not to the logger.
            DateTime start = DateTime.Now;

            p_DataFrames   = new List<Byte[]>();

            Boolean lastFrameTerminated = ReceiveFromSocket(p_Socket, p_DataFrames, true) ;
            while (!lastFrameTerminated)
            {
                lastFrameTerminated = ReceiveFromSocket(p_Socket, p_DataFrames, false);
                
            }

            TimeSpan duration = DateTime.Now - start;
            Console.WriteLine("Event received. Duration in ms:" + duration.TotalMilliseconds);
        }

        /// <summary>
        /// Returns whether the read ended on a terminator; newFrame false means the previous read
        /// left an unterminated frame. With reads "AB\rCD" then "E\r", the first adds "AB" and an
        /// unterminated "CD" and returns false, and the second appends "E" to give "CDE" and
        /// returns true. Two '\r' in a row yield an empty frame, and a read of 0 bytes adds nothing
        /// and returns true.
        /// </summary>
        private bool ReceiveFromSocket(Socket p_Socket, List<byte[]> p_DataFrames, bool newFrame)
        {
            // clear the inputbuffer
            Array.Clear(_Buffer, 0, _Buffer.Length);

            // get new data from client
            int bytesReceived = p_Socket.Receive(_Buffer, _Buffer.Length, SocketFlags.None);


            // reconstruct strings
            bool lastFrameTerminated = true;

            int bytesPacked = 0;
            while (bytesReceived > bytesPacked)
            {
                // frameSize counts the bytes from bytesPacked up to the next '\r'.
                int frameSize = GetFrameSize(_Buffer, bytesPacked, '\r');

                // Because the buffer was cleared, a scan that finds no '\r' runs past the received
                // bytes to the end of the buffer. The rest of the read is then taken as an
                // unterminated frame, and the caller reads again.
                if (bytesPacked + frameSize >= bytesReceived)
                {
                    lastFrameTerminated = false;
                    frameSize = bytesReceived - bytesPacked;
                }

                byte[] data = new Byte[frameSize];
                Array.Copy(_Buffer, bytesPacked, data, 0, frameSize);

                if (newFrame)
                {
                    p_DataFrames.Add(data);
                }
                else
                {
                    // Only the first frame of a continuation read belongs to the last frame.
                    AppendToLastFrame(data, p_DataFrames);
                    newFrame = true;
                }
                // The terminator is skipped only after a terminated frame; otherwise bytesPacked
                // lands on bytesReceived and the loop ends.
                bytesPacked = bytesPacked + frameSize + (lastFrameTerminated? 1 : 0);
            }

            if (bytesPacked < bytesReceived)
            {
                _Logger.Warn("terminator found before the end of the received datagram(s) - discarding received data after the terminator");
                _Logger.Warn(string.Format("bufferLength={0} bytesReceived={1} bytesPacked={2} - discarded {3} bytes", _Buffer.Length, bytesReceived, bytesPacked, bytesReceived - bytesPacked));
            }
            return lastFrameTerminated;
        }

        /// <summary>
        /// Replaces the last frame with a new array holding it followed by p_Data. The list is
        /// never empty here, because a continuation read only follows a first read that added at
        /// least one frame.
        /// </summary>
        private void AppendToLastFrame(byte[] p_Data, List<byte[]> p_DataFrames)
        {
            byte[] lastData = p_DataFrames[p_DataFrames.Count - 1];
            byte[] appendedData = new byte[lastData.Length + p_Data.Length];
            Array.Copy(lastData, appendedData, lastData.Length);
            Array.Copy(p_Data, 0, appendedData, lastData.Length, p_Data.Length);

            p_DataFrames[p_DataFrames.Count - 1] = appendedData;
        }


        /// <summary>
        /// Reads one frame synchronously from the socket named by _ConnectionName;
        /// ReleaseConnection runs in finally whether or not the read or the decoding throws.
        /// </summary>
        public Message ReceiveMsg()
        {
            Message message;

            try
            {
                Byte[] buffer = Receive(_ConnectionManager.GetConnection(_ConnectionName));

                message = Unmarshal(buffer, 0, buffer.Length);

                _Logger.Info(string.Format("sync recv[{0}]: {1}", message.ChannelName, message.Payload));
            }
            finally
            {
                _ConnectionManager.ReleaseConnection(_ConnectionName);
            }
            return message;
        }


        /// <summary>
        /// Messages keep the order of their frames in the received stream.
        /// </summary>
        public Message[] ReceiveMsgs()
        {
            List<Byte[]> dataPackets;
            Message[] result;
            try
            {
                Receive(_ConnectionManager.GetConnection(_ConnectionName), out dataPackets);

                result = new Message[dataPackets.Count];

                for (int i = 0; i < dataPackets.Count; i++)
                {
                    result[i] = Unmarshal(dataPackets[i], 0, dataPackets[i].Length);
                    _Logger.Info(string.Format("sync recv[{0}]: {1}", result[i].ChannelName, result[i].Payload));
                }
            }
            finally
            {
                _ConnectionManager.ReleaseConnection(_ConnectionName);
            }

            return result;
        }


        /// <summary>
        /// The pending fields are set under lock(this) before BeginReceive, so a callback on
        /// another thread waits for the lock and then finds them. A SystemException thrown while
        /// starting the read is attached to the returned SyncObject, so callers meet it through
        /// that object rather than from this call.
        /// </summary>
        public SyncObject<Message> AsyncReceiveMsg()
        {
            SyncObject<Message> syncObject = new SyncObject<Message>(false);

            lock (this)
            {
                try
                {
                    _SyncObjPending = syncObject;
                    _MessagePending = new Message(String.Empty, _ConnectionName);

                    Socket socket = _ConnectionManager.GetConnection(_ConnectionName);

                    Array.Clear(_Buffer, 0, _Buffer.Length);

                    socket.BeginReceive(_Buffer, 0, _Buffer.Length, SocketFlags.None, _cbReceive, null);
                }
                catch (SystemException e)
                {
                    _Logger.Error("AsyncReceiveMsg failed!", e);
                    _CompleteAsyncReceiveMsg(e);
                }
            }
            return syncObject;
        }


        /// <summary>
        /// Signals the waiter with the payload gathered so far and raises no MessageReceived event.
        /// The pending fields are then null, so a later _cbReceive for this read does nothing.
        /// </summary>
        public void Abort()
        {
            lock (this)
            {
                if (_SyncObjPending != null)
                {
                    CompleteAsyncReceiveMsg(false);
                    _Logger.Warn("tcp receiver aborted before callback completed");
                }
                else
                {
                    _Logger.Warn("tcp receiver aborted after callback completed");
                }
            }
        }


        /// <summary>
        /// Decodes as ASCII, so each byte above 127 becomes '?'.
        /// </summary>
        public Message Unmarshal(Byte[] p_Data, Int32 p_Index, Int32 p_Count)
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            String strData = enc.GetString(p_Data, p_Index, p_Count);
            Message message = new Message(strData, _ConnectionName);

            return message;
        }


        private void _cbReceive(IAsyncResult p_AsyncResult)
        {
            // When the callback runs outside the thread pool, it queues itself to a pool thread
            // and returns, so the body below always runs on a pool thread.
            if (!System.Threading.Thread.CurrentThread.IsThreadPoolThread)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(delegate { _cbReceive(p_AsyncResult); });
                return;
            }

            lock (this)
            {
                if (_SyncObjPending != null)
                {
                    try
                    {
                        Socket socket = _ConnectionManager.GetConnection(_ConnectionName);
                        Int32 bytesReceived = socket.EndReceive(p_AsyncResult);
        
                        if (bytesReceived > 0)
                        {
                            // index is the position of the first '\r' among the received bytes, or
                            // bytesReceived when there is none, so only bytes before the
                            // terminator join the payload and any bytes after it in the same read
                            // are dropped.
                            int index = GetIndex(_Buffer, bytesReceived, '\r');

                            Message message = Unmarshal(_Buffer, 0, index);
                            _MessagePending.Payload += message.Payload;

                            _Logger.Debug(string.Format("async recv {0} bytes", bytesReceived));

                            // A found terminator completes the message and raises MessageReceived;
                            // otherwise another BeginReceive continues into the same payload, so
                            // reads "AB" then "C\r" give "ABC".
                            if (index < bytesReceived)
                            {
                                _Logger.Debug(string.Format("async recv total of {0} bytes (finished)", _MessagePending.Payload.Length));
                                _Logger.Info(string.Format("async recv[{0}]: {1}", _MessagePending.ChannelName, _MessagePending.Payload));
                                CompleteAsyncReceiveMsg(true);
                            }
                            else
                            {
                                socket.BeginReceive(_Buffer, 0, _Buffer.Length, SocketFlags.None, _cbReceive, null);
                            }
                        }
                        else
                        {
                            // A read of 0 bytes means the peer closed; the message completes with
                            // whatever was gathered and the event is still raised.
                            CompleteAsyncReceiveMsg(true);
                        }
                    }
                    catch (Exception e)
                    {
                        _Logger.Error("error in _cbReceive callback!", e);
                        // Any failure, including one from EndReceive, is attached to the waiter
                        // instead of being rethrown on the pool thread.
                        _CompleteAsyncReceiveMsg(e);
                    }
                }
            }
        }


        /// <summary>
        /// Returns the first '\r' position bounded by both the received count and the array length,
        /// or that bound when none is found; for "AB\rC" with 4 bytes received it returns 2.
        /// </summary>
        private Int32 GetIndex(Byte[] p_Buffer, Int32 p_BytesReceived, Char p_Term)
        {
            Int32 pos;

            for (pos = 0; pos < p_BytesReceived && pos < p_Buffer.Length; pos++)
            {
                if (p_Buffer[pos] == (Byte)p_Term)
                {
                    break;
                }
            }
            return pos;
        }

        /// <summary>
        /// Unlike GetIndex, scans to the end of the array regardless of how much was received, so
        /// it returns p_Buffer.Length - p_Offset when no '\r' follows p_Offset; callers compare the
        /// result with the received count to detect a missing terminator.
        /// </summary>
        private Int32 GetFrameSize(Byte[] p_Buffer, Int32 p_Offset, Char p_Term)
        {
            Int32 size;
            Boolean frameSizeFound;

            size = p_Offset;
            frameSizeFound = false;

            while ((size < p_Buffer.Length) && !frameSizeFound)
            {
                frameSizeFound = (p_Buffer[size] == (Byte)p_Term);

                if (!frameSizeFound)
                {
                    size++;
                }
            }
            return (size - p_Offset);
        }


        /// <summary>
        /// Called under lock(this) from _cbReceive and Abort. The waiter is signalled before the
        /// event handlers run, and the pending fields are cleared last so a later callback sees
        /// nothing pending.
        /// </summary>
        private void CompleteAsyncReceiveMsg(Boolean p_FireEvent)
        {
            _ConnectionManager.ReleaseConnection(_ConnectionName);

            if (_SyncObjPending != null)
            {
                // let waiting thread complete
                _SyncObjPending.SignalCompletion(_MessagePending);
            }

            if (p_FireEvent && (_MessageReceivedEvent != null))
            {
                // and let the event handler complete
                _MessageReceivedEvent(this, _MessagePending);
            }
            _MessagePending = null;
            _SyncObjPending = null;
        }


        /// <summary>
        /// Error path: the exception goes to the waiter and no MessageReceived event is raised.
        /// </summary>
        private void _CompleteAsyncReceiveMsg(Exception p_Error)
        {
            _ConnectionManager.ReleaseConnection(_ConnectionName);

            if (_SyncObjPending != null)
            {
                _SyncObjPending.AttachException(p_Error);
            }
            _MessagePending = null;
            _SyncObjPending = null;
        }


        /// <summary>
        /// Runs on the listener thread for a readable external socket. Nothing is read when no
        /// MessageReceived handler is subscribed, so the data stays queued on the socket. Receive
        /// already stops before the first '\r', so GetIndex returns the full length and the whole
        /// frame is decoded. Always returns true.
        /// </summary>
        public Boolean OnDataReceived(IListener p_Listener, Socket p_Socket)
        {
            if (_MessageReceivedEvent != null)
            {
                Byte[] byteBuffer = Receive(p_Socket);
                int browseIndex = GetIndex(byteBuffer, byteBuffer.Length, '\r');
                Message message = Unmarshal(byteBuffer, 0, browseIndex);

                _MessageReceivedEvent(p_Listener, message);
            }
            return (true);
        }

        /// <summary>
        /// Only the first call acts; in server mode the disposing path unsubscribes from the
        /// listener so it no longer calls OnDataReceived.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    if (_IsServer)
                    {
                        ((IListener)_ConnectionManager).DataRecv -= OnDataReceived;
                    }
                }
                _Disposed = true;
            }
        }
    }
}
