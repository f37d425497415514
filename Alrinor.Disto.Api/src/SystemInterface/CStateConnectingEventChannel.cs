/*
 * Waits up to TcpTimeout for the event channel connect action to finish. On success it records the
 * sensor IP in the interface's accessible sensor data, starts channel monitoring and moves to the
 * pinging state with the ping action. A timeout, a failed reply or any other exception is logged,
 * the action is released, the pending event channel connect is aborted, and the error is rethrown
 * wrapped in ExceptionCleanupInitialize. Instance is a singleton set by Create and cleared by
 * Delete, and GetExternalState reports Connecting.
 */
using System;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Second connect step; success publishes the sensor IP and starts channel monitoring.
  /// </summary>
  internal class CStateConnectingEventChannel : CStateConfiguring
  {
    /// <summary>
    /// Shared instance; it is null until Create runs and again after Delete.
    /// </summary>
    private static CStateConnectingEventChannel _Instance;

    public static CStateConnectingEventChannel Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateConnectingEventChannel();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      CActionConnectEventChannel action = (CActionConnectEventChannel) p_Context.GetAction((uint)EActionIdentifiers.ConnectEventChannel);
      try
      {
        int tcpTimeout = sensorImplementation.TcpTimeout;
        sensorImplementation.Logger.Info(string.Format("... waiting for response for {0}ms", tcpTimeout));
        // Only ActionsDone and Timeout are handled; any other reason leaves Do with no state
        // change and no exception.
        switch (p_Context.WaitOnActionDone(action.GetServerSyncObj(), WaitMask.ReplyOrException, tcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            // ThrowIfFailed turns a failed reply into an exception for the handler below, so a
            // refused connect never publishes the IP.
            action.GetServerSyncObj().ThrowIfFailed();
            sensorImplementation.Logger.Info("... succeeded");
            ((SensorInterface) sensorImplementation.GetInterface()).AccessibleSensorData.SensorIp = action.SensorIp;
            action.Done();
            // Monitoring starts before the state change so the pinging state already has both
            // channels watched.
            sensorImplementation.StartChannelMonitoring();
            p_Context.ChangeState(CStatePingingEventChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.PingEventChannel));
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("... timed out after {0}ms", tcpTimeout));
            // The handler below catches this, aborts the connect and wraps it.
            throw new ExceptionTimeout();
        }
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Info("... failed", ex);
        // The action is released on failure as well as on success.
        action.Done();
        // Only the event channel is aborted; the command channel is left to the cleanup that
        // ExceptionCleanupInitialize triggers.
        sensorImplementation.Connector.AbortConnect(sensorImplementation.EventChannel);
        throw new ExceptionCleanupInitialize(ex);
      }
    }

    public override SensorState GetExternalState()
    {
      return SensorState.Connecting;
    }
  }
}
