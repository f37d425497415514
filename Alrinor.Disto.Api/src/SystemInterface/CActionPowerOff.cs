using System;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to PowerOff
    /// </summary>
    internal class CActionPowerOff : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.PowerOff;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionPowerOff(StateMachineContext context)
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
            // The cast requires the constructor's context to be a CSensorImplementation; any other
            // type throws InvalidCastException.
            CSensorImplementation sessionInstance = (CSensorImplementation)this._Context;

            // The outcome is reported through the returned SyncObject.
            return sessionInstance.CommandInterpreter.PowerOff();
        }
        #endregion
    }
}
