using System;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to GetMotorStatus
    /// </summary>
    internal class CActionGetMotorStatus : CActionPosition
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.GetMotorStatus;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionGetMotorStatus(StateMachineContext context)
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

            // Only Axis is sent; AngleType from the base class is ignored.
            return sessionInstance.CommandInterpreter.GetMotorStatus(Axis);
        }
        #endregion
    }
}
