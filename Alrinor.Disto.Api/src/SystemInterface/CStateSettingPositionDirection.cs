/*
 * Completes a direction change handled on its own by a state derived from CStateProcessing. Do
 * waits for the reply to the SetPositionDirection action. On success it writes the direction
 * straight into the sensor data reached through the SensorInterface, either for one axis or, when
 * the axis is Both, for horizontal and vertical. Whether accepted or refused, the response then
 * goes to the current command, the action is released and the machine returns to Ready; faults
 * leave as cleanup exceptions.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStateSettingPositionDirection
    /// </summary>
    internal class CStateSettingPositionDirection : CStateProcessing
    {
        /// <summary>
        /// Shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStateSettingPositionDirection _Instance;

        /// <summary>
        /// Instance
        /// </summary>
        public static CStateSettingPositionDirection Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStateSettingPositionDirection();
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
            CActionSetPositionDirection t_Action = (CActionSetPositionDirection)t_SensorImplementation.GetAction((uint)EActionIdentifiers.SetPositionDirection);
            var t_SyncObj = (SyncObject<Alrinor.Disto.Api.Communication.Message>)t_Action.GetServerSyncObj();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                // This wait passes no timeout, and only ActionsDone leads to the code below.
                EInterruptReason t_InterruptReason = p_Context.WaitOnActionDone(t_SyncObj);
                if (t_InterruptReason == EInterruptReason.ActionsDone)
                {
                    Response t_Response = t_SensorImplementation.CommandInterpreter.Translate(t_SyncObj);
                    if (!t_Response.IsError)
                    {
                        SensorInterface t_Interface = (SensorInterface)t_SensorImplementation.GetInterface();
                        // Both is expanded into the two concrete axes because the direction is
                        // stored per axis. Example: Both with one direction writes that same
                        // direction to horizontal and vertical.
                        if (t_Action.Axis == PositioningAxis.Both)
                        {
                            t_Interface.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Horizontal).Direction = t_Action.Direction;
                            t_Interface.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Vertical).Direction = t_Action.Direction;
                        }
                        else
                        {
                            t_Interface.AccessibleSensorData.AccessibleAxisData(t_Action.Axis).Direction = t_Action.Direction;
                        }
                    }
                    else
                    {
                        t_SensorImplementation.Logger.Warn(
                            string.Format("position direction {0} to {1} failed with error @E{2:0000}", t_Action.Axis.ToString(), t_Action.Direction.ToString(), t_Response.ErrorCode));
                    }
                    // The response is assembled on both paths after any update, so a refusal still
                    // reaches the caller while the stored direction stays unchanged.
                    t_Command.AssembleResult(t_Response);
                    t_Action.Done();
                    // Any reply, error or not, ends in Ready.
                    p_Context.ChangeState(CStateReady.Instance);
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // A bad reply requests a cleanup stop without aborting the interpreter.
                t_Action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (System.Exception e)
            {
                t_SensorImplementation.Logger.Error(string.Format("position direction {0} failed", t_Action.Axis.ToString()), e);
                t_Action.Done();
                // Other failures abort the interpreter and escalate to a cleanup initialize.
                t_SensorImplementation.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
