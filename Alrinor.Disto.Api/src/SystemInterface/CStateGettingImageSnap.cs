/*
 * Waits for an image snap reply, with a timeout scaled by the requested resolution, and passes the
 * translated response to the current command. A successful snap goes on to the angle-measuring
 * state with the measure-angle action, while an error reply is logged and returns to Ready.
 * Timeouts and other exceptions abort the command interpreter and end in
 * ExceptionCleanupInitialize; a malformed reply ends in ExceptionCleanupStop. Create and Delete
 * set and clear the singleton Instance.
 */
using System;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Takes an image snap, then measures an angle when the snap succeeds.
  /// </summary>
  internal class CStateGettingImageSnap : CStateProcessing
  {
    /// <summary>
    /// Shared instance; it is null until Create runs and again after Delete.
    /// </summary>
    private static CStateGettingImageSnap _Instance;

    public static CStateGettingImageSnap Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateGettingImageSnap();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      CActionImageSnap action = (CActionImageSnap) p_Context.GetAction((uint)EActionIdentifiers.ImageSnap);
      SyncObject<Message> serverSyncObj = (SyncObject<Message>) action.GetServerSyncObj();
      // Taken from sensorImplementation, which is the same object as p_Context cast above.
      CCommandSensor commandContext = (CCommandSensor) sensorImplementation.GetCurrentCommandContext();
      try
      {
        // Higher resolutions take longer, so the timeout scales; e.g. 2000ms with factor 3 gives
        // 6000ms.
        int tcpTimeout = sensorImplementation.TcpTimeout * Alrinor.Disto.Api.HardwareInterface.Definitions.GetTimeoutFactor(action.ImageResolution);
        // Only ActionsDone and Timeout are handled; any other interrupt reason leaves Do without a
        // state change.
        switch (p_Context.WaitOnActionDone(serverSyncObj, WaitMask.ReplyOrException, tcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            Response response = sensorImplementation.CommandInterpreter.Translate(serverSyncObj);
            // The result is passed to the caller whether or not the snap succeeded.
            commandContext.AssembleResult(response);
            // The action is released before either branch, so the measure-angle step starts with
            // the snap action finished.
            action.Done();
            if (!response.IsError)
            {
              // An angle is measured only after a successful snap; an error returns to Ready.
              p_Context.ChangeState(CStateMeasuringAngle.Instance, p_Context.GetAction((uint)EActionIdentifiers.MeasureAngle));
              break;
            }
            sensorImplementation.Logger.Warn(string.Format("image snap {0} failed with error @E{1:0000}", action.ImageResolution, response.ErrorCode));
            p_Context.ChangeState(CStateReady.Instance);
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("image snap {0} timed out after {1}ms", action.ImageResolution, tcpTimeout));
            // The handler below catches this, aborts the interpreter and wraps the timeout in
            // ExceptionCleanupInitialize.
            throw new ExceptionTimeout();
        }
      }
      catch (ExceptionCommandInterface ex)
      {
        // A malformed reply skips the interpreter abort and ends with a cleanup-stop.
        action.Done();
        throw new ExceptionCleanupStop(ex);
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Error(string.Format("image snap {0} failed", action.ImageResolution));
        action.Done();
        // The outstanding snap command is discarded before cleanup-initialize.
        sensorImplementation.CommandInterpreter.Abort();
        throw new ExceptionCleanupInitialize(ex);
      }
    }
  }
}
