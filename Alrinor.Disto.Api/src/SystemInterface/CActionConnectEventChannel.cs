using System;
using System.Net.Sockets;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Configuration;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to ConnectEventChannel
    /// </summary>
    internal class CActionConnectEventChannel : Action
    {
        /// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
        /// </summary>
        public new const uint ActionID = (uint)EActionIdentifiers.ConnectEventChannel;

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
        public CActionConnectEventChannel(StateMachineContext context)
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

			// The event channel always uses SystemSettings.TcpEvtPort, separate from the command
			// channel's port.
			int port = SystemSettings.TcpEvtPort;

			sessionInstance.Logger.Info(String.Format("connecting {0} to {1} port {2} ...", 
												sessionInstance.EventChannel,
												_sensorIp,
												port));

			// Opens an IPv4 TCP stream registered under the EventChannel id. The disconnect action
			// looks up that same id.
			SyncObject SyncObj = sessionInstance.Connector.CreateConnection(sessionInstance.EventChannel,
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
