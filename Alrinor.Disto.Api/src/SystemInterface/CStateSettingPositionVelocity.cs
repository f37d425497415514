/*
 * Completes a velocity change handled on its own by a state derived from CStateProcessing. Do
 * waits for the reply to the SetPositionVelocity action. Only when the device accepts does it
 * write the velocity into the sensor data reached through the SensorInterface, for the named axis
 * or for both axes. The response then goes to the current command, the action is released and the
 * machine returns to Ready whatever the outcome; faults leave as cleanup exceptions.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStateSettingPositionVelocity
    /// </summary>
    internal class CStateSettingPositionVelocity : CStateProcessing
    {
        /// <summary>
        /// Shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStateSettingPositionVelocity _Instance;

        /// <summary>
        /// Instance
        /// </summary>
        public static CStateSettingPositionVelocity Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStateSettingPositionVelocity();
        }

        /// <summary>
        /// Delete
        /// </summary>
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Do
        /// </summary>
        /// <param name="p_Context">p_Context</param>
        /// <param name="parameters">parameters</param>
        internal override void Do(
            StateMachineContext p_Context,
            params object[] parameters)
        {
            CSensorImplementation t_SensorImplementation = (CSensorImplementation)p_Context;
            CActionSetPositionVelocity t_Action = (CActionSetPositionVelocity)t_SensorImplementation.GetAction((uint)EActionIdentifiers.SetPositionVelocity);
            var t_SyncObj = (SyncObject<Alrinor.Disto.Api.Communication.Message>)t_Action.GetServerSyncObj();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                // No timeout is passed to this wait, and only ActionsDone is acted on.
                EInterruptReason t_InterruptReason = p_Context.WaitOnActionDone(t_SyncObj);
                if (t_InterruptReason == EInterruptReason.ActionsDone)
                {
                    Response t_Response = t_SensorImplementation.CommandInterpreter.Translate(t_SyncObj);
                    if (!t_Response.IsError)
                    {
                       SensorInterface t_Interface = (SensorInterface)t_SensorImplementation.GetInterface();
                        // Both sets one velocity on both axes; for example, Both with velocity 300
                        // writes 300 into the horizontal and the vertical axis data.
                        if (t_Action.Axis == PositioningAxis.Both)
                        {
                            t_Interface.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Horizontal).Velocity = t_Action.Velocity;
                            t_Interface.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Vertical).Velocity = t_Action.Velocity;
                        }
                        else
                        {
                           t_Interface.AccessibleSensorData.AccessibleAxisData(t_Action.Axis).Velocity = t_Action.Velocity;
                        }
                    }
                    else
                    {
                        t_SensorImplementation.Logger.Warn(
                            string.Format("position velocity {0} to {1} failed with error @E{2:0000}", t_Action.Axis.ToString(), t_Action.Velocity.ToString(), t_Response.ErrorCode));
                    }
                    // Assembled on both paths after any data update, so a refused change still
                    // reaches the caller while the stored velocity stays as it was.
                    t_Command.AssembleResult(t_Response);
                    t_Action.Done();
                    // Any reply, error or not, ends in Ready.
                    p_Context.ChangeState(CStateReady.Instance);
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // A bad reply requests a cleanup stop, leaving the interpreter running.
                t_Action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (System.Exception e)
            {
                t_SensorImplementation.Logger.Error(string.Format("position velocity {0} failed", t_Action.Axis.ToString()), e);
                t_Action.Done();
                // Other failures abort the interpreter and escalate to a cleanup initialize.
                t_SensorImplementation.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
