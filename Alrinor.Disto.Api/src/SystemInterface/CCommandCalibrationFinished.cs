using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Command that hands a calibration finished event to the current sensor state and wakes the
  /// thread waiting for calibration.
  /// </summary>
  internal class CCommandCalibrationFinished : CCommandSensor
  {
    private readonly SensorEventCalibration _Event;
    public SensorEventCalibration Event { get { return _Event; } }

    public CCommandCalibrationFinished(StateMachineContext p_Context, SensorEventCalibration p_Event)
      : base(p_Context)
    {
      _Event = p_Event;
    }

    public override bool Execute(SubsystemState p_CurrentState)
    {
      // cast to access the concrete state type interface
      CStateSensor __LocalState = (CStateSensor)p_CurrentState;

      // cast to access the concrete state machine engine and the calibration finished sync object to signal 
      // on notification message to wake-up the waiting thread afterwards
      CSensorImplementation __Impl = (CSensorImplementation)_Context;
      CSensorStateMachineEngine __Engine = (CSensorStateMachineEngine)__Impl.GetStateMachineEngine();
      // Must be fetched before the state action so the waiting thread is signalled once the
      // command completes.
      __Engine.GetCalibrationFinishedSyncObjToSignal(ref _SyncObjArray);

      // performs the action of the state
      bool __Result = __LocalState.CalibrationFinished(_Context, Event);
      return __Result;
    }
  }
}
