/*
 * Declares callbacks that get a listener and a socket ready to read or write, and a listener that
 * also manages connections, raises DataRecv and listens on several ports.
 */
using System;
using System.Net.Sockets;

namespace Alrinor.Disto.Api.Communication
{
    #region Delegates
    internal delegate bool DataRecvHandler(IListener p_Listener, Socket p_ReadableSocket);
    internal delegate bool DataSendHandler(IListener p_Listener, Socket p_WritableSocket);
    #endregion Delegates

    internal interface IListener : IConnectionManager, IDisposable
    {
        event DataRecvHandler DataRecv;

        bool Listen();
        void Terminate();

        int[] Ports
        {
            get;
        } 
    }
}
