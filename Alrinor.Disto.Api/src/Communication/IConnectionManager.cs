using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Logging;
using System;
using System.Net.Sockets;
using System.Resources;

namespace Alrinor.Disto.Api.Communication
{
    /// <summary>
    /// Declares a disposable store of sockets looked up by connection or destination string, with
    /// calls to test, fetch, remove, claim and release a socket.
    /// </summary>
    internal interface IConnectionManager : IDisposable
    {
        bool HasConnection(string p_Connection);
        Socket GetConnection(string p_Destination);
        void RemoveConnection(string p_Destination);
        Socket ClaimConnection(string p_Connection);
        void ReleaseConnection(string p_Connection);
    }
}
