using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Handles a lost device connection by releasing all waiters and forcing the state machine back
  /// through cleanup.
  /// </summary>
  internal class CCommandDeviceConnectionLost : CCommandSensor
  {
    public CCommandDeviceConnectionLost(StateMachineContext p_Context)
      : base(p_Context)
    {
    }

    public override bool Execute(SubsystemState p_CurrentState)
    {
      // cast to access the required contexts
      CSensorImplementation __Impl = (CSensorImplementation)_Context;
      CSensorStateMachineEngine __Engine = (CSensorStateMachineEngine)__Impl.GetStateMachineEngine();

      // stop the timer
      __Impl.StopTimer();

      // signal all threads which could possibly still block
      __Engine.AddLevelChangedSyncObjToSignal(ref _SyncObjArray);
      // Both axes are included so any thread waiting on a stop of either axis is released.
      __Engine.AddStopSyncObjsToSignal(Alrinor.Disto.Api.HardwareInterface.PositioningAxis.Both, ref _SyncObjArray);

      // Never returns normally; the exception starts cleanup and reinitialisation.
      throw new ExceptionCleanupInitialize();
    }
  }
}
