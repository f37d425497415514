/*
 * Waits for the device's reply to a position-go action during continuous positioning and moves the
 * state machine on from it. Create makes the single shared instance and Delete clears it again. Do
 * reads the go action, whose axis was set by the state that switched here, turns the reply into
 * the current command's result and releases the action. It then goes to the continuous moving
 * state, or after an error to moving or ready depending on the axes. Exceptions release the action
 * and are rethrown as cleanup requests.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStatePCAccelerating
    /// </summary>
    internal class CStatePCAccelerating : CStatePCPositionContinuous
    {
        /// <summary>
        /// Shared instance; null until Create runs and null again after Delete.
        /// </summary>
        private static CStatePCAccelerating _Instance;

        /// <summary>
        /// Instance
        /// </summary>
        public static CStatePCAccelerating Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStatePCAccelerating();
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
            // The action is taken from the context, so its Axis is the one set by
            // CStatePCMoving.PositionGo or by CStatePCSettingVelocity at start-up.
            CActionPositionGo t_Action = (CActionPositionGo)p_Context.GetAction((uint)EActionIdentifiers.PositionGo);
            var t_SyncObj = (SyncObject<Alrinor.Disto.Api.Communication.Message>)t_Action.GetServerSyncObj();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
            // Waits without a timeout. On interrupt the action is left unreleased and the state
            // stays unchanged.
            try
            {
                EInterruptReason t_InterruptReason = p_Context.WaitOnActionDone(t_SyncObj);
                if (t_InterruptReason == EInterruptReason.ActionsDone)
                {
                    Response t_Response = t_SensorImplementation.CommandInterpreter.Translate(t_SyncObj);
                    // The result is assembled before the branch, so success and error replies both
                    // reach the caller.
                    t_Command.AssembleResult(t_Response);
                    t_Action.Done();
                    if (!t_Response.IsError)
                    {
                        // Only the axis named in the go command is marked as moving.
                        t_SensorImplementation.UpdateAxisState(t_Action.Axis, AxisState.Moving);
                        // On entry, CStatePCMoving starts its stop timer only if some axis is
                        // stopping, so an axis newly marked Moving does not start it.
                        p_Context.ChangeState(CStatePCMoving.Instance);
                    }
                    else
                    {
                        t_SensorImplementation.Logger.Warn(
                            string.Format("position go of axis {0} failed with error @E{1:0000}", t_Action.Axis.ToString(), t_Response.ErrorCode));
                        // After a failed go, the machine stays in Moving while any axis is active, so
                        // that stop events are still received.
                        if (t_SensorImplementation.IsAxisInState(AxisState.Moving) || t_SensorImplementation.IsAxisInState(AxisState.Stopping))
                        {
                            p_Context.ChangeState(CStatePCMoving.Instance);
                        }
                        else
                        {
                            // With no axis moving or stopping, no motor-stopped event is pending,
                            // so the machine can go to Ready.
                            p_Context.ChangeState(CStateReady.Instance);
                        }
                    }
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // A bad response is not logged; the action is released and a stop cleanup is
                // requested without aborting the interpreter.
                t_Action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (System.Exception e)
            {
                t_SensorImplementation.Logger.Error(string.Format("position go of axis {0} failed", t_Action.Axis.ToString()), e);
                t_Action.Done();
                // Any other failure aborts the pending interpreter exchange before a
                // reinitialisation is requested.
                t_SensorImplementation.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
