/*
 * Finishes switching the live image off during termination, then hands over to disconnecting the
 * command channel. Do waits with the sensor's TCP timeout for the reply to the SetImageMode
 * action. A successful reply marks the sensor's image mode as LiveImageDisabled whatever mode the
 * action carried, and an error reply is only logged. In both cases the action is released and the
 * machine moves to CStateDisconnectingCommandChannel with the DisconnectCommandChannel action as
 * parameter, so a device error does not halt termination. No command result is assembled here.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CStateTerminatingProcessing : CStateProcessing
    {
        #region Singleton
        /// <summary>
        /// Single shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStateTerminatingProcessing _Instance;

        public static CStateTerminatingProcessing Instance
        {
            get { return _Instance; }
        }

        public new static void Create()
        {
            _Instance = new CStateTerminatingProcessing();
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

            try
            {
                // Returns ActionsDone when the reply arrived and Timeout after TcpTimeout
                // milliseconds; any other reason leaves Do without moving on to the disconnect.
                EInterruptReason reason = p_Context.WaitOnActionDone(actionSync, WaitMask.ReplyOrException, sensor.TcpTimeout);

                if (reason == EInterruptReason.ActionsDone)
                {
                    Response response = sensor.CommandInterpreter.Translate(actionSync);

                    if (!response.IsError)
                    {
                        // A fixed value is recorded instead of action.ImageMode.
                        sensor.UpdateImageMode(HardwareInterface.ImageMode.LiveImageDisabled);
                    }
                    else
                    {
                        sensor.Logger.Warn(string.Format("image mode {0} failed with error @E{1:0000}", action.ImageMode.ToString(), response.ErrorCode));
                    }
                    action.Done();
                    // The disconnect action is fetched here and passed as the parameter of the
                    // state change.
                    p_Context.ChangeState(CStateDisconnectingCommandChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel));
                }
                else if (reason == EInterruptReason.Timeout)
                {
                    sensor.Logger.Error(string.Format("image mode {0} timed out after {1}ms", action.ImageMode.ToString(), sensor.TcpTimeout));
                    // Thrown inside the try, so one of the catch blocks below handles it and
                    // releases the action; termination then continues only through the cleanup
                    // exception.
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
                sensor.Logger.Error(string.Format("image mode {0} failed", action.ImageMode.ToString()), e);

                action.Done();
                sensor.CommandInterpreter.Abort();
                // Logs, releases the action and aborts the interpreter before raising
                // ExceptionCleanupInitialize.
                throw new ExceptionCleanupInitialize(e);
            }
        }
        #endregion 
    }
}
