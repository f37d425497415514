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
      _Instance = (CStateDisconnectingCommandChannel) null;
    }

    internal override void Do(StateMachineContext p_Context, object[] parameters)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      CActionDisconnectCommandChannel action = (CActionDisconnectCommandChannel) p_Context.GetAction((uint)EActionIdentifiers.DisconnectCommandChannel);
      try
      {
        int tcpTimeout = sensorImplementation.TcpTimeout;
        switch (p_Context.WaitOnActionDone((SyncObject) action.GetServerSyncObj(), WaitMask.ReplyOrException, tcpTimeout))
        {
          case EInterruptReason.ActionsDone:
            sensorImplementation.Logger.Info((object) string.Format("disconnected {0}", (object) sensorImplementation.CommandChannel));
            action.Done();
            p_Context.ChangeState((State) CStateDisconnectingEventChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectEventChannel));
            break;
          case EInterruptReason.Timeout:
            sensorImplementation.Logger.Error((object) string.Format("disconnect of {0} timed out after {1}ms", (object) sensorImplementation.CommandChannel, (object) tcpTimeout));
            throw new ExceptionTimeout();
        }
      }
      catch (Exception ex)
      {
        sensorImplementation.Logger.Error((object) string.Format("disconnect of {0} failed!", (object) sensorImplementation.CommandChannel), ex);
        action.Done();
        // Returns false when there was nothing to abort, which is logged as skipped.
        bool flag = sensorImplementation.Connector.AbortDisconnect(sensorImplementation.CommandChannel);
        sensorImplementation.Logger.Warn((object) string.Format("abort disconnect of {0} {1}", (object) sensorImplementation.CommandChannel, (object) (flag ? "succeeded" : "skipped")));
        // A failure is not rethrown, so the event channel is still closed after a failed command
        // channel disconnect.
        p_Context.ChangeState((State) CStateDisconnectingEventChannel.Instance, p_Context.GetAction((uint)EActionIdentifiers.DisconnectEventChannel));
      }
    }
  }
}
