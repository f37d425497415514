/*
 * Applies an image-zoom change once the device has replied to the SetImageZoom action. Do waits
 * for the reply with the sensor's TCP timeout, passes the translated response to the current
 * command, and on success writes the zoom straight into the sensor interface's accessible data; an
 * error reply is only logged. The action is released and the previous state restored in both reply
 * cases. Timeouts and exceptions leave through the cleanup exceptions thrown from the catch
 * blocks.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.CommandInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateSettingImageZoom : CStateProcessing
    {
        #region Singleton
        /// <summary>
        /// Single shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStateSettingImageZoom _Instance;

        public static CStateSettingImageZoom Instance
        {
            get { return _Instance; }
        }

        public new static void Create()
        {
            _Instance = new CStateSettingImageZoom();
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
            CActionSetImageZoom action = (CActionSetImageZoom)p_Context.GetAction((uint)EActionIdentifiers.SetImageZoom);
            SyncObject<Message> actionSync = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

            try
            {
                // Returns ActionsDone only when the reply arrived; a stop interrupt leaves the state
                // without restoring history or releasing the action here.
                EInterruptReason reason = p_Context.WaitOnActionDone(actionSync, WaitMask.ReplyOrException, sensor.TcpTimeout);

                if (reason == EInterruptReason.ActionsDone)
                {
                    Response response = sensor.CommandInterpreter.Translate(actionSync);
                    command.AssembleResult(response);

                    if (!response.IsError)
                    {
                        SensorInterface sensorInterface = (SensorInterface)sensor.GetInterface();
                        // Only a successful reply changes the stored zoom, so a rejected value
                        // leaves the previous zoom visible to readers of AccessibleSensorData.
                        sensorInterface.AccessibleSensorData.ImageZoom = action.ImageZoom;
                    }
                    else
                    {
                        // The error code is not padded here, so error 12 is logged as @E12.
                        sensor.Logger.Warn(String.Format("image zoom {0} failed with error @E{1}", action.ImageZoom.ToString(), response.ErrorCode));
                    }
                    action.Done();
                    sensor.RestoreHistory();
                }
                else if (reason == EInterruptReason.Timeout)
                {
                    sensor.Logger.Error(String.Format("image zoom {0} timed out after {1}ms", action.ImageZoom.ToString(), sensor.TcpTimeout));
                    // Raised inside the try, so it is caught below; which catch handles it depends
                    // on the base type of ExceptionTimeout, and both release the action.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                action.Done();
                // Interpreter failures only release the action and rethrow as
                // ExceptionCleanupStop; the interpreter is left running.
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                sensor.Logger.Error("image zoom failed", e);

                action.Done();
                // Any other failure is logged, the action released and the interpreter aborted
                // before ExceptionCleanupInitialize is thrown.
                sensor.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
        #endregion 
    }
}
