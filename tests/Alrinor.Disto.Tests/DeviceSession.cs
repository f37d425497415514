using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;
using Alrinor.Disto.DeviceStandIn;
using Xunit;

// The device ports are fixed, so the tests that start the stand-in run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alrinor.Disto.Tests
{
  /// <summary>
  /// A device stand-in on loopback and a SensorInterface driven as a caller would: InitInstance,
  /// Connect("127.0.0.1"), the calls of a test, then Disconnect and ExitInstance.
  /// </summary>
  public sealed class DeviceSession : IDisposable
  {
    public const int WaitMs = 20000;

    public StandInDevice Device { get; private set; }
    public SensorInterface Sensor { get; private set; }

    public DeviceSession(StandInOptions p_Options = null, bool p_Connect = true)
    {
      Device = new StandInDevice(p_Options ?? new StandInOptions());
      Device.Start();
      Sensor = new SensorInterface();
      Sensor.InitInstance();
      if (p_Connect)
      {
        Run(Sensor.Connect("127.0.0.1"));
      }
    }

    /// <summary>
    /// Waits for a call's sync object and returns its response; an attached exception is
    /// rethrown.
    /// </summary>
    public static Response Run(SyncObject<Response> p_Call)
    {
      p_Call.Synchronize(WaitMs);
      return p_Call.Result;
    }

    /// <summary>
    /// Runs the call and checks that the device accepted it.
    /// </summary>
    public static Response Ok(SyncObject<Response> p_Call)
    {
      Response response = Run(p_Call);
      Assert.NotNull(response);
      Assert.False(response.IsError, "device error @E" + response.ErrorCode);
      return response;
    }

    public void Dispose()
    {
      try
      {
        if (Sensor.SensorData.State != SensorState.Disconnected)
        {
          Sensor.Disconnect().Synchronize(WaitMs);
        }
      }
      finally
      {
        Sensor.ExitInstance();
        Device.Dispose();
      }
    }
  }
}
