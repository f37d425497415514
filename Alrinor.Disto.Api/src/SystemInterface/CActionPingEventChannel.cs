using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.EventInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to PingEventChannel
    /// </summary>
    internal class CActionPingEventChannel : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.PingEventChannel;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionPingEventChannel(StateMachineContext context)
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
            // The cast requires the constructor's context to be a CSensorImplementation.
            CSensorImplementation sessionInstance = (CSensorImplementation)this._Context;

            // Goes through the event interpreter on the event channel, so this checks that channel
            // separately from the command channel.
            return sessionInstance.EventInterpreter.Ping(sessionInstance.EventChannel);
        }
        #endregion
    }
}
