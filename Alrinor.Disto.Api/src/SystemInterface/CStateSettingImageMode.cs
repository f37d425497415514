/*
 * Applies an image-mode change once the device has replied to the SetImageMode action, as one
 * state of the sensor state machine. Do waits on the action's server sync object, translates the
 * reply through the command interpreter and hands it to the current command, so the caller gets
 * the device's answer. A successful reply records the new mode on the sensor and, for
 * LiveImageEnabled, starts the UDP client; an error reply is only logged. Either way the action is
 * released and the machine returns to the state saved in its history, while timeouts and
 * exceptions leave through cleanup exceptions.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.CommandInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateSettingImageMode : CStateProcessing
    {
        #region Singleton
        /// <summary>
        /// Single shared instance; it is null until Create runs and again after Delete, so Instance
        /// is only usable between the two.
        /// </summary>
        private static CStateSettingImageMode _Instance;

        public static CStateSettingImageMode Instance
        {
            get { return _Instance; }
        }

        public new static void Create()
        {
            _Instance = new CStateSettingImageMode();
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
            CActionSetImageMode action = (CActionSetImageMode)p_Context.GetAction((uint)EActionIdentifiers.SetImageMode);
            SyncObject<Message> actionSync = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor command = (CCommandSensor)p_Context.GetCurrentCommandContext();

            try
            {
                // Blocks until the reply or an exception arrives or TcpTimeout milliseconds pass;
                // a reason other than ActionsDone or Timeout matches neither branch and leaves Do
                // with the action still held.
                EInterruptReason reason = p_Context.WaitOnActionDone(actionSync, WaitMask.ReplyOrException, sensor.TcpTimeout);

                if (reason == EInterruptReason.ActionsDone)
                {
                    Response response = sensor.CommandInterpreter.Translate(actionSync);
                    command.AssembleResult(response);

                    if (!response.IsError)
                    {
                        sensor.UpdateImageMode(action.ImageMode);

                        if (action.ImageMode == ImageMode.LiveImageEnabled)
                        {
                            // Only the enabling case touches the UDP client here; other modes
                            // neither start nor stop it in this state.
                            sensor.StartUdpClient();
                        }
                    }
                    else
                    {
                        // The error code is padded to four digits, so error 12 is logged as
                        // @E0012.
                        sensor.Logger.Warn(string.Format("image mode {0} failed with error @E{1:0000}", action.ImageMode.ToString(), response.ErrorCode));
                    }
                    action.Done();
                    p_Context.RestoreHistory();
                }
                else if (reason == EInterruptReason.Timeout)
                {
                    sensor.Logger.Error(string.Format("image mode {0} timed out after {1}ms", action.ImageMode.ToString(), sensor.TcpTimeout));
                    // Thrown inside the try, so it does not leave Do directly but passes through
                    // one of the catch blocks below, both of which release the action.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                action.Done();
                // A command-interface failure only releases the action; unlike the general case
                // below, the interpreter is not aborted.
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                sensor.Logger.Error("image mode failed", e);

                action.Done();
                sensor.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
        #endregion 
    }
}
