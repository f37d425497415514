/*
 * Runs the measurement jobs of SensorInterface on a DeviceSession and checks each result against
 * the device's own state. The cases are angles after a move, a polar distance, the speed variant
 * for each device type, and tilt values written straight onto the device. Every result comes back
 * in the response's Result and is cast to the type the job produces.
 */
using System;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.SystemInterface;
using Alrinor.Disto.DeviceStandIn;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class MeasureJobTests
  {
    [Fact]
    public void MeasureAngleReadsTheDeviceDirection()
    {
      using (DeviceSession s = new DeviceSession())
      {
        // Moving to a known direction first makes the 1.0 and 1.2 checks independent of the
        // device's start angles.
        DeviceSession.Ok(s.Sensor.PositionAbsolute(1.0, 1.2));
        SensorDirection d = (SensorDirection)DeviceSession.Ok(s.Sensor.MeasureAngle()).Result;
        Assert.Equal(s.Device.Hz, d.Hz);
        Assert.Equal(s.Device.V, d.V);
        Assert.Equal(1.0, d.Hz, 6);
        Assert.Equal(1.2, d.V, 6);
      }
    }

    [Fact]
    public void MeasurePolarGivesTheDistanceToTheWall()
    {
      // The stand-in looks along Hz = 0, horizontally, in a room 8 m wide: the wall is 4 m away.
      using (DeviceSession s = new DeviceSession())
      {
        SensorPoint p = (SensorPoint)DeviceSession.Ok(s.Sensor.MeasurePolar()).Result;
        Assert.Equal(s.Device.Hz, p.Hz);
        Assert.Equal(s.Device.V, p.V);
        // V of π/2 rad means horizontal, the pose in which the 4 m distance holds.
        Assert.Equal(Math.PI / 2, p.V, 9);
        Assert.Equal(4.0, p.Dist, 9);
      }
    }

    [Theory]
    [InlineData("LD5+", true)]
    [InlineData("3DDisto", false)]
    public void MeasurePolarSpeedOnlyOnLd5Plus(string p_Type, bool p_Supported)
    {
      // StandInOptions.Type sets the type code the device reports; of the two rows, only "LD5+"
      // supports the speed measurement.
      using (DeviceSession s = new DeviceSession(new StandInOptions { Type = p_Type }))
      {
        if (p_Supported)
        {
          SensorPoint p = (SensorPoint)DeviceSession.Ok(s.Sensor.MeasurePolarSpeed()).Result;
          Assert.Equal(4.0, p.Dist, 9);
        }
        else
        {
          // The refusal is thrown by the MeasurePolarSpeed call itself, before there is any job
          // result, so no Ok wrapper is used.
          Assert.Throws<ExceptionUnsupportedCommand>(() => s.Sensor.MeasurePolarSpeed());
        }
      }
    }

    [Fact]
    public void MeasureInclineReadsTheDeviceTilt()
    {
      using (DeviceSession s = new DeviceSession())
      {
        // Keys 70, 71 and 72 are written on the device as strings and come back parsed as IHz,
        // ILen and ICross; the compensator state of 1 is not set here.
        s.Device.SetValue(70, "0.001");
        s.Device.SetValue(71, "0.0002");
        s.Device.SetValue(72, "-0.0003");
        SensorIncline i = (SensorIncline)DeviceSession.Ok(s.Sensor.MeasureIncline()).Result;
        Assert.Equal(0.001, i.IHz);
        Assert.Equal(0.0002, i.ILen);
        Assert.Equal(-0.0003, i.ICross);
        Assert.Equal(1, i.CompensatorState);
      }
    }
  }
}
