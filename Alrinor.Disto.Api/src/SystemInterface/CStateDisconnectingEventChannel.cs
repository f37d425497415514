/*
 * Waits up to TcpTimeout for the event channel disconnect action, then moves to Disconnected. On
 * success it logs and releases the action. On a timeout or any exception it logs, releases the
 * action, asks the connector to abort the event channel disconnect and still changes to
 * Disconnected, without rethrowing. Instance is a singleton set by Create and cleared by Delete.
 */
using System;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Final disconnect step; every outcome ends in Disconnected.
  /// </summary>
  internal class CStateDisconnectingEventChannel : CStateConfiguring
  {
    /// <summary>
    /// Shared instance; it is null until Create runs and again after Delete.
    /// </summary>
    private static CStateDisconnectingEventChannel _Instance;

    public static CStateDisconnectingEventChannel Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateDisconnectingEventChannel();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      CActionDisconnectEventChannel action = (CActionDisconnectEventChannel) p_Context.GetAction((uint)EActionIdentifiers.DisconnectEventChannel);
      try
      {
        int tcpTimeout = sensorImplementation.TcpTimeout;
        // As in the command channel step, completion alone counts and the reply content is not
        // checked. Only ActionsDone and Timeout are handled.
        switch (p_Context.WaitOnActionDone(action.GetServerSyncObj(), WaitMask.ReplyOrException, tcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            sensorImplementation.Logger.Info(string.Format("disconnected {0}", sensorImplementation.EventChannel));
            action.Done();
            // No action is passed on, since Disconnected needs none.
            p_Context.ChangeState(CStateDisconnected.Instance);
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("disconnect of {0} timed out after {1}ms", sensorImplementation.EventChannel, tcpTimeout));
            // Thrown only so the handler below aborts the disconnect; it does not leave Do.
            throw new ExceptionTimeout();
        }
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Error(string.Format("disconnect of {0} failed!", sensorImplementation.EventChannel), ex);
        action.Done();
        // Returns false when there was nothing to abort, which is logged as skipped.
        bool aborted = sensorImplementation.Connector.AbortDisconnect(sensorImplementation.EventChannel);
        sensorImplementation.Logger.Warn(string.Format("abort disconnect of {0} {1}", sensorImplementation.EventChannel, aborted ? "succeeded" : "skipped"));
        // A failure is not rethrown, so shutdown always reaches Disconnected.
        p_Context.ChangeState(CStateDisconnected.Instance);
      }
    }
  }
}
