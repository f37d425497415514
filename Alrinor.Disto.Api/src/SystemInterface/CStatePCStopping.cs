/*
 * Waits for the sensor's answer to a stop request for one continuous-positioning axis and routes
 * the machine by that answer. Do takes the PositionStop action whose axis CStatePCMoving set and
 * waits on its sync object with the TCP timeout. It gives the translated response to the current
 * command and releases the action before branching. An accepted stop returns to Moving and a
 * refused one ends in Ready, while a timeout or other fault leaves as a cleanup exception.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using System;

    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStatePCStopping
    /// </summary>
    internal class CStatePCStopping : CStatePCPositionContinuous
    {
        /// <summary>
        /// Shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStatePCStopping _Instance;

        /// <summary>
        /// Instance
        /// </summary>
        public static CStatePCStopping Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStatePCStopping();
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
            CActionPositionStop t_Action = (CActionPositionStop)t_SensorImplementation.GetAction((uint)EActionIdentifiers.PositionStop);
            var t_SyncObj = (SyncObject<Alrinor.Disto.Api.Communication.Message>)t_Action.GetServerSyncObj();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                // Unlike the setting states, this wait is bounded by TcpTimeout, and only
                // ActionsDone and Timeout lead anywhere below.
                EInterruptReason t_InterruptReason = p_Context.WaitOnActionDone(t_SyncObj, WaitMask.ReplyOrException, t_SensorImplementation.TcpTimeout);
                if (t_InterruptReason == EInterruptReason.ActionsDone)
                {
                    // The reply is translated and handed to the command before the branch, so the
                    // caller gets the device's result for a refused stop as well as an accepted
                    // one.
                    Response t_Response = t_SensorImplementation.CommandInterpreter.Translate(t_SyncObj);
                    t_Command.AssembleResult(t_Response);
                    // Released before the branch, so both outcomes leave the action free; on
                    // failure the handlers below release it instead.
                    t_Action.Done();
                    if (!t_Response.IsError)
                    {
                        // Only a stop the device accepted marks the axis as stopping. Back in
                        // Moving, the stopping axis starts the 2000 ms timer and waits for its
                        // motor-stopped event.
                        t_SensorImplementation.UpdateAxisState(t_Action.Axis, AxisState.Stopping);
                        p_Context.ChangeState(CStatePCMoving.Instance);
                    }
                    else
                    {
                        t_SensorImplementation.Logger.Warn(
                            string.Format("position stop {0} failed with error @E{1:0000}", t_Action.Axis.ToString(), t_Response.ErrorCode));
                        // No motor-stopped event follows a refused stop, so the caller is
                        // signalled here before the machine goes straight to Ready.
                        t_Command.SignalCompletion();
                        p_Context.ChangeState(CStateReady.Instance);
                    }
                }
                else if (t_InterruptReason == EInterruptReason.Timeout)
                {
                    t_SensorImplementation.Logger.Warn(
                        string.Format("position stop {0} timed out after {1}ms", t_Action.Axis.ToString(), t_SensorImplementation.TcpTimeout));
                    // Caught by one of the handlers below, so it leaves Do wrapped as a cleanup
                    // exception after the action is released.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface exc)
            {
                // A bad reply requests a cleanup stop without aborting the interpreter.
                t_Action.Done();
                throw new ExceptionCleanupStop(exc);
            }
            catch (Exception exc)
            {
                t_SensorImplementation.Logger.Error("position stop failed", exc);
                t_Action.Done();
                // Any other failure also aborts the interpreter and escalates to a cleanup
                // initialize.
                t_SensorImplementation.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(exc);
            }
        }
    }
}
