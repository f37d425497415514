using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.SensorMath.ExtMath;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to MeasureIncline
    /// </summary>
    internal class CActionMeasureIncline : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.MeasureIncline;

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionMeasureIncline(StateMachineContext context)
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
            CSensorImplementation sessionInstance = (CSensorImplementation)_Context; 
            
            // The inclination reply is delivered as a Message through the returned SyncObject.
            SyncObject<Message> SyncObj = sessionInstance.CommandInterpreter.MeasureIncline();

            return SyncObj;
        }
        #endregion
    }
}
