/*
 * Declares the sending side: Marshal turns a Message into bytes, Deliver sends raw bytes, and
 * messages are sent either blocking or with a SyncObject returned.
 */
using Alrinor.Disto.Api.AsyncSubsystem;
using System.Net.Sockets;

namespace Alrinor.Disto.Api.Communication
{
    #region Delegates
    #endregion Delegates
   

    internal interface IForwarder
    {
        byte[] Marshal(Message p_Message);

        void Deliver(string p_Destination, byte[] p_Data);
        void SendMsg(string p_Destination, Message p_Message);
        SyncObject AsyncSendMsg(string p_Destination, Message p_Message);

        void Abort();
    }
}
