/*
 * Completes a laser-mode change after the device answers the SetLaserMode action. Do waits for the
 * reply with the sensor's TCP timeout, translates it and hands it to the current command. On
 * success the new laser mode is written into the sensor interface's accessible data; an error
 * reply is only logged. In both reply cases the action is released and the machine returns to its
 * previous state, while timeouts and exceptions end in cleanup exceptions.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.CommandInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateSettingLaserMode : CStateProcessing
    {
        #region Singleton
        /// <summary>
        /// Single shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStateSettingLaserMode _Instance;

        public static CStateSettingLaserMode Instance
        {
            get { return _Instance; }
        }

        public new static void Create()
        {
            _Instance = new CStateSettingLaserMode();
        }

        public new static void Delete()
        {
            _Instance = null;
        }
        #endregion


        #region CState interface implementation
        /// <summary>
        /// Act in state.
        /// </summary>
        /// <param name="p_Context">environment the state is running in</param>
        internal override void Do(StateMachineContext p_Context, object[] parameters)
        {
            CSensorImplementation sensor = (CSensorImplementation)p_Context;
            // The sensor interface is fetched up front and written only when the reply reports
            // success.
            SensorInterface sensorInterface = (SensorInterface)sensor.GetInterface();
            CActionSetLaserMode action = (CActionSetLaserMode)p_Context.GetAction((uint)EActionIdentifiers.SetLaserMode);
            SyncObject<Message> actionSync = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

            try
            {
                // Returns ActionsDone when the reply arrived and Timeout after TcpTimeout
                // milliseconds; any other reason leaves Do with the action still held.
                EInterruptReason reason = p_Context.WaitOnActionDone(actionSync, WaitMask.ReplyOrException, sensor.TcpTimeout);

                if (reason == EInterruptReason.ActionsDone)
                {
                    Response response = sensor.CommandInterpreter.Translate(actionSync);
                    command.AssembleResult(response);

                    if (!response.IsError)
                    {
                        sensorInterface.AccessibleSensorData.LaserMode = action.LaserMode;
                    }
                    else
                    {
                        // The error code is padded to four digits, so error 7 is logged as @E0007.
                        sensor.Logger.Warn(String.Format("laser mode {0} failed with error @E{1:0000}", action.LaserMode.ToString(), response.ErrorCode));
                    }
                    action.Done();
                    p_Context.RestoreHistory();
                }
                else if (reason == EInterruptReason.Timeout)
                {
                    sensor.Logger.Error(String.Format("laser mode {0} timed out after {1}ms", action.LaserMode.ToString(), sensor.TcpTimeout));
                    // Thrown inside the try, so one of the catch blocks below handles it and
                    // releases the action.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                // The log names the requested laser mode, so the failing value is visible even
                // when no reply arrived.
                sensor.Logger.Error(String.Format("laser mode {0} failed", action.LaserMode.ToString()), e);

                action.Done();
                sensor.CommandInterpreter.Abort();
                // Only this path aborts the interpreter; a command-interface failure above just
                // releases the action.
                throw new ExceptionCleanupInitialize(e);
            }
        }
        #endregion 
    }
}
