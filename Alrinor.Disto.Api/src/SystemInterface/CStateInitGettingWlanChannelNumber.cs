/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitGettingWlanChannelNumber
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
    internal class CStateInitGettingWlanChannelNumber : CStateInitializing
    {
        /// <summary>
        /// Assigned only by Create and cleared by Delete; Instance is null outside that window, so
        /// Create must run before a state passes control here.
        /// </summary>
        private static CStateInitGettingWlanChannelNumber _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitGettingWlanChannelNumber Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitGettingWlanChannelNumber();
        }

        /// <summary> delete singleton </summary>
        public static void Delete()
        {
            _Instance = null;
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
            // The casts happen before the try, so a wrong context or action type throws
            // InvalidCastException unwrapped rather than a cleanup exception.
            CSensorImplementation impl = (CSensorImplementation) p_Context;

            // The shared GetValue action; the switch below only reacts when its ID is WlanChannel.
            CActionGetValue action = (CActionGetValue) p_Context.GetAction((uint)EActionIdentifiers.GetValue);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                // Waits for a reply or exception on the sync object for at most TcpTimeout
                // milliseconds; a reason other than ActionsDone or Timeout returns without Done or
                // a state change.
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    // An error reply is only logged as a warning; the sequence continues to the
                    // tilt sensitivity step either way.
                    if (!response.IsError)
                    {
                        switch (action.ID)
                        {
                            case EDataIdentifier.WlanChannel:
                                // parameter is wlan channel number
                                int channel = (int) response.Result;
                                break;
                        }
                    }
                    else
                    {
                        // action.ID is formatted as its enum name, the same text ToString gives;
                        // ErrorCode is padded to four digits, so 7 becomes @E0007.
                        impl.Logger.Warn(String.Format("get value {0} failed with error @E{1:0000}",
                                                       action.ID, response.ErrorCode));
                    }

                    // value is registered
                    action.Done();

                    // get next value
                    action.ID = EDataIdentifier.TiltSensitivityMode;
                    // After Done, the shared action is re-targeted to TiltSensitivityMode, the ID
                    // that CStateInitGettingLevelSensitivity switches on.
                    p_Context.ChangeState(CStateInitGettingLevelSensitivity.Instance, action);
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    impl.Logger.Error(String.Format("get value {0} timed out after {1}ms",
                                                    action.ID, impl.TcpTimeout));
                    // This throw is inside the try, so unless ExceptionTimeout is an
                    // ExceptionCommandInterface, the general catch logs it again and rethrows it
                    // as ExceptionCleanupInitialize.
                    throw new AsyncSubsystem.ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                // this should not happen because
                // we don't use CommandInterface
                action.Done();
                // Releases the action and raises ExceptionCleanupStop without aborting the command
                // interpreter.
                throw new AsyncSubsystem.ExceptionCleanupStop(ex);
            }
            catch (Exception ex)
            {
                // Logs, releases the action, aborts the interpreter and only then wraps the cause
                // in ExceptionCleanupInitialize; Done comes before Abort in every failure path.
                impl.Logger.Error(String.Format("get value {0} failed", action.ID), ex);
                action.Done();
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
