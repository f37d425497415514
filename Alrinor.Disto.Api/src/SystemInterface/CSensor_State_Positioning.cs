/*
 * Drives the sensor through stopping a positioning move and waiting for its motors to halt. The
 * stopping state waits for the device's reply to a position-stop request. An accepted reply marks
 * the axis Stopping and hands over to the moving state; a refused one completes the command and
 * returns to ready. The moving state guards with a timer and counts motor-stopped events per axis
 * until none is moving or stopping, then starts angle measurement. Both states are shared
 * singletons that exist only between Create and Delete.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using System;
    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.Communication;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.GeoMath;
    using Alrinor.Disto.Api.HardwareInterface;
    using Alrinor.Disto.Api.EventInterface;
    using System.Threading;
    using Alrinor.Disto.Api.Helper;

    /// <summary>
    /// Common base for the moving and stopping states; it adds nothing to the processing state.
    /// </summary>
    internal abstract class CStatePositioning : CStateProcessing
    {
    }

    internal class CStateMoving : CStatePositioning
    {
        /// <summary>
        /// Shared instance, null until Create runs and again after Delete, so any ChangeState that
        /// reads Instance needs Create first.
        /// </summary>
        private static CStateMoving _Instance;
        public static CStateMoving Instance
        {
            get { return _Instance; }
        }
        public static void Create()
        {
            _Instance = new CStateMoving();
        }
        public static void Delete()
        {
            _Instance = null;
        }
        /// <summary>
        /// Runs on every entry, including the re-entry from MotorStopped, so the timer is restarted
        /// each time: the long limit while any axis is Moving, otherwise the short one.
        /// </summary>
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            if (instance.IsAxisInState(AxisState.Moving))
            {
                // use a longer timer when we have a movement
                instance.StartTimer(Definitions.MAX_TIME_MOVING);
            }
            else
            {
                // use a shorter timer when we don't have a movement
                instance.StartTimer(Definitions.MAX_TIME_STOPPING);
            }
        }
        /// <summary>
        /// Handles one motor-stopped event per axis and returns true exactly when it assembled a
        /// position-stop result for the command.
        /// </summary>
        public override bool MotorStopped(StateMachineContext p_Context, SensorEventMotorStopped p_Event)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            CSensorStateMachineEngine sme = (CSensorStateMachineEngine)p_Context.GetStateMachineEngine();
            CCommandSensor cmdCtx = (CCommandSensor)p_Context.GetCurrentCommandContext();
            // The event has arrived, so the timer started in Do is cancelled before anything else.
            instance.StopTimer();
            instance.Logger.Debug(string.Format("CStateMoving::MotorStopped: axis={0} errorcode={1}", p_Event.Axis.ToString(), p_Event.ErrorCode));
            bool retVal;
            // A stop sync object on the engine means the stop was requested through this API
            // rather than reported by the sensor on its own.
            bool isSelfInitiatedStop = !(sme.StopBSyncObj == null);
            // Must be read before the update below, which would otherwise always show Stopped.
            bool wasStopping = instance.IsAxisInState(p_Event.Axis, AxisState.Stopping);
            instance.UpdateAxisState(p_Event.Axis, AxisState.Stopped);
            // Other axes still in motion keep the command open. Example: with two axes moving, the
            // first event lands here and re-enters this state, and the second finds none moving or
            // stopping and takes the else branch.
            if (instance.IsAxisInState(AxisState.Moving) || instance.IsAxisInState(AxisState.Stopping))
            {
                retVal = wasStopping && !isSelfInitiatedStop;
                if (retVal) // sensor initiated stop while waiting only for our own stop
                {
                    cmdCtx.AssembleResult(new Response(ECommand.PositionStop, p_Event.ErrorCode));
                }
                else
                {
                    instance.SaveLastError(p_Event.ErrorCode);
                }
                // Re-entering runs Do again, restarting the timer for the axes still in motion.
                p_Context.ChangeState(this);
            }
            else
            {
                retVal = true;
                instance.SaveLastError(p_Event.ErrorCode);
                // The result carries the saved last error rather than the event's code directly.
                cmdCtx.AssembleResult(new Response(ECommand.PositionStop, instance.GetLastError()));
                // Every axis has stopped, so control moves on to angle measurement with its
                // action.
                p_Context.ChangeState(CStateMeasuringAngle.Instance, instance.GetAction((uint)EActionIdentifiers.MeasureAngle));
            }
            return retVal;
        }
        public override SensorState GetExternalState()
        {
            return SensorState.Moving;
        }
    }

    internal class CStateStopping : CStatePositioning
    {
        private static CStateStopping _Instance;
        public static CStateStopping Instance
        {
            get { return _Instance; }
        }

        public static void Create()
        {
            _Instance = new CStateStopping();
        }
        public static void Delete()
        {
            _Instance = null;
        }

        /// <summary>
        /// Waits up to the TCP timeout for a reply or an exception on the position-stop action's
        /// server sync object, then routes by the outcome.
        /// </summary>
        internal override void Do(StateMachineContext p_Context, params object[] parameters)
        {
            CSensorImplementation instance = (CSensorImplementation)p_Context;
            CActionPositionStop action = (CActionPositionStop)instance.GetAction((uint)EActionIdentifiers.PositionStop);
            var syncObj = (SyncObject<Message>)action.GetServerSyncObj();
            CCommandSensor cmdCtx = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                EInterruptReason interruptReason = p_Context.WaitOnActionDone(syncObj,
                                                                              WaitMask.ReplyOrException,
                                                                              instance.TcpTimeout);
                if (interruptReason == EInterruptReason.ActionsDone)
                {
                    Response response = instance.CommandInterpreter.Translate(syncObj);
                    // The result is assembled whether the stop was accepted or refused; only the
                    // follow-on state differs.
                    cmdCtx.AssembleResult(response);
                    action.Done();
                    if (!response.IsError)
                    {
                        // Only an accepted stop marks the axis stopping. Success leads to the
                        // moving state, which waits for the stop event with a timer.
                        instance.UpdateAxisState(action.Axis, AxisState.Stopping);
                        p_Context.ChangeState(CStateMoving.Instance);
                    }
                    else
                    {
                        instance.Logger.Warn(string.Format("position stop {0} failed with error @E{1:0000}", action.Axis.ToString(), response.ErrorCode));
                        // No motor-stopped event follows a refused stop, so the caller is
                        // signalled here.
                        cmdCtx.SignalCompletion();
                        p_Context.ChangeState(CStateReady.Instance);
                    }
                }
                else if (interruptReason == EInterruptReason.Timeout)
                {
                    instance.Logger.Warn(string.Format("position stop {0} timed out after {1}ms", action.Axis, instance.TcpTimeout));
                    // Thrown inside the try, so one of the catch blocks below still calls
                    // action.Done and wraps it.
                    throw new ExceptionTimeout();
                }
            }
            catch (ExceptionCommandInterface e)
            {
                // Command-interface failures release the action and surface as a cleanup-stop
                // exception carrying the original, without aborting the interpreter.
                action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (Exception e)
            {
                instance.Logger.Error("position stop failed", e);
                action.Done();
                // Any other failure also aborts the command interpreter before being rethrown as a
                // cleanup-initialize exception.
                instance.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }
    }
}
