/////////////////////////////////////////////////////////////////////////
//  Class:            CStateInitSettingImageBrightness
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
    internal class CStateInitSettingImageBrightness : CStateInitializing
    {
        /// <summary>
        /// Assigned by Create and cleared by Delete; Instance is null outside that window, so
        /// Create must run before CStateInitSettingImageMode switches here.
        /// </summary>
        private static CStateInitSettingImageBrightness _Instance;

        /// <summary> singleton instance </summary>
        public static CStateInitSettingImageBrightness Instance
        {
            get { return _Instance; }
        }

        /// <summary> create singleton </summary>
        public static void Create()
        {
            _Instance = new CStateInitSettingImageBrightness();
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
            // Casts sit outside the try, so a wrong context or action type raises
            // InvalidCastException directly rather than a cleanup exception.
            CSensorImplementation impl = (CSensorImplementation) p_Context;

            // CStateInitSettingImageMode sets this action to Normal before this state is entered.
            CActionSetImageBrightness action =
                (CActionSetImageBrightness) p_Context.GetAction((uint)EActionIdentifiers.SetImageBrightness);
            var serverSyncObj = (AsyncSubsystem.SyncObject<Message>) action.GetServerSyncObj();

            try
            {
                // Waits up to TcpTimeout milliseconds for a reply or exception on the sync object;
                // other interrupt reasons return without Done or a state change.
                AsyncSubsystem.EInterruptReason reason =
                    p_Context.WaitOnActionDone(serverSyncObj,
                                               AsyncSubsystem.WaitMask.ReplyOrException, impl.TcpTimeout);
                if (reason == AsyncSubsystem.EInterruptReason.ActionsDone)
                {
                    // successfully got response of sensor
                    Response response = impl.CommandInterpreter.Translate(serverSyncObj);
                    if (!response.IsError)
                    {
                        var sensor = (SensorInterface) impl.GetInterface();
                        // The brightness requested in the action, not a value read from the reply,
                        // is written to the sensor data, and only when the reply carries no error.
                        sensor.AccessibleSensorData.ImageBrightness = action.ImageBrightness;
                    }
                    else
                    {
                        // The brightness name and an error code padded to four digits are logged,
                        // for example Normal with @E0003, and the sequence continues.
                        impl.Logger.Warn(String.Format("image brightness {0} failed with error @E{1:0000}",
                                                       action.ImageBrightness.ToString(), response.ErrorCode));
                    }

                    // action value changed
                    action.Done();

                    // change value to zoom wide
                    CActionSetImageZoom actionSetImageZoom = (CActionSetImageZoom) p_Context.GetAction((uint)EActionIdentifiers.SetImageZoom);
                    // The zoom action is set to Wide before the change, so
                    // CStateInitSettingImageZoom stores Wide in ImageZoom when the sensor accepts
                    // it.
                    actionSetImageZoom.ImageZoom = ImageZoom.Wide;

                    // value is registered
                    p_Context.ChangeState(CStateInitSettingImageZoom.Instance, actionSetImageZoom);
                }
                else if (reason == AsyncSubsystem.EInterruptReason.Timeout)
                {
                    // Thrown inside the try, so unless ExceptionTimeout is an
                    // ExceptionCommandInterface, the general catch logs it once more and wraps it
                    // in ExceptionCleanupInitialize.
                    impl.Logger.Error(String.Format("image brightness {0} timed out after {1}ms",
                                                    action.ImageBrightness.ToString(), impl.TcpTimeout));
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
                // Logs, calls Done, aborts the interpreter, then raises ExceptionCleanupInitialize
                // carrying the original exception.
                impl.Logger.Error(String.Format("image brightness {0} failed", action.ImageBrightness.ToString()), ex);
                action.Done();
                impl.CommandInterpreter.Abort();
                throw new AsyncSubsystem.ExceptionCleanupInitialize(ex);
            }
        }
    }
}
