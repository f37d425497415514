using System;
using System.Net.Sockets;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Configuration;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to ConnectCommandChannel
    /// </summary>
    internal class CActionConnectCommandChannel : Action
    {
        /// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
        /// </summary>
        public new const uint ActionID = (uint)EActionIdentifiers.ConnectCommandChannel;

        /// <summary>
        /// Must be assigned before execution. It is passed as the host to CreateConnection.
        /// </summary>
        private String _sensorIp;
        public String SensorIp
        {
			set { _sensorIp = value; }
            get { return _sensorIp; }
        }

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionConnectCommandChannel(StateMachineContext context)
			: base(ActionID, context)
		{
		}
		#endregion

		#region Abstract methods implemetation

		/// <summary>
		/// Execute some action after the state has been entered.
		/// </summary>
		protected override SyncObject ExecuteAction()
		{
			CSensorImplementation sessionInstance = (CSensorImplementation)this._Context;

			// The command channel always uses SystemSettings.TcpCmdPort; the event channel
			// connects to TcpEvtPort instead.
			int port = SystemSettings.TcpCmdPort;

			sessionInstance.Logger.Info(String.Format("connecting {0} to {1} port {2} ...", 
												sessionInstance.CommandChannel,
												_sensorIp,
												port));

			// Opens an IPv4 TCP stream registered under the CommandChannel id. The disconnect
			// action looks up that same id.
			SyncObject SyncObj = sessionInstance.Connector.CreateConnection(sessionInstance.CommandChannel,
													AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp,
													_sensorIp, port);
            return SyncObj;
        }

		/// <summary>
		/// Execute some action during cleanup.
		/// Used to clean up after some action has been interrupted.
		/// </summary>
		public override void Cancel(ExceptionCleanup cleanupException)
		{
			// A pending server result is failed with the cleanup exception and then dropped, so a
			// second Cancel does nothing.
			if (_ServerSyncObj != null)
			{
				_ServerSyncObj.AttachException(cleanupException);
				_ServerSyncObj = null;
			}
		}
        #endregion
	}
}
