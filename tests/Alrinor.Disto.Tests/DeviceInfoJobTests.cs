/*
 * Reads identity, LED values, temperatures, battery state and face through SensorInterface from a
 * StandInDevice. Each test presets the device values with SetValue or StandInOptions before
 * calling, and DeviceSession.Ok fails the test if the device answers with an error.
 */
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.DeviceStandIn;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class DeviceInfoJobTests
  {
    [Fact]
    public void IdentityAndLedsComeFromTheDevice()
    {
      using (DeviceSession s = new DeviceSession(new StandInOptions { SerialNumber = 1761234, SoftwareVersion = "2.3.4" }))
      {
        s.Device.SetValue(60, "5");
        s.Device.SetValue(61, "16");
        // The serial number and software version come from the options passed when the device was
        // created, not from SetValue.
        Assert.Equal(1761234, DeviceSession.Ok(s.Sensor.GetSerialNumber()).Result);
        Assert.Equal("2.3.4", DeviceSession.Ok(s.Sensor.GetSoftwareVersion()).Result);
        Assert.Equal((ushort)5, DeviceSession.Ok(s.Sensor.GetLedSyserror()).Result);
        Assert.Equal((ushort)16, DeviceSession.Ok(s.Sensor.GetLedWarning()).Result);
      }
    }

    [Fact]
    public void TemperaturesComeFromTheDevice()
    {
      using (DeviceSession s = new DeviceSession())
      {
        s.Device.SetValue(51, "19.5");
        s.Device.SetValue(52, "20.25");
        s.Device.SetValue(53, "31.0");
        SensorTemperatures t = (SensorTemperatures)DeviceSession.Ok(s.Sensor.GetTemperatures()).Result;
        Assert.Equal(19.5, t.HzSensor);
        Assert.Equal(20.25, t.VSensor);
        Assert.Equal(31.0, t.EdmSensor);
      }
    }

    [Fact]
    public void BatteryStateComesFromTheDeviceAndIsKept()
    {
      using (DeviceSession s = new DeviceSession())
      {
        s.Device.SetValue(55, "6.1");
        s.Device.SetValue(56, "6");
        SensorBatteryState b = (SensorBatteryState)DeviceSession.Ok(s.Sensor.GetBatteryState()).Result;
        Assert.Equal(6.1, b.Voltage);
        Assert.Equal(6, b.ChargingLevel);
        // The battery reply is also stored in SensorData, so the voltage can be read there without
        // another call.
        Assert.Equal(6.1, s.Sensor.SensorData.BatteryState.Voltage);
      }
    }

    [Fact]
    public void FaceComesFromTheDevice()
    {
      using (DeviceSession s = new DeviceSession())
      {
        // Nothing is preset here, so this is the face the device reports by default.
        Assert.Equal(1, DeviceSession.Ok(s.Sensor.GetFace()).Result);
      }
    }
  }
}
