using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Command that hands an inclination plane change event to the current sensor state, which must
  /// be a CStateSensor.
  /// </summary>
  internal class CCommandInclinationPlaneChanged : CCommandSensor
  {
    private readonly SensorEventInclinationPlaneChanged _Event;
    public SensorEventInclinationPlaneChanged Event { get { return _Event; } }
    public CCommandInclinationPlaneChanged(StateMachineContext p_Context, SensorEventInclinationPlaneChanged p_Event)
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
      CSensorStateMachineEngine __Engine = (CSensorStateMachineEngine)__Impl.GetStateMachineEngine();
      // Threads waiting on a level change are woken through the same level changed sync object
      // used for system messages.
      __Engine.GetLevelChangedSyncObjToSignal(ref _SyncObjArray);

      // performs the action of the state
      bool __Result = __LocalState.InclinationLevelChanged(_Context, Event);
      // The state's result decides the command result.
      return __Result;
    }
  }
}
