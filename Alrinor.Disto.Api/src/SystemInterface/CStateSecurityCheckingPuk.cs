/*
 * Waits for the reply to a PUK command and translates it. Whatever the reply, the action is
 * released and an error code is only logged. The Pin action is then set up for a status query and
 * the machine moves to CStateSecurityGettingPinStatus. Command-interface exceptions are logged and
 * become ExceptionCleanupStop. Other failures, including the timeout, abort the interpreter and
 * become ExceptionCleanupInitialize.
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
  internal class CStateSecurityCheckingPuk : CStateConfiguringSecurity
  {
    private static CStateSecurityCheckingPuk _Instance;

    public static CStateSecurityCheckingPuk Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateSecurityCheckingPuk();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      CActionPuk action = (CActionPuk) p_Context.GetAction((uint)EActionIdentifiers.Puk);
      SyncObject<Message> serverSyncObj = (SyncObject<Message>) action.GetServerSyncObj();
      try
      {
        // Only ActionsDone and Timeout are handled; any other interrupt reason leaves Do without a
        // state change.
        switch (p_Context.WaitOnActionDone(serverSyncObj, WaitMask.ReplyOrException, sensorImplementation.TcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            Response response = sensorImplementation.CommandInterpreter.Translate(serverSyncObj);
            // Released before the error check so that the action is freed on both outcomes.
            action.Done();
            if (response.IsError)
            {
              // PukAction is printed as a character, and the PUK value itself never reaches the
              // log, only the **** placeholder.
              sensorImplementation.Logger.Warn(string.Format("\"puk {0} ****\" failed with error @E{1:0000}", (char) action.PukAction, response.ErrorCode));
            }
            CActionPin pinAction = (CActionPin) p_Context.GetAction((uint)EActionIdentifiers.Pin);
            // Both fields of the shared Pin action are overwritten, so no value left from an
            // earlier PIN command carries into the status query.
            pinAction.Pin = -1;
            pinAction.PinAction = EPinAction.Status;
            // A failed PUK reply does not stop the flow; the PIN status query follows in both
            // cases.
            p_Context.ChangeState(CStateSecurityGettingPinStatus.Instance, pinAction);
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("\"puk {0} ****\" timed out after {1}ms", (char) action.PukAction, sensorImplementation.TcpTimeout));
            // Thrown inside the try, so it reaches the general handler and leads to
            // re-initialization.
            throw new ExceptionTimeout();
        }
      }
      catch (ExceptionCommandInterface ex)
      {
        // Unlike the other failures, a bad reply does not abort the interpreter; it ends in a
        // cleanup stop.
        sensorImplementation.Logger.Error("puk check failed due to bad reply", ex);
        action.Done();
        throw new ExceptionCleanupStop(ex);
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Error("puk check failed", ex);
        action.Done();
        sensorImplementation.CommandInterpreter.Abort();
        throw new ExceptionCleanupInitialize(ex);
      }
    }
  }
}
