/*
 * Wraps a battery-state event as a sensor command. Execute casts the current state to
 * CStateSensor, which must succeed, hands it the context and the event, and always returns true.
 */
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class CCommandBatteryStateChanged : CCommandSensor
  {
    private readonly SensorEventBatteryStateChanged _Event;
    public SensorEventBatteryStateChanged Event { get { return _Event; } }
    public CCommandBatteryStateChanged(StateMachineContext p_Context, SensorEventBatteryStateChanged p_Event)
      : base(p_Context)
    {
      _Event = p_Event;
    }

    public override bool Execute(SubsystemState p_CurrentState)
    {
      CStateSensor __LocalState = (CStateSensor)p_CurrentState;
      __LocalState.BatteryStateChanged(_Context, Event);
      return true;
    }
  }
}
