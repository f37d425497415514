/*
 * Idle state of a sensor with no connection. Connect clears the previously read sensor data,
 * stores the target address in the command-channel connect action and hands that action to
 * CStateConnectingCommandChannel, which waits for the connect to complete. Shutdown moves to
 * CStateTerminated, a second Disconnect re-enters this state, and both cleanup hooks do nothing
 * here.
 */
using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class CStateDisconnected : CStateConfiguring
  {
    private static CStateDisconnected _Instance;

    public static CStateDisconnected Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateDisconnected();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    public override void Connect(StateMachineContext p_Context, string targetIp)
    {
      CSensorImplementation sensorImplementation = (CSensorImplementation) p_Context;
      ((SensorInterface) sensorImplementation.GetInterface()).AccessibleSensorData.Reset();
      CActionConnectCommandChannel action = (CActionConnectCommandChannel) p_Context.GetAction((uint)EActionIdentifiers.ConnectCommandChannel);
      action.SensorIp = targetIp;
      p_Context.ChangeState(CStateConnectingCommandChannel.Instance, action);
    }

    internal override void Shutdown(StateMachineContext p_Context)
    {
      p_Context.ChangeState(CStateTerminated.Instance);
    }

    public override void Disconnect(StateMachineContext p_Context)
    {
      // Disconnecting while already disconnected is not an error; the state simply re-enters
      // itself.
      p_Context.ChangeState(this);
    }

    /// <summary>
    /// Empty overrides, so a cleanup requested in this state changes nothing and does not move the
    /// state.
    /// </summary>
    internal override void CleanupInitialize(StateMachineContext p_Context, System.Exception p_ExceptionContext)
    {
    }

    public override void CleanupStop(StateMachineContext p_Context, System.Exception p_ExceptionContext)
    {
    }
  }
}
