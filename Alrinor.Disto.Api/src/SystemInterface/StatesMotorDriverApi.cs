/*
 * Defines three positioning commands for one axis; each one's Execute casts the current subsystem
 * state to CStateSensor and hands it the shared context and the axis. Go and motor-status commands
 * always return true, while the stop command first registers itself with the context and returns
 * whatever the state's stop call reports.
 */
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
    internal class CommandPositionGo : CCommandPosition
    {
        public CommandPositionGo(StateMachineContext p_Context, PositioningAxis p_Axis) :
            base(p_Context, p_Axis)
        {
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {
            // The cast throws InvalidCastException if the current state is not a CStateSensor.
            CStateSensor l_CurrentState = (CStateSensor) p_CurrentState;

            l_CurrentState.PositionGo(_Context, Axis);

            return true;
        }
    }

    internal class CommandPositionStop : CCommandPosition
    {
        public CommandPositionStop(StateMachineContext p_Context, PositioningAxis p_Axis) :
            base(p_Context, p_Axis)
        {
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {

            CSensorImplementation l_Context = (CSensorImplementation) _Context;
            CStateSensor l_CurrentState = (CStateSensor) p_CurrentState;

            // Registered before PositionStop runs, so the context already holds this command for
            // the axis during the stop.
            l_Context.RetainStopSyncObj(Axis, this);

            // The state's result is passed back unchanged, not forced to true as in the other
            // commands.
            bool l_NextCommandAreadyDone = l_CurrentState.PositionStop(_Context, Axis);

            return l_NextCommandAreadyDone;
        }
        

    }


    internal class CommandGetMotorStatus : CCommandPosition
    {
        public CommandGetMotorStatus(StateMachineContext p_Context, PositioningAxis p_Axis) :
            base(p_Context, p_Axis)
        {
        }

        public override bool Execute(SubsystemState p_CurrentState)
        {
            CStateSensor l_CurrentState = (CStateSensor) p_CurrentState;

             l_CurrentState.GetMotorStatus(_Context, Axis);

            return true;
        }

    }
    
}
