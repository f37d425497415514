/*
 * Checks that each event line the device sends reaches its SensorInterface event as the matching
 * ISensorEvent and updates SensorData. Raise subscribes a one-shot handler, has the device send
 * the line and waits for the event. Follow-up changes the library makes after an event, such as
 * reading the battery or moving SensorState, happen asynchronously. Those are awaited with Until
 * or a SensorDataChanged handler.
 */
using System;
using System.Threading;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Xunit;
using Handler = Alrinor.Disto.Api.HardwareInterface.EventReceivedHandler;

namespace Alrinor.Disto.Tests
{
  public class EventJobTests
  {
    /// <summary>
    /// Subscribes through p_Subscribe, has the stand-in send p_Line and returns the event the
    /// handler got.
    /// </summary>
    private static T Raise<T>(DeviceSession p_S, Action<Handler> p_Subscribe, string p_Line) where T : class, ISensorEvent
    {
      ISensorEvent got = null;
      ManualResetEventSlim done = new ManualResetEventSlim();
      // Only the first event sets got. Handlers are never removed, so when a test calls Raise
      // again the earlier handlers stay attached but ignore new events because their own done is
      // already set.
      p_Subscribe((sensor, e) => { if (!done.IsSet) { got = e; done.Set(); } return true; });
      // SendEvent returns false when the device has no session to send on.
      Assert.True(p_S.Device.SendEvent(p_Line));
      Assert.True(done.Wait(5000), p_Line);
      return Assert.IsType<T>(got);
    }

    private static void Until(Func<bool> p_Condition)
    {
      Assert.True(SpinWait.SpinUntil(p_Condition, 5000));
    }

    [Fact]
    public void RemoteKeyEventReachesItsHandler()
    {
      using (DeviceSession s = new DeviceSession())
      {
        SensorEventRemoteControlKeyPressed e = Raise<SensorEventRemoteControlKeyPressed>(s, h => s.Sensor.RemoteControlKeyPressed += h, "EvKey: 5 d");
        Assert.True(e.Key.IsDist());
        Assert.Equal(ERemoteControlKeyAction.Down, e.Action);
      }
    }

    [Theory]
    [InlineData("EvBat", 0)]
    [InlineData("EvLine: con1", 6)]
    public void BatteryEventReadsTheNewBatteryState(string p_Line, int p_Level)
    {
      using (DeviceSession s = new DeviceSession())
      {
        ISensorData data = s.Sensor.SensorData;
        ManualResetEventSlim changed = new ManualResetEventSlim();
        // The handler checks for the preset voltage, so changed is set only once the library has
        // read the new battery state, not on an earlier data change.
        data.SensorDataChanged += (o, st) => { if (data.BatteryState.Voltage == 6.1) changed.Set(); };
        // The values are preset before the event is sent because the event leads the library to
        // read them. For both data rows the stored level is therefore 3, while e.Level carries the
        // row's p_Level.
        s.Device.SetValue(55, "6.1");
        s.Device.SetValue(56, "3");
        SensorEventBatteryStateChanged e = Raise<SensorEventBatteryStateChanged>(s, h => s.Sensor.BatteryStateChanged += h, p_Line);
        Assert.Equal(p_Level, e.Level);
        Assert.True(changed.Wait(5000));
        Assert.Equal(6.1, data.BatteryState.Voltage);
        Assert.Equal(3, data.BatteryState.ChargingLevel);
      }
    }

    [Fact]
    public void InclinationPlaneEventUpdatesSensorData()
    {
      using (DeviceSession s = new DeviceSession())
      {
        SensorEventInclinationPlaneChanged e = Raise<SensorEventInclinationPlaneChanged>(s, h => s.Sensor.InclinationPlaneChanged += h, "EvLev: 3");
        Assert.Equal(InclinationPlaneState.Changed, e.State);
        // SensorData takes its plane state from the event, so both report Changed.
        Assert.Equal(InclinationPlaneState.Changed, s.Sensor.SensorData.InclinationPlaneState);
      }
    }

    [Fact]
    public void SystemMessagesSetAndClearWarningsAndErrors()
    {
      using (DeviceSession s = new DeviceSession())
      {
        ISensorData data = s.Sensor.SensorData;
        SensorEventSystemMessage e = Raise<SensorEventSystemMessage>(s, h => s.Sensor.SystemMessageReceived += h, "EvMsg: sW 1");
        Assert.True(e.MessageSet);
        Assert.Equal(ESystemWarning.OffLevel, e.GetSystemWarning());
        Assert.True(data.IsSet(ESystemWarning.OffLevel));
        // The switch to OffLevel follows the event asynchronously, so it is polled rather than
        // asserted at once.
        Until(() => data.State == SensorState.OffLevel);

        e = Raise<SensorEventSystemMessage>(s, h => s.Sensor.SystemMessageReceived += h, "EvMsg: cW 1");
        Assert.False(e.MessageSet);
        Assert.Equal(0, data.GetWarnings());
        // Level again: the device reports the plane, and the library reads the angles.
        Assert.True(s.Device.SendEvent("EvLev: 1"));
        Until(() => data.State == SensorState.Ready);

        Raise<SensorEventSystemMessage>(s, h => s.Sensor.SystemMessageReceived += h, "EvMsg: sF 2");
        Assert.True(data.IsSet(ESystemError.EDM));
        Raise<SensorEventSystemMessage>(s, h => s.Sensor.SystemMessageReceived += h, "EvMsg: cF 2");
        Assert.Equal(0, data.GetErrors());
        // With the error cleared, the device accepts a measurement again; Ok fails the test on an
        // error reply.
        DeviceSession.Ok(s.Sensor.MeasureAngle());
      }
    }

    [Fact]
    public void PolarMeasurementEventsCarryThePointAndImage()
    {
      const string point = "21:0.5 22:1.25 23:0.5 24:1.25 31:12.345 75:1";
      using (DeviceSession s = new DeviceSession())
      {
        SensorEventMeasurePolar e = Raise<SensorEventMeasurePolar>(s, h => s.Sensor.MeasurePolarEvent += h, "EvMp: " + point);
        Assert.Equal(EEvent.MeasurePolar, e.EventType);
        Assert.Equal(0.5, e.SensorPoint.Hz);
        Assert.Equal(1.25, e.SensorPoint.V);
        Assert.Equal(12.345, e.SensorPoint.Dist);
        // The plain point event carries no image data, so Image is null.
        Assert.Null(e.Image);

        byte[] jpeg = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
        // The image event adds the crosshair pairs and the data as Base64 after '#', which the
        // library decodes back to the same bytes.
        e = Raise<SensorEventMeasurePolar>(s, h => s.Sensor.MeasurePolarEvent += h,
          "EvMpi: " + point + " 210:400 211:300 204:#" + Convert.ToBase64String(jpeg));
        Assert.Equal(EEvent.MeasurePolarWithImage, e.EventType);
        Assert.Equal(12.345, e.SensorPoint.Dist);
        Assert.Equal(jpeg, e.Image.Data);
        Assert.Equal(400, e.Image.Crosshair.X);
        Assert.Equal(300, e.Image.Crosshair.Y);
      }
    }
  }
}
