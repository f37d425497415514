/*
 * Declares delegates for connection, socket and message events, and the receiving side of the
 * protocol. A receiver reads raw bytes or separate frames from a socket. It reads one message,
 * several messages or an awaited message, and turns a byte range back into a Message.
 * OnDataReceived matches the DataRecvHandler signature, so it can be attached to a listener's
 * DataRecv event.
 */
using Alrinor.Disto.Api.AsyncSubsystem;
using System;
using System.Net.Sockets;

namespace Alrinor.Disto.Api.Communication
{
    #region Delegates
    internal delegate bool DataReceivedHandler(IConnectionManager p_ConnectionManager, string p_Connection);
    internal delegate bool ConnectionClosedHandler(IConnectionManager p_ConnectionManager, string p_Connection);
    internal delegate bool ConnectionAcceptHandler(CTcpListener p_Listener, Socket p_NewSocket);
    internal delegate void MessageReceivedHandler(Object p_Sender, Message p_Message);
    internal delegate bool SocketClosedHandler(IListener p_Listener, Socket p_ConnSocket);
    #endregion Delegates

    internal interface IReceiver : IDisposable
    {
        event MessageReceivedHandler MessageReceived;

        byte[] Receive(Socket p_Socket);
        void Receive(Socket p_Socket, out System.Collections.Generic.List<byte[]> p_DataFrames);
        Message ReceiveMsg();
        Message[] ReceiveMsgs();
        SyncObject<Message> AsyncReceiveMsg();
        Message Unmarshal(byte[] p_Data, int p_Index, int p_Count);
        bool OnDataReceived(IListener p_Listener, Socket p_Socket);

        void Abort();
    }
}
