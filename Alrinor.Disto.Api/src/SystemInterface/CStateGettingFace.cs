/*
 * Waits for the get-face action's reply, translates it and hands it to the current command's
 * result whether or not it is an error, then releases the action and returns to Ready. A malformed
 * reply becomes ExceptionCleanupStop. Any other exception is logged, aborts the command
 * interpreter and becomes ExceptionCleanupInitialize. Instance is a singleton set by Create and
 * cleared by Delete.
 */
using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Returns the device face reading to the caller's command and goes back to Ready.
  /// </summary>
  internal class CStateGettingFace : CStateProcessing
  {
    /// <summary>
    /// Shared instance; it is null until Create runs and again after Delete.
    /// </summary>
    private static CStateGettingFace _Instance;

    public static CStateGettingFace Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateGettingFace();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      CActionGetFace action = (CActionGetFace) p_Context.GetAction((uint)EActionIdentifiers.GetFace);
      SyncObject<Message> serverSyncObj = (SyncObject<Message>) action.GetServerSyncObj();
      CCommandSensor commandContext = (CCommandSensor) p_Context.GetCurrentCommandContext();
      // Waits with no timeout; any reason other than ActionsDone leaves the state unchanged.
      try
      {
        switch (p_Context.WaitOnActionDone(serverSyncObj))
        {
          case EInterruptReason.ActionsDone:
            Response response = sensorImplementation.CommandInterpreter.Translate(serverSyncObj);
            // No error check is made here; an error response is passed to the command, and the
            // state still returns to Ready.
            commandContext.AssembleResult(response);
            action.Done();
            p_Context.ChangeState(CStateReady.Instance);
            break;
        }
      }
      catch (ExceptionCommandInterface e)
      {
        action.Done();
        // A bad reply skips the interpreter abort and ends with a cleanup-stop.
        throw new ExceptionCleanupStop(e);
      }
      catch (System.Exception e)
      {
        sensorImplementation.Logger.Error("get face failed", e);
        action.Done();
        // The outstanding command is discarded before cleanup-initialize.
        sensorImplementation.CommandInterpreter.Abort();
        throw new ExceptionCleanupInitialize(e);
      }
    }
  }
}
