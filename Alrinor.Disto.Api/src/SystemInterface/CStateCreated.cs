/*
 * Initial singleton state whose Startup at once changes the context to Disconnected; Create must
 * run before Instance is read, and Delete clears it.
 */
using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
  /// <summary>
  /// Initial state; startup moves straight to Disconnected.
  /// </summary>
  internal class CStateCreated : CStateConfiguring
  {
    private static CStateCreated _Instance;

    public static CStateCreated Instance
    {
      get
      {
        return _Instance;
      }
    }

    public static void Create()
    {
      _Instance = new CStateCreated();
    }

    public static void Delete()
    {
      _Instance = null;
    }

    internal override void Startup(StateMachineContext p_Context)
    {
      // Reads CStateDisconnected.Instance, so that state must already be created.
      p_Context.ChangeState(CStateDisconnected.Instance);
    }
  }
}
