/*
 * Waits for the sensor's reply to an absolute-positioning request and decides whether the motors
 * are now moving. The state is a single shared instance that Create builds and Delete clears, so
 * Instance is null outside that span. Do takes the PositionAbsolute action, waits on its sync
 * object with the TCP timeout, translates the reply into a Response and hands it to the current
 * command before releasing the action. An accepted move, or a vertical out-of-range error while
 * the command still moves the horizontal axis, leads to Moving. Other errors restore the machine's
 * history, and a timeout or other fault leaves as a cleanup exception.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using System;
    using System.Threading;

    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStatePAAccelerating
    /// </summary>
    internal class CStatePAAccelerating : CStatePositioning
    {
        /// <summary>
        /// The one shared instance; it is null until Create runs and again after Delete.
        /// </summary>
        private static CStatePAAccelerating _Instance;

        public static CStatePAAccelerating Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStatePAAccelerating();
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
            // The action's sync object receives the sensor's reply, and its angles are reused
            // below for the log text.
            CActionPositionAbsolute t_Action = (CActionPositionAbsolute)t_SensorImplementation.GetAction((uint)EActionIdentifiers.PositionAbsolute);
            var t_SyncObj = (SyncObject<Alrinor.Disto.Api.Communication.Message>)t_Action.GetServerSyncObj();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                // Only ActionsDone and Timeout lead anywhere below; any other reason leaves the
                // state and the action as they are.
                EInterruptReason t_InterruptReason = p_Context.WaitOnActionDone(t_SyncObj, WaitMask.ReplyOrException, t_SensorImplementation.TcpTimeout);
                if (t_InterruptReason == EInterruptReason.ActionsDone)
                {
                    Response t_Response = t_SensorImplementation.CommandInterpreter.Translate(t_SyncObj);
                    // The response goes to the command before the branch, so the caller gets the
                    // device's error code even when the move only partly starts.
                    t_Command.AssembleResult(t_Response);
                    t_Action.Done();
                    if (!t_Response.IsError)
                    {
                        // An accepted absolute move marks both axes moving before the switch to
                        // Moving.
                        t_SensorImplementation.UpdateAxisState(PositioningAxis.Both, AxisState.Moving);
                        p_Context.ChangeState(CStateMoving.Instance);
                    }
                    else if (t_Response.ErrorCode == SensorError.VOutOfRange && IsHzMoving(t_Command))
                    {
                        // A vertical out-of-range error still lets the horizontal part run when
                        // the command moves Hz. The error is kept, only the horizontal axis is
                        // marked moving, and the machine still goes to Moving.
                        t_SensorImplementation.SaveLastError(t_Response.ErrorCode);
                        t_SensorImplementation.UpdateAxisState(PositioningAxis.Horizontal, AxisState.Moving);
                        p_Context.ChangeState(CStateMoving.Instance);
                    }
                    else
                    {
                        t_SensorImplementation.Logger.Warn(
                            string.Format("position absolute to Hz={0:e}, V={1:e} failed with error @E{2:0000}", t_Action.HzAngle, t_Action.VAngle, t_Response.ErrorCode));
                        // No move started, so no motor-stopped event will complete the command; it
                        // is signalled here before the history is restored.
                        t_Command.SignalCompletion();
                        p_Context.RestoreHistory();
                    }
                }
                else if (t_InterruptReason == EInterruptReason.Timeout)
                {
                    t_SensorImplementation.Logger.Error(
                        string.Format("position absolute timed out after {0}ms", t_SensorImplementation.TcpTimeout));
                    // This exception is caught by one of the handlers below, so it leaves Do
                    // wrapped as a cleanup exception after the action is released.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface exc)
            {
                // A bad reply releases the action and requests a cleanup stop, leaving the
                // interpreter running.
                t_SensorImplementation.Logger.Error("bad response from sensor", exc);
                t_Action.Done();
                throw new ExceptionCleanupStop(exc);
            }
            catch (Exception exc)
            {
                t_SensorImplementation.Logger.Error(
                    string.Format("position absolute to Hz={0:e}, V={1:e} failed", t_Action.HzAngle, t_Action.VAngle), exc);
                t_Action.Done();
                // Any other failure also aborts the interpreter and escalates to a cleanup
                // initialize.
                t_SensorImplementation.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(exc);
            }
        }

        /// <summary>
        /// True when the command moves the horizontal axis: a CommandPositionAbsoluteHzV always
        /// does, and a CommandPositionAbsolute does when its Axis is Both. With Axis Vertical this
        /// gives false, so an out-of-range error then ends the command.
        /// </summary>
        private bool IsHzMoving(
            CCommandSensor p_Command)
        {
            CommandPositionAbsolute t_CommandPositionAbsolute = p_Command as CommandPositionAbsolute;
            return 
                p_Command is CommandPositionAbsoluteHzV ||
                (t_CommandPositionAbsolute != null && t_CommandPositionAbsolute.Axis == PositioningAxis.Both);
        }
    }
}
