/*
 * Runs the motor jobs of SensorInterface on a DeviceSession and, after each one, checks three
 * views: the device's own axis state, the axis states in SensorData, and the angles MeasureAngle
 * reads. Absolute, Ni and relative moves are chained, so each target depends on the end point
 * before it. Continuous moves are started and stopped explicitly, a refused target must leave the
 * machine Ready, and the LD5+ type must refuse every motor call at the call site.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;
using Alrinor.Disto.DeviceStandIn;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class PositioningJobTests
  {
    /// <summary>
    /// Both axes stopped in SensorData and on the device, and a MeasureAngle reads the device's
    /// angles, which are the expected ones.
    /// </summary>
    private static void AssertAt(DeviceSession p_S, double p_Hz, double p_V)
    {
      // 'B' asks the device about both axes at once; 'H' and 'V' ask about one axis each further
      // down.
      Assert.False(p_S.Device.IsMoving('B'));
      Assert.Equal(AxisState.Stopped, p_S.Sensor.SensorData.AxisData(PositioningAxis.Horizontal).State);
      Assert.Equal(AxisState.Stopped, p_S.Sensor.SensorData.AxisData(PositioningAxis.Vertical).State);
      // Comparing first with the device's Hz and V exactly, then with the expected values to 6
      // places, checks the reply parsing and the move target separately.
      SensorDirection d = (SensorDirection)DeviceSession.Ok(p_S.Sensor.MeasureAngle()).Result;
      Assert.Equal(p_S.Device.Hz, d.Hz);
      Assert.Equal(p_S.Device.V, d.V);
      Assert.Equal(p_Hz, d.Hz, 6);
      Assert.Equal(p_V, d.V, 6);
    }

    [Fact]
    public void EachMoveReturnsWhenBothAxesHaveStopped()
    {
      using (DeviceSession s = new DeviceSession())
      {
        ISensorData data = s.Sensor.SensorData;
        HashSet<string> seen = new HashSet<string>();
        // The handler may run on another thread, so seen is locked here and again where the test
        // reads it.
        data.SensorDataChanged += (o, st) =>
        {
          lock (seen)
          {
            seen.Add("H" + data.AxisData(PositioningAxis.Horizontal).State);
            seen.Add("V" + data.AxisData(PositioningAxis.Vertical).State);
          }
        };
        // Only Hz is given, yet seen must contain Moving for both axes; V stays at its start value
        // π/2.
        DeviceSession.Ok(s.Sensor.PositionAbsolute(PositioningAxis.Horizontal, 1.0));
        AssertAt(s, 1.0, Math.PI / 2);
        lock (seen)
        {
          Assert.Contains("HMoving", seen);
          Assert.Contains("VMoving", seen);
        }
        DeviceSession.Ok(s.Sensor.PositionAbsolute(0.5, 1.2));
        AssertAt(s, 0.5, 1.2);
        // V goes to 1.4 while Hz stays at 0.5 from the move before.
        DeviceSession.Ok(s.Sensor.PositionAbsoluteNi(PositioningAxis.Vertical, 1.4));
        AssertAt(s, 0.5, 1.4);
        DeviceSession.Ok(s.Sensor.PositionAbsoluteNi(0.7, 1.3));
        AssertAt(s, 0.7, 1.3);
        // Relative moves add to the last end point: Hz 0.7 + 0.1 = 0.8, then 0.9 and V 1.3 + 0.1 =
        // 1.4, then V 1.4 − 0.2 = 1.2, and finally Hz 0.9 − 0.4 = 0.5 and V 1.2 + 0.3 = 1.5.
        DeviceSession.Ok(s.Sensor.PositionRelative(PositioningAxis.Horizontal, 0.1));
        AssertAt(s, 0.8, 1.3);
        DeviceSession.Ok(s.Sensor.PositionRelative(0.1, 0.1));
        AssertAt(s, 0.9, 1.4);
        DeviceSession.Ok(s.Sensor.PositionRelativeNi(PositioningAxis.Vertical, -0.2));
        AssertAt(s, 0.9, 1.2);
        DeviceSession.Ok(s.Sensor.PositionRelativeNi(-0.4, 0.3));
        AssertAt(s, 0.5, 1.5);
      }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RefusedVTargetReturnsTheErrorAndLeavesTheAxesStopped(bool p_WithHz)
    {
      // V = 3.0 rad is out of the device's range (@E3153). A pair with Hz still turns Hz.
      using (DeviceSession s = new DeviceSession())
      {
        // Run is used instead of Ok because the response is meant to carry an error.
        Response r = DeviceSession.Run(p_WithHz
          ? s.Sensor.PositionAbsolute(1.0, 3.0)
          : s.Sensor.PositionAbsolute(PositioningAxis.Vertical, 3.0));
        Assert.True(r.IsError);
        Assert.Equal(3153, r.ErrorCode);
        // The refusal signals the caller before the machine goes back to Ready.
        Assert.True(SpinWait.SpinUntil(() => s.Sensor.SensorData.State == SensorState.Ready, DeviceSession.WaitMs));
        // With the pair, Hz still reaches 1.0 while V stays at π/2; without it, both stay at 0 and
        // π/2.
        AssertAt(s, p_WithHz ? 1.0 : 0.0, Math.PI / 2);
      }
    }

    [Fact]
    public void ContinuousMoveRunsUntilStopped()
    {
      using (DeviceSession s = new DeviceSession())
      {
        IAxisData h = s.Sensor.SensorData.AxisData(PositioningAxis.Horizontal);
        IAxisData v = s.Sensor.SensorData.AxisData(PositioningAxis.Vertical);
        // Velocity and direction are set before StartPositioning and appear in the axis data at
        // once.
        DeviceSession.Ok(s.Sensor.SetPositioningVelocity(PositioningAxis.Horizontal, 50));
        DeviceSession.Ok(s.Sensor.SetPositioningDirection(PositioningAxis.Horizontal, PositioningDirection.Negative));
        Assert.Equal(50, h.Velocity);
        Assert.Equal(PositioningDirection.Negative, h.Direction);
        DeviceSession.Ok(s.Sensor.StartPositioning(PositioningAxis.Horizontal));
        Assert.Equal(AxisState.Moving, h.State);
        Assert.Equal(SensorState.Moving, s.Sensor.SensorData.State);
        Assert.True(s.Device.IsMoving('H'));
        DeviceSession.Ok(s.Sensor.StopPositioning(PositioningAxis.Horizontal));
        // From Hz 0, a negative turn wraps to just under 2π, so a value above π shows that the
        // direction was negative.
        Assert.True(s.Device.Hz > Math.PI);     // turned negative from 0
        // The end angle depends on how long the axis ran, so the device's own Hz is passed and
        // only the stop and the agreement with SensorData are really checked.
        AssertAt(s, s.Device.Hz, Math.PI / 2);
        Dictionary<PositioningAxis, int> status =
          (Dictionary<PositioningAxis, int>)DeviceSession.Ok(s.Sensor.GetMotorStatus(PositioningAxis.Both)).Result;
        Assert.Equal(1, status[PositioningAxis.Horizontal]);
        Assert.Equal(1, status[PositioningAxis.Vertical]);

        // PositionAccelerate sets velocity and direction and starts the V axis in a single call.
        DeviceSession.Ok(s.Sensor.PositionAccelerate(PositioningAxis.Vertical, 30, PositioningDirection.Positive));
        Assert.Equal(AxisState.Moving, v.State);
        Assert.Equal(30, v.Velocity);
        Assert.True(s.Device.IsMoving('V'));
        DeviceSession.Ok(s.Sensor.StopPositioning(PositioningAxis.Vertical));
        // A positive turn from π/2 makes V grow.
        Assert.True(s.Device.V > Math.PI / 2);
        AssertAt(s, s.Device.Hz, s.Device.V);
      }
    }

    [Fact]
    public void Ld5PlusRefusesTheGuardedMotorCalls()
    {
      using (DeviceSession s = new DeviceSession(new StandInOptions { Type = "LD5+" }))
      {
        SensorInterface si = s.Sensor;
        PositioningAxis hz = PositioningAxis.Horizontal;
        // Each call is wrapped in a Func so that Assert.Throws catches the exception from the call
        // itself.
        List<Func<SyncObject<Response>>> guarded = new List<Func<SyncObject<Response>>>
        {
          () => si.PositionAbsolute(hz, 1.0), () => si.PositionAbsoluteNi(hz, 1.0),
          () => si.PositionRelative(hz, 1.0), () => si.PositionRelativeNi(hz, 1.0),
          () => si.PositionAbsolute(1.0, 1.0), () => si.PositionAbsoluteNi(1.0, 1.0),
          () => si.PositionRelative(1.0, 1.0), () => si.PositionRelativeNi(1.0, 1.0),
          () => si.SetPositioningVelocity(hz, 50), () => si.SetPositioningDirection(hz, PositioningDirection.Positive),
          () => si.StartPositioning(hz), () => si.StopPositioning(hz),
          () => si.PositionAccelerate(hz, 50, PositioningDirection.Positive), () => si.GetMotorStatus(hz),
        };
        foreach (Func<SyncObject<Response>> call in guarded)
        {
          Assert.Throws<ExceptionUnsupportedCommand>(() => call());
        }
        // Hz still at 0 shows that none of the refused calls reached the motors.
        Assert.Equal(0.0, s.Device.Hz);
      }
    }
  }
}
