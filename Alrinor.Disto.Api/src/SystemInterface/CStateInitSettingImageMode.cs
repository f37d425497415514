/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitSettingImageMode
/////////////////////////////////////////////////////////////////////////

using System;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Singleton state class used for sensor initialization.
    /// </summary>
    internal class CStateInitSettingImageMode : CStateInitializing
    {
        /// <summary>
        /// Assigned by Create and cleared by Delete; Instance is null outside that window, so
        /// Create must run before CStateInitSettingLaserMode switches here.
        /// </summary>
        private static CStateInitSettingImageMode _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitSettingImageMode Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitSettingImageMode();
        }

        /// <summary> delete singleton </summary>
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Private, so instances can only come from Create, which calls it from inside the class.
        /// </summary>
        private CStateInitSettingImageMode()
        {
        }


        /// <summary>
        /// Invokes the entry function of the state.
        /// </summary>
        /// <param name="p_Context">
        ///		Context of state machine.
        /// </param>
        /// <param name="parameters">
        ///		This param is reserved and is currently not used.
        /// </param>
        internal override void Do(AsyncSubsystem.StateMachineContext p_Context, object[] parameters)
        {
            // Casts sit outside the try, so a mismatched context or action type surfaces as an
            // unwrapped InvalidCastException.
            CSensorImplementation impl = (CSensorImplementation) p_Context;

            // Arrives with ImageMode set to LiveImageDisabled by CStateInitSettingLaserMode, which
            // also stops a running UDP client before handing it over.
            CActionSetImageMode action = (CActionSetImageMode) p_Context.GetAction((uint)EActionIdentifiers.SetImageMode);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                // Waits up to TcpTimeout milliseconds for a reply or exception; any reason other
                // than ActionsDone or Timeout returns without Done or a state change.
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    if (!response.IsError)
                    {
                        // UpdateImageMode receives the mode requested in the action, and only when
                        // the reply carries no error.
                        impl.UpdateImageMode(action.ImageMode);
                    }
                    else
                    {
                        // A rejected mode is only logged, with the error code padded to four
                        // digits, and initialization still proceeds to brightness.
                        impl.Logger.Warn(String.Format("image mode {0} failed with error @E{1:0000}",
                                                              action.ImageMode.ToString(), response.ErrorCode));
                    }

                    // action value changed
                    action.Done();

                    // change value to normal brightness
                    CActionSetImageBrightness actionSetImageBrightness =
                        (CActionSetImageBrightness) p_Context.GetAction((uint)EActionIdentifiers.SetImageBrightness);
                    // Normal is written into the shared brightness action before it is passed to
                    // CStateInitSettingImageBrightness.
                    actionSetImageBrightness.ImageBrightness = ImageBrightness.Normal;

                    // value is registered
                    p_Context.ChangeState(CStateInitSettingImageBrightness.Instance, actionSetImageBrightness);
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    // The throw is inside the try, so unless ExceptionTimeout is an
                    // ExceptionCommandInterface, the general catch logs it again and rethrows it
                    // as ExceptionCleanupInitialize.
                    impl.Logger.Error(String.Format("image mode {0} timed out after {1}ms",
                                                    action.ImageMode.ToString(), impl.TcpTimeout));
                    throw new AsyncSubsystem.ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                // this should not happen because
                // we don't use CommandInterface
                action.Done();
                // Releases the action and raises ExceptionCleanupStop; the interpreter is not
                // aborted on this path.
                throw new AsyncSubsystem.ExceptionCleanupStop(ex);
            }
            catch (Exception ex)
            {
                // Logs, calls Done, aborts the interpreter, then wraps the cause in
                // ExceptionCleanupInitialize.
                impl.Logger.Error(String.Format("image mode {0} failed", action.ImageMode.ToString()), ex);
                action.Done();
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
