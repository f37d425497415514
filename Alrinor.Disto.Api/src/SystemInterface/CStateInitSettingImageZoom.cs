/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitSettingImageZoom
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
    internal class CStateInitSettingImageZoom : CStateInitializing
    {
        /// <summary>
        /// Assigned by Create and cleared by Delete; Instance is null outside that window, so
        /// Create must run before CStateInitSettingImageBrightness switches here.
        /// </summary>
        private static CStateInitSettingImageZoom _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitSettingImageZoom Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitSettingImageZoom();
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
            // Casts sit outside the try, so a wrong context, interface or action type throws
            // InvalidCastException unwrapped.
            CSensorImplementation impl = (CSensorImplementation) p_Context;
            // The sensor interface supplies both the ImageZoom store and the warning flags that
            // choose the next state.
            var sensor = (SensorInterface) impl.GetInterface();

            // CStateInitSettingImageBrightness sets this action to Wide before switching here.
            CActionSetImageZoom action = (CActionSetImageZoom) p_Context.GetAction((uint)EActionIdentifiers.SetImageZoom);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                // Waits up to TcpTimeout milliseconds for a reply or exception; other interrupt
                // reasons return without Done or a state change.
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    if (!response.IsError)
                    {
                        // Stores the zoom requested in the action, not a value from the reply, and
                        // only on success.
                        sensor.AccessibleSensorData.ImageZoom = action.ImageZoom;

                    }
                    else
                    {
                        // A rejected zoom is only logged, with its error code padded to four
                        // digits, and the branch below still runs.
                        impl.Logger.Warn(String.Format("image zoom {0} failed with error @E{1:0000}",
                                                       action.ImageZoom.ToString(), response.ErrorCode));
                    }

                    // action value changed
                    action.Done();

                    // If OffLevel, LevelSensorInitializing or LevelSensorCalibrating is set, angle
                    // measurement is skipped.
                    if (sensor.SensorData.IsSet(ESystemWarning.OffLevel)
                        || sensor.SensorData.IsSet(ESystemWarning.LevelSensorInitializing)
                        || sensor.SensorData.IsSet(ESystemWarning.LevelSensorCalibrating))
                    {
                        impl.UpdateLevelMode(LevelMode.Enabled);
                        // No error code is passed, so CStateInitialized uses 0 and chooses by the
                        // flags alone: OffLevel leads to CStateOffLevel, LevelSensorInitializing
                        // to CStateGettingLevelStatus, LevelSensorCalibrating to
                        // CStateCalibratingLevelSensor.
                        p_Context.ChangeState(CStateInitialized.Instance);
                    }
                    else
                    {
                        // value is registered
                        p_Context.ChangeState(CStateInitMeasuringAngle.Instance, p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle));
                    }
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    // Thrown inside the try, so unless ExceptionTimeout is an
                    // ExceptionCommandInterface, the general catch logs it again and wraps it in
                    // ExceptionCleanupInitialize.
                    impl.Logger.Error(String.Format("image zoom {0} timed out after {1}ms",
                                                    action.ImageZoom.ToString(), impl.TcpTimeout));
                    throw new AsyncSubsystem.ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                // this should not happen because
                // we don't use CommandInterface
                action.Done();
                // Releases the action before ExceptionCleanupStop, without aborting the
                // interpreter.
                throw new AsyncSubsystem.ExceptionCleanupStop(ex);
            }
            catch (Exception ex)
            {
                // Logs with the requested zoom, calls Done, aborts the interpreter, then raises
                // ExceptionCleanupInitialize around the original exception.
                impl.Logger.Error(String.Format("image zoom {0} failed", action.ImageZoom.ToString()), ex);
                action.Done();
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
