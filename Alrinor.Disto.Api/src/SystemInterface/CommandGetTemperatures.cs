/*
 * Asks the current state, cast to CStateSensor, to fetch the temperatures for the context. Execute
 * returns true whatever the state does.
 */
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class CommandGetTemperatures : CCommandSensor
  {
    public CommandGetTemperatures(StateMachineContext p_Context)
      : base(p_Context)
    {
    }

    public override bool Execute(SubsystemState p_CurrentState)
    {
      CStateSensor __LocalState = (CStateSensor)p_CurrentState;
      __LocalState.GetTemperatures(_Context);
      return true;
    }
  }
}
