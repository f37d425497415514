using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to PositionStop
    /// </summary>
    internal class CActionPositionStop : CActionPosition
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.PositionStop;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionPositionStop(StateMachineContext context)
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

            // Only Axis is sent; AngleType from the base class has no effect on stopping.
            return sessionInstance.CommandInterpreter.PositionStop(Axis);
        }
        #endregion
    }
}
