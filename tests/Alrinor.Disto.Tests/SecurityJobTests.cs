/*
 * Checks the PIN and PUK flow through SensorInterface. A device set up with a PIN keeps the
 * session in PinRequired until the right PIN is entered, three wrong PINs move it to PukRequired,
 * and the right PUK brings it back to PinRequired. It also covers SetPin with an accepted and a
 * refused value, and checks that the LD5+ type throws for the security calls.
 */
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;
using Alrinor.Disto.DeviceStandIn;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class SecurityJobTests
  {
    // During the security phase EnterPin/EnterPuk answer with the PIN status that follows
    // (602: 1 PIN required, 2 accepted, 3 PUK-locked), not with the pin/puk reply itself.

    [Fact]
    public void ConnectStopsAtThePinAndOnlyTheRightPinGoesOn()
    {
      // With Pin set in the options the device asks for a PIN while the session connects, so the
      // state is already PinRequired before any call.
      using (DeviceSession s = new DeviceSession(new StandInOptions { Pin = 1234 }))
      {
        Assert.Equal(SensorState.PinRequired, s.Sensor.SensorData.State);
        // A wrong PIN returns status 1 and leaves the state unchanged.
        Assert.Equal(1, DeviceSession.Run(s.Sensor.EnterPin(1111)).Result);
        Assert.Equal(SensorState.PinRequired, s.Sensor.SensorData.State);
        Assert.Equal(1, s.Device.PinStatus);

        Assert.Equal(2, DeviceSession.Ok(s.Sensor.EnterPin(1234)).Result);
        Assert.Equal(SensorState.Ready, s.Sensor.SensorData.State);
        Assert.Equal(2, s.Device.PinStatus);
      }
    }

    [Fact]
    public void ThreeWrongPinsNeedThePuk()
    {
      using (DeviceSession s = new DeviceSession(new StandInOptions { Pin = 1234, Puk = 87654321 }))
      {
        // The third wrong PIN locks the device: status 3 and state PukRequired.
        for (int i = 0; i < 3; i++)
        {
          DeviceSession.Run(s.Sensor.EnterPin(1111));
        }
        Assert.Equal(SensorState.PukRequired, s.Sensor.SensorData.State);
        Assert.Equal(3, s.Device.PinStatus);
        // A wrong PUK keeps status 3 and the PukRequired state.
        Assert.Equal(3, DeviceSession.Run(s.Sensor.EnterPuk(11111111)).Result);
        Assert.Equal(SensorState.PukRequired, s.Sensor.SensorData.State);

        // The right PUK gives status 1, so the PIN must still be entered to reach Ready.
        Assert.Equal(1, DeviceSession.Ok(s.Sensor.EnterPuk(87654321)).Result);
        Assert.Equal(SensorState.PinRequired, s.Sensor.SensorData.State);
        Assert.Equal(1, s.Device.PinStatus);
        DeviceSession.Ok(s.Sensor.EnterPin(1234));
        Assert.Equal(SensorState.Ready, s.Sensor.SensorData.State);
      }
    }

    [Fact]
    public void SetPinIsKeptAndAPinTheDeviceRefusesReturnsItsErrorCode()
    {
      using (DeviceSession s = new DeviceSession())
      {
        // Without Pin in the options the session is Ready with status 2; SetPin stores 4321 on the
        // device and status stays 2.
        DeviceSession.Ok(s.Sensor.SetPin(4321));
        Assert.Equal(4321, s.Device.Pin);
        Assert.Equal(2, s.Device.PinStatus);

        // Five digits: the device answers "pin: @E0997".
        Assert.Equal(997, DeviceSession.Run(s.Sensor.SetPin(12345)).ErrorCode);
        // The refused PIN leaves the stored PIN at 4321 and the session Ready, so a failed SetPin
        // changes nothing.
        Assert.Equal(4321, s.Device.Pin);
        Assert.Equal(SensorState.Ready, s.Sensor.SensorData.State);
      }
    }

    [Fact]
    public void Ld5PlusRefusesThePinPukAndFaceJobsOnTheCallingThread()
    {
      using (DeviceSession s = new DeviceSession(new StandInOptions { Type = "LD5+" }))
      {
        Assert.Equal(SensorState.Ready, s.Sensor.SensorData.State);
        // Each call throws on the calling thread, and the device's Pin stays 0.
        Assert.Throws<ExceptionUnsupportedCommand>(() => s.Sensor.EnterPin(1234));
        Assert.Throws<ExceptionUnsupportedCommand>(() => s.Sensor.SetPin(4321));
        Assert.Throws<ExceptionUnsupportedCommand>(() => s.Sensor.EnterPuk(12345678));
        Assert.Throws<ExceptionUnsupportedCommand>(() => s.Sensor.GetFace());
        Assert.Equal(0, s.Device.Pin);
      }
    }
  }
}
