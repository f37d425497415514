using System;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to Ping
    /// </summary>
    internal class CActionPing : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.Ping;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionPing(StateMachineContext context)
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

            // Pings over the command interpreter only; the event channel has its own ping action.
            return sessionInstance.CommandInterpreter.Ping();
        }
        #endregion
    }
}
