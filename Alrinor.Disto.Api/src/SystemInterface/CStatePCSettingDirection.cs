/*
 * Completes a direction change during continuous positioning, either on its own or as the first
 * step of starting an accelerate. Do expects the startup flag as its first parameter, waits for
 * the reply to the SetPositionDirection action and hands the translated response to the current
 * command. On success the axis direction is recorded; at startup the velocity step follows with
 * values taken from the accelerate command, and otherwise the machine returns to Moving. A refused
 * change returns to Moving or Ready depending on whether any axis is still in motion, and faults
 * leave as cleanup exceptions.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStatePCSettingDirection
    /// </summary>
    internal class CStatePCSettingDirection : CStatePCPositionContinuous
    {
        /// <summary>
        /// Shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStatePCSettingDirection _Instance;

        /// <summary>
        /// Instance
        /// </summary>
        public static CStatePCSettingDirection Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStatePCSettingDirection();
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
            // parameters[0] must be a bool; this cast runs before the try block, so a missing or
            // mistyped argument escapes without the handlers below.
            bool t_IsStartUp = (bool)parameters[0];
            CSensorImplementation t_SensorImplementation = (CSensorImplementation)p_Context;
            CActionSetPositionDirection t_Action = (CActionSetPositionDirection)t_SensorImplementation.GetAction((uint)EActionIdentifiers.SetPositionDirection);
            var t_SyncObj = (SyncObject<Alrinor.Disto.Api.Communication.Message>)t_Action.GetServerSyncObj();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                // This wait passes no timeout, and only ActionsDone leads to a transition.
                EInterruptReason t_InterruptReason = p_Context.WaitOnActionDone(t_SyncObj);
                if (t_InterruptReason == EInterruptReason.ActionsDone)
                {
                    Response t_Response = t_SensorImplementation.CommandInterpreter.Translate(t_SyncObj);
                    t_Command.AssembleResult(t_Response);
                    if (!t_Response.IsError)
                    {
                        // The direction is stored only after the device accepts it, and the action
                        // is released before the next one is taken.
                        t_SensorImplementation.UpdateAxisDirection(t_Action.Axis, t_Action.Direction);
                        t_Action.Done();
                        if (t_IsStartUp)
                        {
                            CActionSetPositionVelocity t_VelocityAction = (CActionSetPositionVelocity)t_SensorImplementation.GetAction((uint)EActionIdentifiers.SetPositionVelocity);
                            // At startup the current command must be a CommandPositionAccelerate,
                            // or this cast throws and the general handler turns it into a cleanup
                            // initialize. Example: accelerating Horizontal at velocity 500 loads
                            // the velocity action with Horizontal and 500 and passes the flag on.
                            CommandPositionAccelerate t_PositionAccelerateCommand =
                                (CommandPositionAccelerate)t_SensorImplementation.GetCurrentCommandContext();
                            t_VelocityAction.Axis = t_PositionAccelerateCommand.Axis;
                            t_VelocityAction.Velocity = t_PositionAccelerateCommand.Velocity;
                            p_Context.ChangeState(CStatePCSettingVelocity.Instance, t_VelocityAction, t_IsStartUp);
                        }
                        else
                        {
                            p_Context.ChangeState(CStatePCMoving.Instance);
                        }
                    }
                    else
                    {
                        t_SensorImplementation.Logger.Warn(
                            string.Format("position direction of axis {0} to {1} failed with error @E{2:0000}", t_Action.Axis.ToString(), t_Action.Direction.ToString(), t_Response.ErrorCode));
                        t_Action.Done();
                        // With an axis still moving or stopping, control goes back to Moving so
                        // its stop handling goes on; with none, the sequence ends in Ready.
                        if (t_SensorImplementation.IsAxisInState(AxisState.Moving) || t_SensorImplementation.IsAxisInState(AxisState.Stopping))
                        {
                            p_Context.ChangeState(CStatePCMoving.Instance);
                        }
                        else
                        {
                            p_Context.ChangeState(CStateReady.Instance);
                        }
                    }
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // A bad reply releases the action and requests a cleanup stop without aborting the
                // interpreter.
                t_Action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (System.Exception e)
            {
                t_SensorImplementation.Logger.Error(string.Format("position direction of axis {0} failed", t_Action.Axis.ToString()), e);
                t_Action.Done();
                // Any other failure also aborts the interpreter before escalating to a cleanup
                // initialize.
                t_SensorImplementation.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
