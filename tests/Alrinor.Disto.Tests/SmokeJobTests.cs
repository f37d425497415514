using System.Collections.Generic;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;
using Alrinor.Disto.DeviceStandIn;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class SmokeJobTests
  {
    [Theory]
    [InlineData("3DDisto", EDeviceType.Disto3D)]
    [InlineData("LD5+", EDeviceType.DistoLd5Plus)]
    public void ConnectReachesReadyAndDisconnectEndsIt(string p_Type, EDeviceType p_DeviceType)
    {
      StandInOptions options = new StandInOptions { Type = p_Type, SerialNumber = 1761234, EquipmentNumber = 815, OperatingHours = 42.25 };
      // Connect is called explicitly below, after the handler is attached, so the first
      // transitions are recorded.
      using (DeviceSession s = new DeviceSession(options, p_Connect: false))
      {
        List<SensorState> states = new List<SensorState>();
        // The lock guards the list against handler calls racing the final read.
        s.Sensor.SensorData.SensorDataChanged += (sender, state) => { lock (states) { if (state != SensorState.Undefined) states.Add(state); } };
        DeviceSession.Run(s.Sensor.Connect("127.0.0.1"));

        ISensorData data = s.Sensor.SensorData;
        Assert.Equal(SensorState.Ready, data.State);
        Assert.Equal(p_DeviceType, data.DeviceType);
        Assert.Equal(1761234, data.SerialNumber);
        Assert.Equal(815, data.EquipmentNumber);
        Assert.Equal(42.25, data.OperatingHours);
        Assert.Equal(7.4, data.BatteryState.Voltage);
        Assert.Equal(5, data.BatteryState.ChargingLevel);
        Assert.Equal(LaserMode.Off, data.LaserMode);
        Assert.Equal(ImageMode.LiveImageDisabled, data.ImageMode);
        Assert.Equal(LevelMode.Enabled, data.LevelMode);
        // ApiVersion must match the version of the assembly that holds SensorInterface.
        Assert.Equal(typeof(SensorInterface).Assembly.GetName().Version, s.Sensor.ApiVersion);

        DeviceSession.Run(s.Sensor.Disconnect());
        Assert.Equal(SensorState.Disconnected, data.State);
        lock (states)
        {
          // The set-up states between the channels and the initialisation report Disconnected.
          Assert.Equal(new[] { SensorState.Connecting, SensorState.Initializing, SensorState.Ready }, states.FindAll(st => st != SensorState.Disconnected));
          // For example, the record Connecting, Disconnected, Initializing, Ready, Disconnected
          // filters to the expected three states and still ends with Disconnected.
          Assert.Equal(SensorState.Disconnected, states[states.Count - 1]);
        }
      }
    }
  }
}
