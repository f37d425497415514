/*
 * Completes a velocity change during continuous positioning, either on its own or as the middle
 * step of starting an accelerate. Do reads the startup flag from its first parameter and waits for
 * the reply to the SetPositionVelocity action. It passes the translated response to the current
 * command and records the new velocity only when the device accepts it. At startup, an axis that
 * is neither moving nor stopping is then started through the go action in CStatePCAccelerating;
 * every other success returns to Moving. A refused change returns to Moving or Ready depending on
 * whether anything is still in motion, and faults leave as cleanup exceptions.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using System;

    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStatePCSettingVelocity
    /// </summary>
    internal class CStatePCSettingVelocity : CStatePCPositionContinuous
    {
        /// <summary>
        /// Shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStatePCSettingVelocity _Instance;

        /// <summary>
        /// Instance
        /// </summary>
        public static CStatePCSettingVelocity Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStatePCSettingVelocity();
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
            // parameters[0] must be a bool; the cast runs before the try block, so a bad argument
            // escapes without the action being released.
            bool t_IsStartUp = (bool)parameters[0];
            CSensorImplementation t_SensorImplementation = (CSensorImplementation)p_Context;
            CActionSetPositionVelocity t_Action = (CActionSetPositionVelocity)t_SensorImplementation.GetAction((uint)EActionIdentifiers.SetPositionVelocity);
            var t_SyncObj = (SyncObject<Alrinor.Disto.Api.Communication.Message>)t_Action.GetServerSyncObj();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();
            try
            {
                // This wait passes no timeout, and only ActionsDone leads to a transition.
                EInterruptReason t_InterruptReason = p_Context.WaitOnActionDone(t_SyncObj);
                if (t_InterruptReason == EInterruptReason.ActionsDone)
                {
                    SensorInterface t_Interface = (SensorInterface)t_SensorImplementation.GetInterface();
                    Response t_Response = t_SensorImplementation.CommandInterpreter.Translate(t_SyncObj);
                    t_Command.AssembleResult(t_Response);
                    if (!t_Response.IsError)
                    {
                        // The velocity is recorded only for an accepted reply, before the choice
                        // between go and Moving.
                        t_SensorImplementation.UpdateAxisVelocity(t_Action.Axis, t_Action.Velocity);
                        // Go is sent only for a startup on an axis that is neither moving nor
                        // stopping. Example: accelerating Horizontal while Vertical already moves
                        // still sends go for Horizontal, whereas an accelerate on an axis already
                        // running only changes its speed.
                        if (t_IsStartUp &&
                            !t_SensorImplementation.IsAxisInState(t_Action.Axis, AxisState.Moving) &&
                            !t_SensorImplementation.IsAxisInState(t_Action.Axis, AxisState.Stopping))
                        {
                            t_Action.Done();
                            CActionPositionGo t_GoAction = (CActionPositionGo)t_SensorImplementation.GetAction((uint)EActionIdentifiers.PositionGo);
                            // The go action targets the same axis whose velocity was just set.
                            t_GoAction.Axis = t_Action.Axis;
                            p_Context.ChangeState(CStatePCAccelerating.Instance, t_GoAction);
                        }
                        else
                        {
                            t_Action.Done();
                            // Without startup, or with the axis already running, the new velocity
                            // applies to the ongoing move and the machine goes back to Moving.
                            p_Context.ChangeState(CStatePCMoving.Instance);
                        }
                    }
                    else
                    {
                        t_SensorImplementation.Logger.Warn(
                            string.Format("set velocity of axis {0} to {1} failed with error @E{2:0000}", t_Action.Axis.ToString(), t_Action.Velocity, t_Response.ErrorCode));
                        t_Action.Done();
                        // The sensor-wide check decides where to return: any axis moving or
                        // stopping means Moving, none means Ready.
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
                // A bad reply releases the action and requests a cleanup stop, leaving the
                // interpreter running.
                t_Action.Done();
                throw new ExceptionCleanupStop(e);
            }
            catch (System.Exception e)
            {
                t_SensorImplementation.Logger.Error(string.Format("set velocity of axis {0} failed", t_Action.Axis.ToString()), e);
                t_Action.Done();
                // Any other failure also aborts the interpreter and escalates to a cleanup
                // initialize.
                t_SensorImplementation.CommandInterpreter.Abort();
                throw new ExceptionCleanupInitialize(e);
            }
        }

        /// <summary>
        /// 1. if both axes are moving, return both
        /// 2. if one axis is moving, return this axis
        /// 3. if no axis is moving, throw an exception
        /// </summary>
        /// <param name="p_SensorData">all sensordata fields are valid</param>
        private PositioningAxis GetMovingAxis(
            ISensorData p_SensorData)
        {
            PositioningAxis t_MovingAxis;

            if (p_SensorData.AxisData(PositioningAxis.Horizontal).State == AxisState.Moving && p_SensorData.AxisData(PositioningAxis.Vertical).State == AxisState.Moving)
            {
                t_MovingAxis = PositioningAxis.Both;
            }
            else if (p_SensorData.AxisData(PositioningAxis.Horizontal).State == AxisState.Moving)
            {
                t_MovingAxis = PositioningAxis.Horizontal;
            }
            else if (p_SensorData.AxisData(PositioningAxis.Vertical).State == AxisState.Moving)
            {
                t_MovingAxis = PositioningAxis.Vertical;
            }
            else
            {
                throw new InvalidOperationException("no axis is moving!");
            }

            return t_MovingAxis;
        }
    }
}
