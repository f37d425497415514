using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to SetPositionDirection
    /// </summary>
    internal class CActionSetPositionDirection : CActionPosition
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.SetPositionDirection;

        /// <summary>
        /// Must be assigned before execution. If it is never set, the enum's default direction is
        /// sent for Axis.
        /// </summary>
        private PositioningDirection _Direction;
        public PositioningDirection Direction
        {
            get { return _Direction; }
            set { _Direction = value; }
        }

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionSetPositionDirection(StateMachineContext context)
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

            // Only Axis and Direction are sent; AngleType from the base class has no effect on
            // this command.
            return sessionInstance.CommandInterpreter.SetPositionDirection(Axis, _Direction);
        }
        #endregion
    }
}
