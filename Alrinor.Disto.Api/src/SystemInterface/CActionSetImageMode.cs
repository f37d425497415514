using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to SetImageMode
    /// </summary>
    internal class CActionSetImageMode : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.SetImageMode;

        /// <summary>
        /// Must be assigned before the action executes. If it is never set, the enum's default mode
        /// is sent.
        /// </summary>
        private ImageMode _ImageMode;
        public ImageMode ImageMode
        {
            get { return _ImageMode; }
            set { _ImageMode = value; }
        }

        #region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionSetImageMode(StateMachineContext context)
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
            // execution time.
            CSensorImplementation sessionInstance = (CSensorImplementation)this._Context;

            return sessionInstance.CommandInterpreter.SetImageMode(ImageMode);
        }
        #endregion
    }
}
