using System;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to DisconnectEventChannel
    /// </summary>
    internal class CActionDisconnectEventChannel : Action
    {
        /// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
        /// </summary>
        public new const uint ActionID = (uint)EActionIdentifiers.DisconnectEventChannel;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionDisconnectEventChannel(StateMachineContext context)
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

			SyncObject SyncObj;
			// This is the same session id the connect action registered, so the lookup finds that
			// connection.
			String Id = sessionInstance.EventChannel;

			sessionInstance.Logger.Info(String.Format("disconnecting {0} ...", Id));

			// Without a registered connection no removal is attempted, so repeated disconnects
			// complete without error.
			if (sessionInstance.Connector.HasConnection(Id))
			{
                SyncObj = sessionInstance.Connector.AsyncRemoveConnection(Id);
			}
			else
			{
				// no connection available, already disconnected
                SyncObj = new SyncObject(true);
			}
			return SyncObj;
        }
        #endregion
    }
}
