/*
 * Reads the device's brand value and compares it with the brand the sensor implementation
 * supports. On a match it reuses the same GetValue action, now set to read SwName, and moves to
 * CStateGettingDeviceType. A mismatch or an error reply throws ExceptionUnsupportedBrand. A
 * timeout throws ExceptionTimeout. Both exceptions go through the catch handlers, which release
 * the action. Command-interface errors become ExceptionCleanupStop, while everything else aborts
 * the interpreter and becomes ExceptionCleanupInitialize.
 */
using System;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class CStateGettingBrand : CStateConfiguring
  {
    private static CStateGettingBrand _Instance;

    public static CStateGettingBrand Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateGettingBrand();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      CActionGetValue action = (CActionGetValue) p_Context.GetAction((uint)EActionIdentifiers.GetValue);
      SyncObject<Message> serverSyncObj = (SyncObject<Message>) action.GetServerSyncObj();
      try
      {
        EInterruptReason interruptReason = p_Context.WaitOnActionDone(serverSyncObj, WaitMask.ReplyOrException, sensorImplementation.TcpTimeout);
        // Read once and used both for the comparison and in the exception for an unsupported
        // brand.
        EBrand supportedBrand = sensorImplementation.SupportedBrand;
        switch (interruptReason)
        {
          case EInterruptReason.ActionsDone:
            Response response = sensorImplementation.CommandInterpreter.Translate(serverSyncObj);
            if (!response.IsError)
            {
              // An unboxing cast: if Result does not hold a boxed int, it throws
              // InvalidCastException, which the general handler turns into
              // ExceptionCleanupInitialize.
              int result = (int) response.Result;
              // Released before the comparison, so neither the match nor the mismatch branch
              // leaves it pending.
              action.Done();
              if (result == (int) supportedBrand)
              {
                // The same action object carries the next query, and CStateGettingDeviceType
                // receives it with its ID already switched to SwName.
                action.ID = EDataIdentifier.SwName;
                p_Context.ChangeState(CStateGettingDeviceType.Instance, action);
                // Leaves the switch; the lines below run only when the brand does not match.
                break;
              }
              sensorImplementation.Logger.Warn(string.Format("Connecting unsupported device brand {0}. Disconnect!", result));
              throw new ExceptionUnsupportedBrand(supportedBrand);
            }
            // An error reply is treated the same as a wrong brand: the connection cannot continue.
            sensorImplementation.Logger.Warn(string.Format("get value {0} failed with error @E{1:0000}", action.ID, response.ErrorCode));
            action.Done();
            throw new ExceptionUnsupportedBrand(supportedBrand);
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("Getting deviceType timed out after {0}ms", sensorImplementation.TcpTimeout));
            throw new ExceptionTimeout();
        }
      }
      catch (ExceptionCommandInterface ex)
      {
        action.Done();
        throw new ExceptionCleanupStop(ex);
      }
      catch (Exception ex)
      {
        // action.ID in the message shows which value was being read when the failure happened.
        sensorImplementation.Logger.Error(string.Format("get value {0} failed", action.ID), ex);
        action.Done();
        sensorImplementation.CommandInterpreter.Abort();
        throw new ExceptionCleanupInitialize(ex);
      }
    }
  }
}
