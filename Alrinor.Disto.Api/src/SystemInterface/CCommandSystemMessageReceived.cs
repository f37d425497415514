using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class CCommandSystemMessageReceived : CCommandSensor
  {
    private readonly SensorEventSystemMessage _Event;
    public SensorEventSystemMessage Event { get { return _Event; } }

    public CCommandSystemMessageReceived(StateMachineContext p_Context, SensorEventSystemMessage p_Event)
      : base(p_Context)
    {
      _Event = p_Event;
    }

    public override bool Execute(SubsystemState p_CurrentState)
    {
      // cast to access the concrete state type interface
      CStateSensor __LocalState = (CStateSensor)p_CurrentState;

      // cast to access the concrete state machine engine and the level changed sync object
      CSensorImplementation __Impl = (CSensorImplementation)_Context;
      // The level changed sync object is collected before the state runs so it can be signalled
      // once the command finishes.
      CSensorStateMachineEngine __Engine = (CSensorStateMachineEngine)__Impl.GetStateMachineEngine();
      // Passed by ref because the engine fills the command's own sync object array.
      __Engine.GetLevelChangedSyncObjToSignal(ref _SyncObjArray);

      // performs the action of the state
      bool __Result = __LocalState.SystemMessage(_Context, _Event);
      // The state's result is returned as is, unlike the battery and query commands which always
      // return true.
      return __Result;
    }
  }
}
