using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.SensorMath.ExtMath;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to MeasureAngle
    /// </summary>
    internal class CActionMeasureAngle : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.MeasureAngle;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionMeasureAngle(StateMachineContext context)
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
            // type throws InvalidCastException here.
            CSensorImplementation sessionInstance = (CSensorImplementation)this._Context; 
            
            // The angle is delivered through the returned SyncObject, not returned directly by
            // this method.
            SyncObject<Message> SyncObj = sessionInstance.CommandInterpreter.MeasureAngle();

            return SyncObj;
        }
        #endregion
    }
}
