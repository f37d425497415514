/*
 * Sets device options through SensorInterface and checks that each one reaches both SensorData and
 * the value or mode letter stored on the device: WLAN channel and ESSID, tilt sensitivity, level
 * mode, laser mode, image zoom and brightness.
 */
using System;
using Alrinor.Disto.Api.HardwareInterface;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class SettingsJobTests
  {
    [Fact]
    public void WlanChannelIsKeptOnTheDeviceWithOrWithoutTheEssidSuffix()
    {
      using (DeviceSession s = new DeviceSession())
      {
        // The device starts on channel 6; setting 11 with the flag true adds "_Chn011" to the
        // ESSID, and the frequency becomes 2462 MHz, the 2.4 GHz channel 11.
        Assert.Equal(6, DeviceSession.Ok(s.Sensor.GetWlanChannel()).Result);
        DeviceSession.Ok(s.Sensor.SetWlanChannel(11, true));
        Assert.Equal(11, DeviceSession.Ok(s.Sensor.GetWlanChannel()).Result);
        Assert.Equal(2462, DeviceSession.Ok(s.Sensor.GetWlanFreq()).Result);
        Assert.Equal("3DD_1760123_Chn011", DeviceSession.Ok(s.Sensor.GetWlanEssid()).Result);
        // With the flag false, channel 1 is still stored under key 102, but the ESSID loses its
        // suffix.
        DeviceSession.Ok(s.Sensor.SetWlanChannel(1, false));
        Assert.Equal("1", s.Device.GetValue(102));
        Assert.Equal("3DD_1760123", DeviceSession.Ok(s.Sensor.GetWlanEssid()).Result);
      }
    }

    [Fact]
    public void TiltSensitivityIsSetAndRead()
    {
      using (DeviceSession s = new DeviceSession())
      {
        // The getter returns the mode as an int, so it is compared with the enum cast to int.
        Assert.Equal((int)TiltSensorMode.Sensitive, DeviceSession.Ok(s.Sensor.GetTiltSensitivity()).Result);
        DeviceSession.Ok(s.Sensor.SetTiltSensitivity(TiltSensorMode.Disabled));
        Assert.Equal(TiltSensorMode.Disabled, s.Sensor.SensorData.LevelSensitivity);
        // The device stores Disabled as "2" under key 2100.
        Assert.Equal("2", s.Device.GetValue(2100));
        Assert.Equal((int)TiltSensorMode.Disabled, DeviceSession.Ok(s.Sensor.GetTiltSensitivity()).Result);
      }
    }

    [Fact]
    public void LevelModesReachTheDeviceAndCalibrateIsRefused()
    {
      using (DeviceSession s = new DeviceSession())
      {
        foreach (LevelMode mode in new[] { LevelMode.Disabled, LevelMode.Enabled, LevelMode.Immediate, LevelMode.Suspend, LevelMode.Resume })
        {
          DeviceSession.Ok(s.Sensor.SetLevelMode(mode));
          Assert.Equal(mode, s.Sensor.SensorData.LevelMode);
          // Each LevelMode value cast to char is the letter the device stores.
          Assert.Equal((char)mode, s.Device.LevelMode);
        }
        // Calibrate is refused with an ArgumentException at the call itself; the device keeps 'U',
        // the letter of Resume, the last mode set in the loop.
        Assert.Throws<ArgumentException>(() => s.Sensor.SetLevelMode(LevelMode.Calibrate));
        Assert.Equal('U', s.Device.LevelMode);
      }
    }

    [Fact]
    public void LaserModeReachesTheDevice()
    {
      using (DeviceSession s = new DeviceSession())
      {
        DeviceSession.Ok(s.Sensor.SetLaserMode(LaserMode.Continuous));
        Assert.Equal(LaserMode.Continuous, s.Sensor.SensorData.LaserMode);
        // LaserMode.Continuous is stored on the device as 'C'.
        Assert.Equal('C', s.Device.LaserMode);
      }
    }

    [Fact]
    public void ImageZoomReachesTheDevice()
    {
      using (DeviceSession s = new DeviceSession())
      {
        DeviceSession.Ok(s.Sensor.SetImageZoom(ImageZoom.Tele));
        Assert.Equal(ImageZoom.Tele, s.Sensor.SensorData.ImageZoom);
        // ImageZoom.Tele is stored on the device as 'T'.
        Assert.Equal('T', s.Device.Zoom);
      }
    }

    [Fact]
    public void ImageBrightnessReachesTheDevice()
    {
      using (DeviceSession s = new DeviceSession())
      {
        DeviceSession.Ok(s.Sensor.SetImageBrightness(ImageBrightness.Dark));
        Assert.Equal(ImageBrightness.Dark, s.Sensor.SensorData.ImageBrightness);
        // ImageBrightness.Dark is stored on the device as 'D'.
        Assert.Equal('D', s.Device.Brightness);
      }
    }
  }
}
