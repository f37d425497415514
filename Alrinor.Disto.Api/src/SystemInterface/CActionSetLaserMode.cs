using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to SetLaserMode
    /// </summary>
    internal class CActionSetLaserMode : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.SetLaserMode;

        /// <summary>
        /// Must be assigned before the action executes. If it is never set, the enum's default
        /// value is sent.
        /// </summary>
        private LaserMode _LaserMode;
        public LaserMode LaserMode
        {
            get { return _LaserMode; }
            set { _LaserMode = value; }
        }

        #region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionSetLaserMode(StateMachineContext context)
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
            // The cast requires a CSensorImplementation context; the mode is read only at
            // execution, not at construction.
            CSensorImplementation sessionInstance = (CSensorImplementation)this._Context;

            return sessionInstance.CommandInterpreter.SetLaserMode(_LaserMode);
        }
        #endregion
    }
}
