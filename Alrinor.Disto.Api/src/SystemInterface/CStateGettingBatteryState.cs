/*
 * Waits for the reply to a battery-state request and translates it. A good reply updates the
 * sensor's battery state, while an error reply is only logged. Either way the response goes to the
 * current command context, the action is released and the machine returns to the state it was in
 * before, through RestoreHistory. A command-interface exception becomes ExceptionCleanupStop. Any
 * other failure, timeout included, aborts the command interpreter and becomes
 * ExceptionCleanupInitialize.
 */
using System;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class CStateGettingBatteryState : CStateProcessing
  {
    private static CStateGettingBatteryState _Instance;

    public static CStateGettingBatteryState Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateGettingBatteryState();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      // parameters is optional; when present, its first element is the battery event passed on to
      // UpdateBatteryState, otherwise null is passed.
      SensorEventBatteryStateChanged stateChanged = parameters != null ? (SensorEventBatteryStateChanged) parameters[0] : null;
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      Alrinor.Disto.Api.AsyncSubsystem.Action action = p_Context.GetAction((uint)EActionIdentifiers.GetBatteryState);
      SyncObject<Message> serverSyncObj = (SyncObject<Message>) action.GetServerSyncObj();
      CCommandSensor commandContext = (CCommandSensor) p_Context.GetCurrentCommandContext();
      try
      {
        switch (p_Context.WaitOnActionDone(serverSyncObj, WaitMask.ReplyOrException, sensorImplementation.TcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            Response response = sensorImplementation.CommandInterpreter.Translate(serverSyncObj);
            if (!response.IsError)
            {
              sensorImplementation.UpdateBatteryState((SensorBatteryState) response.Result, stateChanged);
            }
            else
            {
              // The format pads the code to four digits, so error code 42 is logged as "@E0042".
              sensorImplementation.Logger.Warn(string.Format("get battery failed with error @E{0:0000}", response.ErrorCode));
            }
            // Both good and error responses are assembled, so the caller also receives the error
            // code.
            commandContext.AssembleResult(response);
            action.Done();
            // Returns to the state that was active before this request instead of naming a fixed
            // successor.
            p_Context.RestoreHistory();
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("get battery timed out after {0}ms!", sensorImplementation.TcpTimeout));
            // Caught by the general handler below and wrapped as ExceptionCleanupInitialize.
            throw new ExceptionTimeout();
        }
      }
      catch (ExceptionCommandInterface ex)
      {
        // This handler sits before the general one, so command-interface errors skip Abort and
        // lead to a cleanup stop rather than a re-initialization.
        action.Done();
        throw new ExceptionCleanupStop(ex);
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Error("get battery failed", ex);
        action.Done();
        // Aborted only for the other failures, such as the timeout, before re-initialization is
        // requested.
        sensorImplementation.CommandInterpreter.Abort();
        throw new ExceptionCleanupInitialize(ex);
      }
    }
  }
}
