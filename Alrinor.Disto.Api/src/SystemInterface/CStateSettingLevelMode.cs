/*
 * Completes a level-mode change after the device answers the SetLevelMode action and chooses the
 * state that follows from the mode. Do waits with the sensor's TCP timeout, translates the reply
 * and releases the action at once, and every later path ends in an explicit state change instead
 * of restoring history. On success the sensor records the mode; Suspend and Resume return a result
 * and go to ready, Calibrate moves to the level-sensor calibration state, and any other mode moves
 * to the level-status state. An error reply is returned to the caller and leads back to ready.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.CommandInterface;
namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// State of tip logic.   
    /// </summary>
    internal class CStateSettingLevelMode : CStateProcessing
    {
        #region Singleton
        /// <summary>
        /// Single shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStateSettingLevelMode _Instance;

        public static CStateSettingLevelMode Instance
        {
            get { return _Instance; }
        }


        public new static void Create()
        {
            _Instance = new CStateSettingLevelMode();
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
            CActionSetLevelMode action = (CActionSetLevelMode)p_Context.GetAction((uint)EActionIdentifiers.SetLevelMode);
            SyncObject<Message> actionSync = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor command = (CCommandSensor)sensor.GetCurrentCommandContext();

            try
            {
                // Blocks until the reply or an exception arrives or TcpTimeout milliseconds pass;
                // a reason other than ActionsDone or Timeout leaves Do with no state change.
                EInterruptReason reason = p_Context.WaitOnActionDone(actionSync, WaitMask.ReplyOrException, sensor.TcpTimeout);

                if (reason == EInterruptReason.ActionsDone)
                {
                    Response response = sensor.CommandInterpreter.Translate(actionSync);
                    // Released once for every translated reply, success or error, before the
                    // branching below.
                    action.Done();

                    if (!response.IsError)
                    {
                        // Recorded for every successful mode, before the next state is chosen.
                        sensor.UpdateLevelMode(action.LevelMode);

                        if (action.LevelMode == LevelMode.Suspend
                             || action.LevelMode == LevelMode.Resume)
                        {
                            // Only these two modes hand the reply to the caller in this state; for
                            // Calibrate and the other modes no result is assembled here.
                            command.AssembleResult(response);
                            p_Context.ChangeState(CStateReady.Instance);
                        }
                        else if (action.LevelMode == LevelMode.Calibrate)
                        {
                            // Calibrate does not return to ready here; the calibration state takes
                            // over.
                            p_Context.ChangeState(CStateCalibratingLevelSensor.Instance);
                        }
                        else
                        {
                            // Any mode other than Suspend, Resume and Calibrate continues to the
                            // level-status state.
                            p_Context.ChangeState(CStateGettingLevelStatus.Instance);
                        }
                    }
                    else
                    {
                        // On a device error the caller gets the error reply and the machine
                        // returns to ready.
                        command.AssembleResult(response);
                        // The error code is padded to four digits, so error 12 is logged as
                        // @E0012.
                        sensor.Logger.Warn(string.Format("level mode {0} failed with error @E{1:0000}", action.LevelMode.ToString(), response.ErrorCode));
                        sensor.ChangeState(CStateReady.Instance);
                    }
                }
                else if (reason == EInterruptReason.Timeout)
                {
                    sensor.Logger.Error(String.Format("level mode {0} timed out after {1}ms", action.LevelMode.ToString(), sensor.TcpTimeout));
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
                // The log names the requested level mode, so the failing value is visible even
                // when no reply arrived.
                sensor.Logger.Error(string.Format("level mode {0} failed", action.LevelMode.ToString()), e);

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
