using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// An Action to ImageSnap
    /// </summary>
    internal class CActionImageSnap : Action
	{
		/// <summary>
        /// Actions have an identifier, that is matched to their state.
        /// There is one constant of this form per state class.
		/// </summary>
		public new const uint ActionID = (uint)EActionIdentifiers.ImageSnap;

        /// <summary>
        /// Must be assigned before the action executes. If it is never set, the enum's default
        /// resolution is requested.
        /// </summary>
        private ImageResolution _ImageResolution;
        public ImageResolution ImageResolution
        {
            get { return _ImageResolution; }
            set { _ImageResolution = value; }
        }

        #region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
        public CActionImageSnap(StateMachineContext context)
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
            // The cast requires a CSensorImplementation context; the resolution is read only at
            // execution time.
            CSensorImplementation sessionInstance = (CSensorImplementation)this._Context;

            return sessionInstance.CommandInterpreter.ImageSnap(_ImageResolution);
        }
        #endregion
    }
}
