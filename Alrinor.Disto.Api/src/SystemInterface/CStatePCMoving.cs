/*
 * Handles continuous positioning after the motors have been started and routes each follow-up
 * request. Velocity, direction, go and stop requests each load their action with the axis and
 * value, then switch to the state that sends it. The boolean passed along tells the setting states
 * whether this is the start of an accelerate sequence. Entering the state arms a stop timer when
 * an axis is stopping. Each motor-stopped event marks its axis stopped and either stays here or,
 * once nothing moves or stops, completes the stop and goes on to measure the angle.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    using System;

    using Alrinor.Disto.Api.AsyncSubsystem;
    using Alrinor.Disto.Api.CommandInterface;
    using Alrinor.Disto.Api.EventInterface;
    using Alrinor.Disto.Api.HardwareInterface;

    /// <summary>
    /// CStatePCMoving
    /// </summary>
    internal class CStatePCMoving : CStatePCPositionContinuous
    {
        /// <summary>
        /// Shared instance; null until Create runs and again after Delete.
        /// </summary>
        private static CStatePCMoving _Instance;

        /// <summary>
        /// Instance
        /// </summary>
        public static CStatePCMoving Instance
        {
            get { return _Instance; }
        }

        /// <summary>
        /// Create
        /// </summary>
        public static void Create()
        {
            _Instance = new CStatePCMoving();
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
            if (t_SensorImplementation.IsAxisInState(AxisState.Stopping))
            {
                // The timer is bounded by MAX_TIME_STOPPING and is started on entry and on
                // re-entry through ChangeState(this); MotorStopped cancels it.
                t_SensorImplementation.StartTimer(Definitions.MAX_TIME_STOPPING);
            }
        }

        public override bool MotorStopped(
            StateMachineContext p_Context,
            SensorEventMotorStopped p_Event)
        {
            CSensorImplementation t_SensorImplementation = (CSensorImplementation)p_Context;
            CSensorStateMachineEngine t_Engine = (CSensorStateMachineEngine)p_Context.GetStateMachineEngine();
            CCommandSensor t_Command = (CCommandSensor)p_Context.GetCurrentCommandContext();

            // The timer is cancelled first, so a later re-entry can start a fresh one for any axis
            // still stopping.
            t_SensorImplementation.StopTimer();
            t_SensorImplementation.Logger.Debug(string.Format("CStatePCMoving::MotorStopped: axis={0} errorcode={1}", p_Event.Axis, p_Event.ErrorCode));
            bool t_WasCommanded;
            // True whenever the engine holds a StopBSyncObj; while another axis is still active,
            // such a stop is then not reported as the command's result.
            bool t_CleanupMove = t_Engine.StopBSyncObj != null;
            // This is read before UpdateAxisState, because afterwards the axis is Stopped and its
            // earlier Stopping could no longer be seen.
            bool t_WasStopping = t_SensorImplementation.IsAxisInState(p_Event.Axis, AxisState.Stopping);
            t_SensorImplementation.UpdateAxisState(p_Event.Axis, AxisState.Stopped);
            if (t_SensorImplementation.IsAxisInState(AxisState.Moving) || t_SensorImplementation.IsAxisInState(AxisState.Stopping))
            {
                // With another axis still active, the event counts as commanded only if this axis
                // was stopping and no StopBSyncObj exists. Example: horizontal stopping, vertical
                // still moving, no StopBSyncObj gives a PositionStop result, a return of true and
                // re-entry of this state.
                t_WasCommanded = t_WasStopping && !t_CleanupMove; // do not change this in any case!
                if (t_WasCommanded)
                {
                    t_Command.AssembleResult(new Response(ECommand.PositionStop, p_Event.ErrorCode));
                }
                p_Context.ChangeState(this);
            }
            else
            {
                // With no axis moving or stopping, the event always counts as commanded, the stop
                // result is recorded and the machine moves on with the MeasureAngle action.
                t_WasCommanded = true; // do not change this in any case!
                t_Command.AssembleResult(new Response(ECommand.PositionStop, p_Event.ErrorCode));
                p_Context.ChangeState(CStateMeasuringAngle.Instance, t_SensorImplementation.GetAction((uint)EActionIdentifiers.MeasureAngle));
            }
            return t_WasCommanded;
        }

        /// <summary>
        /// PositionAccelerate
        /// </summary>
        public override void PositionAccelerate(
            StateMachineContext p_Context,
            PositioningAxis p_Axis,
            Int32 p_Velocity,
            PositioningDirection p_Direction)
        {
            CSensorImplementation t_SensorImplementation = (CSensorImplementation)p_Context;
            // Only axis and direction go into this action. With startup true,
            // CStatePCSettingDirection then takes axis and velocity from the current
            // CommandPositionAccelerate and chains on to the velocity step and the go step.
            CActionSetPositionDirection t_Action = (CActionSetPositionDirection)p_Context.GetAction((uint)EActionIdentifiers.SetPositionDirection);
            t_Action.Axis = p_Axis;
            t_Action.Direction = p_Direction;
            p_Context.ChangeState(CStatePCSettingDirection.Instance, t_Action, true);
        }

        /// <summary>
        /// PositionStop
        /// </summary>
        public override bool PositionStop(
            StateMachineContext p_Context,
            PositioningAxis p_Axis)
        {
            CSensorImplementation t_SensorImplementation = (CSensorImplementation)p_Context;
            // The stop action carries only the axis; CStatePCStopping sends it and comes back here
            // with that axis marked Stopping if the device accepts.
            CActionPositionStop t_Action = (CActionPositionStop)p_Context.GetAction((uint)EActionIdentifiers.PositionStop);
            t_Action.Axis = p_Axis;
            p_Context.ChangeState(CStatePCStopping.Instance, t_Action);
            return false;
        }

        /// <summary>
        /// SetPositionVelocity
        /// </summary>
        public override void SetPositionVelocity(
            StateMachineContext p_Context,
            PositioningAxis p_Axis,
            Int32 p_Velocity)
        {
            CSensorImplementation t_SensorImplementation = (CSensorImplementation)p_Context;
            CActionSetPositionVelocity t_Action = (CActionSetPositionVelocity)p_Context.GetAction((uint)EActionIdentifiers.SetPositionVelocity);
            t_Action.Axis = p_Axis;
            t_Action.Velocity = p_Velocity;
            // False as the startup flag makes CStatePCSettingVelocity return here after the
            // velocity is set, instead of issuing a go.
            p_Context.ChangeState(CStatePCSettingVelocity.Instance, t_Action, false);
        }

        /// <summary>
        /// SetPositionDirection
        /// </summary>
        public override void SetPositionDirection(
            StateMachineContext p_Context,
            PositioningAxis p_Axis,
            PositioningDirection p_Direction)
        {
            CActionSetPositionDirection t_Action = (CActionSetPositionDirection)p_Context.GetAction((uint)EActionIdentifiers.SetPositionDirection);
            t_Action.Axis = p_Axis;
            t_Action.Direction = p_Direction;
            // False makes CStatePCSettingDirection return here on success rather than chaining to
            // the velocity step.
            p_Context.ChangeState(CStatePCSettingDirection.Instance, t_Action, false);
        }

        /// <summary>
        /// PositionGo
        /// </summary>
        public override void PositionGo(
            StateMachineContext p_Context,
            PositioningAxis p_Axis)
        {
            CSensorImplementation t_SensorImplementation = (CSensorImplementation)p_Context;
            CActionPositionGo t_Action = (CActionPositionGo)p_Context.GetAction((uint)EActionIdentifiers.PositionGo);
            t_Action.Axis = p_Axis;
            // CStatePCAccelerating sends the go for just this axis.
            p_Context.ChangeState(CStatePCAccelerating.Instance, t_Action);
        }

        /// <summary>
        /// GetExternalState
        /// </summary>
        public override SensorState GetExternalState()
        {
            // Reported as the sensor's external state for as long as the machine is in this state.
            return SensorState.Moving;
        }
    }
}
