/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitGettingLevelSensitivity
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
    internal class CStateInitGettingLevelSensitivity : CStateInitializing
    {
        /// <summary>
        /// Set by Create and cleared by Delete; while it is null, Instance returns null, so Create
        /// has to run before any state hands control to this one.
        /// </summary>
        private static CStateInitGettingLevelSensitivity _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitGettingLevelSensitivity Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitGettingLevelSensitivity();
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
            // These casts sit outside the try, so a context that is not a CSensorImplementation,
            // or an action of another type, raises an InvalidCastException directly instead of one
            // of the cleanup exceptions below.
            CSensorImplementation impl = (CSensorImplementation) p_Context;
            // The shared GetValue action arrives here with its ID set to TiltSensitivityMode by
            // CStateInitGettingWlanChannelNumber.
            CActionGetValue action = (CActionGetValue) p_Context.GetAction((uint)EActionIdentifiers.GetValue);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                // Blocks until a reply or an exception is signalled on the sync object, or until
                // TcpTimeout milliseconds pass; any reason other than ActionsDone or Timeout
                // leaves the method without calling Done and without changing state.
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    // A sensor error only logs a warning: the tilt mode is left unchanged and the
                    // sequence still moves on to the serial number.
                    if (!response.IsError)
                    {
                        switch (action.ID)
                        {
                            // Result is unboxed as int before the enum cast, so it has to hold a
                            // boxed int; any other ID reaching the switch stores nothing.
                            case EDataIdentifier.TiltSensitivityMode:
                                // parameter is tilt sensitivity mode
                                impl.UpdateTiltSensitivityMode((TiltSensorMode) ((int) response.Result));
                                break;
                        }
                    }
                    else
                    {
                        // The {1:0000} format pads the code to four digits, so error code 42
                        // appears as @E0042.
                        impl.Logger.Warn(String.Format("get value {0} failed with error @E{1:0000}",
                                                       action.ID.ToString(), response.ErrorCode));
                    }

                    // value is registered
                    action.Done();

                    // get new value
                    action.ID = EDataIdentifier.SN;
                    // After Done, the same action is re-targeted to SN and handed on, so the
                    // serial number state waits on this action's sync object again.
                    p_Context.ChangeState(CStateInitGettingSerialNumber.Instance, action);
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    impl.Logger.Error(String.Format("get value {0} timed out after {1}ms",
                                                    action.ID.ToString(), impl.TcpTimeout));
                    // Unless ExceptionTimeout derives from ExceptionCommandInterface, the general
                    // catch below receives it, logs a second time, aborts the interpreter and
                    // rethrows it wrapped in ExceptionCleanupInitialize.
                    throw new AsyncSubsystem.ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                // this should not happen because
                // we don't use CommandInterface
                action.Done();
                // The action is marked done before ExceptionCleanupStop is raised; this is the
                // only failure path here that does not call CommandInterpreter.Abort.
                throw new AsyncSubsystem.ExceptionCleanupStop(ex);
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown by Translate or
                // UpdateTiltSensitivityMode, is logged with the value ID, then the action is
                // released and the interpreter aborted before ExceptionCleanupInitialize wraps the
                // cause.
                impl.Logger.Error(String.Format("get value {0} failed", action.ID.ToString()), ex);
                action.Done();
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
