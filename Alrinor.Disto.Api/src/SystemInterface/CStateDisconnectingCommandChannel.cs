/*
 * Waits up to TcpTimeout for the command channel disconnect action, then hands control to the
 * event channel disconnect state with its action. On success it logs and releases the action. On a
 * timeout or any exception it logs, releases the action, asks the connector to abort the command
 * channel disconnect and still moves to the event channel disconnect state, without rethrowing.
 * Instance is a singleton set by Create and cleared by Delete.
 */
using System;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// First disconnect step; the event channel is always disconnected next, even if this step fails.
  /// </summary>
  internal class CStateDisconnectingCommandChannel : CStateConfiguring
  {
    /// <summary>
    /// Shared instance; it is null until Create runs and again after Delete.
    /// </summary>
    private static CStateDisconnectingCommandChannel _Instance;

    public static CStateDisconnectingCommandChannel Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateDisconnectingCommandChannel();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      CActionDisconnectCommandChannel action = (CActionDisconnectCommandChannel) p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel);
      try
      {
        int tcpTimeout = sensorImplementation.TcpTimeout;
        // Completion alone counts as disconnected; the reply is not checked for failure here. Only
        // ActionsDone and Timeout are handled.
        switch (p_Context.WaitOnActionDone(action.GetServerSyncObj(), WaitMask.ReplyOrException, tcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            sensorImplementation.Logger.Info(string.Format("disconnected {0}", sensorImplementation.CommandChannel));
            action.Done();
            // The event channel disconnect action is fetched from the context and passed on
            // unchanged.
            p_Context.ChangeState(CStateDisconnectingEventChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectEventChannel));
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error(string.Format("disconnect of {0} timed out after {1}ms", sensorImplementation.CommandChannel, tcpTimeout));
            // Thrown only to reach the handler below, which aborts the disconnect and continues
            // anyway.
            throw new ExceptionTimeout();
        }
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Error(string.Format("disconnect of {0} failed!", sensorImplementation.CommandChannel), ex);
        // The action is released before the abort, as on the success path.
        action.Done();
        // Returns false when there was nothing to abort, which is logged as skipped.
        bool aborted = sensorImplementation.Connector.AbortDisconnect(sensorImplementation.CommandChannel);
        sensorImplementation.Logger.Warn(string.Format("abort disconnect of {0} {1}", sensorImplementation.CommandChannel, aborted ? "succeeded" : "skipped"));
        // A failure is not rethrown, so the event channel is still closed after a failed command
        // channel disconnect.
        p_Context.ChangeState(CStateDisconnectingEventChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectEventChannel));
      }
    }
  }
}
