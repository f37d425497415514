using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to SetLevelMode
    /// </summary>
    internal class CActionSetLevelMode : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.SetLevelMode;

        /// <summary>
        /// Must be assigned before the action executes. If it is never set, the enum's default
        /// value is sent.
        /// </summary>
        private LevelMode _LevelMode;
        public LevelMode LevelMode
        {
            get { return _LevelMode; }
            set { _LevelMode = value; }
        }
		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionSetLevelMode(StateMachineContext context)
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

            return sessionInstance.CommandInterpreter.SetLevelMode(_LevelMode);
        }
        #endregion
    }
}
