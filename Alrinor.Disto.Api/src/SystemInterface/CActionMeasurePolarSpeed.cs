using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.SensorMath.ExtMath;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to MeasurePolarSpeed
    /// </summary>
    internal class CActionMeasurePolarSpeed : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.MeasurePolarSpeed;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionMeasurePolarSpeed(StateMachineContext context)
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

            // Returns the reply as a Message, the same shape as MeasurePolar, through
            // the SyncObject.
            SyncObject<Message> SyncObj = sessionInstance.CommandInterpreter.MeasurePolarSpeed();

            return SyncObj;
        }
        #endregion
    }
}
