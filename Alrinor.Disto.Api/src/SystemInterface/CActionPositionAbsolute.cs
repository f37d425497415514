using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Configuration;
using Alrinor.Disto.Api.SensorMath.ExtMath;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to PositionAbsolute
    /// </summary>
    internal class CActionPositionAbsolute : CActionPosition
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
        public new const uint ActionID = (uint)EActionIdentifiers.PositionAbsolute;

		/// <summary>
		/// Only the angle matching Axis is sent. Any other Axis value sends both angles in one
		/// command.
		/// </summary>
		private double _HzAngle;

        public double HzAngle
        {
            get { return _HzAngle; }
            set { _HzAngle = value; }
        }

		private double _VAngle;

        public double VAngle
        {
            get { return _VAngle; }
            set { _VAngle = value; }
        }

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionPositionAbsolute(StateMachineContext context)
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
            SyncObject<Message> SyncObj;

            CSensorImplementation sessionInstance = (CSensorImplementation)this._Context;

            // An ExceptionCommandInterface is wrapped in ExceptionCleanupStop, which keeps the
            // original. Other exception types pass through unchanged.
            try
            {
                if (Axis == PositioningAxis.Horizontal)
                {
                    SyncObj = sessionInstance.CommandInterpreter.PositionAbsolute(Axis, _HzAngle, AngleType);
                }
                else if (Axis == PositioningAxis.Vertical)
                {
                    SyncObj = sessionInstance.CommandInterpreter.PositionAbsolute(Axis, _VAngle, AngleType);
                }
                else
                {
                    // Reached when Axis is neither Horizontal nor Vertical, so both target angles
                    // go in one request. AngleType applies to both.
                    SyncObj = sessionInstance.CommandInterpreter.PositionAbsolute(_HzAngle, _VAngle, AngleType);
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                throw new ExceptionCleanupStop(ex);
            }

            return SyncObj;
        }
        #endregion
    }
}
