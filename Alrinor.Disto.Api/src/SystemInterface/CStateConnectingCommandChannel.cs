/*
 * Waits for the pending command-channel connect to finish within the sensor's TCP timeout. On
 * success it releases the connect action, copies the sensor IP into the event-channel connect
 * action and moves to CStateConnectingEventChannel with that action. Any failure, including a
 * timeout, is logged, releases the action, aborts the connect on the command channel and is
 * rethrown as ExceptionCleanupInitialize. The single instance exists only between the static
 * Create and Delete calls.
 */
using System;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class CStateConnectingCommandChannel : CStateConfiguring
  {
    /// <summary>
    /// Shared instance; Instance returns null before Create runs and again after Delete.
    /// </summary>
    private static CStateConnectingCommandChannel _Instance;

    public static CStateConnectingCommandChannel Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateConnectingCommandChannel();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      // Fetched before the try block so the catch handler can still release it.
      CActionConnectCommandChannel action = (CActionConnectCommandChannel) p_Context.GetAction((uint)EActionIdentifiers.ConnectCommandChannel);
      try
      {
        int tcpTimeout = sensorImplementation.TcpTimeout;
        sensorImplementation.Logger.Info(string.Format("... waiting for response for {0}ms", tcpTimeout));
        // Any reason other than ActionsDone or Timeout leaves Do without a state change.
        switch (p_Context.WaitOnActionDone(action.GetServerSyncObj(), WaitMask.ReplyOrException, tcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            // A refused connect ends the wait too: its exception goes to the handler below.
            action.GetServerSyncObj().ThrowIfFailed();
            sensorImplementation.Logger.Info("... succeeded");
            action.Done();
            CActionConnectEventChannel eventChannelAction = (CActionConnectEventChannel) p_Context.GetAction((uint)EActionIdentifiers.ConnectEventChannel);
            // The event channel must reach the same sensor, so the address is copied over before
            // that action is handed to the next state.
            eventChannelAction.SensorIp = action.SensorIp;
            p_Context.ChangeState(CStateConnectingEventChannel.Instance, eventChannelAction);
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("... timed out after {0}ms", tcpTimeout));
            // Thrown inside the try so the timeout goes through the same cleanup as every other
            // failure.
            throw new ExceptionTimeout();
        }
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Info("... failed", ex);
        // Releasing the action before aborting the connect leaves no finished action pending when
        // the command channel is torn down.
        action.Done();
        sensorImplementation.Connector.AbortConnect(sensorImplementation.CommandChannel);
        throw new ExceptionCleanupInitialize(ex);
      }
    }

    public override SensorState GetExternalState()
    {
      return SensorState.Connecting;
    }
  }
}
