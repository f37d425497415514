/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitMeasuringAngle
/////////////////////////////////////////////////////////////////////////

using System;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.GeoMath;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Singleton state class used for sensor initialization.
    /// </summary>
    internal class CStateInitMeasuringAngle : CStateInitializing
    {
        /// <summary>
        /// Assigned by Create and nulled by Delete; Instance returns null outside that window, so
        /// Create must run before CStateInitSettingImageZoom switches here.
        /// </summary>
        private static CStateInitMeasuringAngle _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitMeasuringAngle Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitMeasuringAngle();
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
            // Casts sit outside the try, so a wrong context or action type surfaces as an
            // unwrapped InvalidCastException.
            CSensorImplementation impl = (CSensorImplementation) p_Context;
            // The sensor interface is fetched up front because its SensorData.LevelMode decides
            // which state follows the measurement.
            var sensor = (SensorInterface) impl.GetInterface();
            // This is the MeasureAngle action that CStateInitSettingImageZoom passes when none of
            // the level warnings is set.
            CActionMeasureAngle action = (CActionMeasureAngle) p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                // Waits up to TcpTimeout milliseconds for a reply or exception; any reason other
                // than ActionsDone or Timeout returns with no Done and no state change.
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    if (!response.IsError)
                    {
                        // Result is cast to SensorDirection and pushed into the sensor through
                        // UpdateAngles; an error reply skips this update.
                        var direction = (SensorDirection) response.Result;
                        impl.UpdateAngles(direction);
                    }
                    else
                    {
                        // A failed measurement is only logged; its error code is still forwarded
                        // to the next state.
                        impl.Logger.Warn(String.Format("measure angle failed with error @E{0:0000}", response.ErrorCode));
                    }

                    // value is registered
                    action.Done();

                    // switch to level mode
                    if (sensor.SensorData.LevelMode == HardwareInterface.LevelMode.Disabled)
                    {
                        // initialization finished w/o problems
                        p_Context.ChangeState(CStateInitialized.Instance, response.ErrorCode);
                    }
                    else
                    {
                        // When LevelMode is Disabled, CStateInitialized receives
                        // response.ErrorCode as parameters[0] and compares it with
                        // LevOutOfWorkingRange and LevelSensorInitializing to choose its next
                        // state; otherwise the SetLevelMode action is set to Resume and handed,
                        // with the same error code, to CStateInitUnlockingCompensator.
                        CActionSetLevelMode levelModeAction = (CActionSetLevelMode) p_Context.GetAction((uint)EActionIdentifiers.SetLevelMode);
                        levelModeAction.LevelMode = HardwareInterface.LevelMode.Resume;
                        p_Context.ChangeState(CStateInitUnlockingCompensator.Instance, levelModeAction, response.ErrorCode);
                    }
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    // The timeout is thrown inside the try, so unless ExceptionTimeout is an
                    // ExceptionCommandInterface, the general catch logs it again and wraps it in
                    // ExceptionCleanupInitialize.
                    impl.Logger.Error("measure angle timed out");
                    throw new AsyncSubsystem.ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface ex)
            {
                // this should not happen because
                // we don't use CommandInterface
                action.Done();
                throw new AsyncSubsystem.ExceptionCleanupStop(ex);
            }
            catch (Exception ex)
            {
                // Logs, releases the action, aborts the interpreter, then raises
                // ExceptionCleanupInitialize with the original exception as its cause.
                impl.Logger.Error("measure angle failed", ex);
                action.Done();
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
