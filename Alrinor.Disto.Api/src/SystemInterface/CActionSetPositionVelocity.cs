using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to SetPositionVelocity
    /// </summary>
    internal class CActionSetPositionVelocity : CActionPosition
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.SetPositionVelocity;

        /// <summary>
        /// Sent as given for the selected Axis; no range check is made here.
        /// </summary>
        private int _Velocity;
        public int Velocity
        {
            get { return _Velocity; }
            set { _Velocity = value; }
        }

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionSetPositionVelocity(StateMachineContext context)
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

			// Only Axis and Velocity are sent; AngleType from the base class has no effect on this
			// command.
			return sessionInstance.CommandInterpreter.SetPositionVelocity(Axis, _Velocity);
        }
        #endregion
    }
}
