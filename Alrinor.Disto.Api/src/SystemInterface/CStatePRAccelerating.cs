/*
 * Waits for the sensor's reply to a relative-positioning request and decides whether the motors
 * are running. Do takes the PositionRelative action and waits with the TCP timeout. It then hands
 * the translated response to the current command and releases the action. An accepted move marks
 * both axes moving and goes to Moving; a refused one signals the command and returns to Ready, and
 * a timeout or other fault leaves as a cleanup exception. Instance is null outside the span
 * between Create and Delete.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using System;
    using System.Threading;

    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStatePRAccelerating
    /// </summary>
    internal class CStatePRAccelerating : CStatePositioning
    {
        /// <summary>
        /// Shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStatePRAccelerating _Instance;

        public static CStatePRAccelerating Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStatePRAccelerating();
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
            CActionPositionRelative t_Action = (CActionPositionRelative)t_SensorImplementation.GetAction((uint)EActionIdentifiers.PositionRelative);
            var t_SyncObj = (SyncObject<Alrinor.Disto.Api.Communication.Message>)t_Action.GetServerSyncObj();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                // The wait is bounded by TcpTimeout, which the log text reports in ms; only
                // ActionsDone and Timeout lead anywhere below.
                EInterruptReason t_InterruptReason = p_Context.WaitOnActionDone(t_SyncObj, WaitMask.ReplyOrException, t_SensorImplementation.TcpTimeout);
                if (t_InterruptReason == EInterruptReason.ActionsDone)
                {
                    Response t_Response = t_SensorImplementation.CommandInterpreter.Translate(t_SyncObj);
                    t_Command.AssembleResult(t_Response);
                    t_Action.Done();
                    if (!t_Response.IsError)
                    {
                        // Any accepted relative move marks both axes moving; there is no partial
                        // case here, unlike the vertical out-of-range path of the absolute move.
                        t_SensorImplementation.UpdateAxisState(PositioningAxis.Both, AxisState.Moving);
                        p_Context.ChangeState(CStateMoving.Instance);
                    }
                    else
                    {
                        t_SensorImplementation.Logger.Warn(
                            string.Format("position relative to Hz={0:e}, V={1:e} failed with error @E{2:0000}", t_Action.HzAngle, t_Action.VAngle, t_Response.ErrorCode));
                        // No motor-stopped event follows a refused move, so the caller is
                        // signalled here, and the machine goes straight to Ready rather than back
                        // through its history.
                        t_Command.SignalCompletion();
                        p_Context.ChangeState(CStateReady.Instance);
                    }
                }
                else if (t_InterruptReason == EInterruptReason.Timeout)
                {
                    t_SensorImplementation.Logger.Error(
                        string.Format("position relative timed out after {0}ms", t_SensorImplementation.TcpTimeout));
                    // Caught by one of the handlers below and rethrown wrapped, after the action
                    // is released.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface exc)
            {
                t_SensorImplementation.Logger.Error("bad response from sensor", exc);
                t_Action.Done();
                // A bad reply requests a cleanup stop and leaves the interpreter running.
                throw new ExceptionCleanupStop(exc);
            }
            catch (Exception exc)
            {
                t_SensorImplementation.Logger.Error(
                    string.Format("position relative to Hz={0:e}, V={1:e} failed", t_Action.HzAngle, t_Action.VAngle), exc);
                t_Action.Done();
                // Other failures abort the interpreter and escalate to a cleanup initialize; both
                // angles go into the log beforehand.
                t_SensorImplementation.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(exc);
            }
        }
    }
}
