/*
 * Reads the reply to the get-value query that the brand check sent before entering this state, and
 * picks the next start-up step from the device model. The command interpreter translates the
 * reply, and UpdateDeviceType parses the resulting string. A Disto3D goes to the PIN status query,
 * a DistoLd5Plus starts sensor init, and any other model, an error reply or a timeout fails. A
 * malformed reply surfaces as ExceptionCommandInterface and becomes ExceptionCleanupStop. Other
 * failures abort the command interpreter and become ExceptionCleanupInitialize. The get-value
 * action is released on every path before Do ends.
 */
using System;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Chooses the start-up path from the device model: Disto3D needs PIN handling first;
  /// DistoLd5Plus starts sensor init directly.
  /// </summary>
  internal class CStateGettingDeviceType : CStateConfiguring
  {
    /// <summary>
    /// Shared instance; it is null until Create runs and again after Delete.
    /// </summary>
    private static CStateGettingDeviceType _instance;

    public static CStateGettingDeviceType Instance
    {
      get
      {
        return _instance;
      }
    }

    public static void Create()
    {
      _instance = new CStateGettingDeviceType();
    }

    public static void Delete()
    {
      _instance = null;
    }

    internal override void Do(StateMachineContext machineContext, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) machineContext;
      CActionGetValue action = (CActionGetValue) machineContext.GetAction((uint)EActionIdentifiers.GetValue);
      SyncObject<Message> serverSyncObj = (SyncObject<Message>) action.GetServerSyncObj();
      try
      {
        // Only ActionsDone and Timeout are handled; any other interrupt reason leaves Do without a
        // state change.
        switch (machineContext.WaitOnActionDone(serverSyncObj, WaitMask.ReplyOrException, sensorImplementation.TcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            Response response = sensorImplementation.CommandInterpreter.Translate(serverSyncObj);
            if (!response.IsError)
            {
              // Parses the model string and stores it on the sensor before the branch.
              EDeviceType deviceType = sensorImplementation.UpdateDeviceType((string) response.Result);
              // The action is released before the branch, so the next states can reuse the
              // context's actions.
              action.Done();
              switch (deviceType)
              {
                case EDeviceType.Disto3D:
                  CActionPin pinAction = (CActionPin) machineContext.GetAction((uint)EActionIdentifiers.Pin);
                  // A pin of -1 with the Status action queries state rather than submitting a
                  // code.
                  pinAction.Pin = -1;
                  pinAction.PinAction = EPinAction.Status;
                  machineContext.ChangeState(CStateSecurityGettingPinStatus.Instance, pinAction);
                  break;
                case EDeviceType.DistoLd5Plus:
                  // DistoLd5Plus skips the PIN step entirely.
                  StartSensorInit(sensorImplementation);
                  break;
                default:
                  sensorImplementation.Logger.Warn(string.Format("Connecting unsupported device type {0}. Disconnect!", deviceType));
                  // Any other model ends the session through cleanup-initialize.
                  throw new ExceptionUnsupportedDeviceType();
              }
            }
            else
            {
              sensorImplementation.Logger.Warn(string.Format("get value {0} failed with error @E{1:0000}", action.ID, response.ErrorCode));
              action.Done();
              // An error reply is treated as an unsupported model.
              throw new ExceptionUnsupportedDeviceType();
            }
            // Reached only after a supported model; the break inside the model switch leaves just
            // that inner switch.
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("Getting deviceType timed out after {0} ms", sensorImplementation.TcpTimeout));
            throw new ExceptionTimeout();
        }
      }
      catch (ExceptionCommandInterface ex)
      {
        // A malformed reply ends the session with a cleanup-stop, and unlike the general path
        // below it does not abort the interpreter.
        action.Done();
        throw new ExceptionCleanupStop(ex);
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Error(string.Format("get value {0} failed", action.ID), ex);
        action.Done();
        // Aborting the interpreter discards the outstanding command before cleanup-initialize
        // tears the session down.
        sensorImplementation.CommandInterpreter.Abort();
        throw new ExceptionCleanupInitialize(ex);
      }
    }
  }
}
