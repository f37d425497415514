using Alrinor.Disto.Api.HardwareInterface;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class SmokeJobTests
  {
    [Fact]
    public void ConnectReachesReadyAndDisconnectEndsIt()
    {
      using (DeviceSession s = new DeviceSession())
      {
        Assert.Equal(SensorState.Ready, s.Sensor.SensorData.State);
        DeviceSession.Run(s.Sensor.Disconnect());
        Assert.Equal(SensorState.Disconnected, s.Sensor.SensorData.State);
      }
    }
  }
}
