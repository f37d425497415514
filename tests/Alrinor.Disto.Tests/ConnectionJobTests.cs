/*
 * Checks the connection lifecycle of SensorInterface. DeviceSession supplies a StandInDevice on
 * loopback with a sensor already connected, while WithoutStandIn gives an initialised sensor with
 * no device started. On the failing paths the exception attached to the call surfaces from
 * DeviceSession.Run, wrapped in ExceptionCleanupInitialize for a failed Connect, and the sensor
 * ends in Disconnected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Configuration;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class ConnectionJobTests
  {
    [Fact]
    public void PingIsAnswered()
    {
      using (DeviceSession s = new DeviceSession())
      {
        Assert.Equal('!', DeviceSession.Ok(s.Sensor.Ping()).Result);
        Assert.Equal(SensorState.Ready, s.Sensor.SensorData.State);
      }
    }

    [Fact]
    public void PowerOffEndsTheSession()
    {
      using (DeviceSession s = new DeviceSession())
      {
        DeviceSession.Run(s.Sensor.PowerOff());
        Assert.Equal(SensorState.Disconnected, s.Sensor.SensorData.State);
        // Power-off ends the device's session, so an event sent afterwards has nowhere to go and
        // SendEvent reports false.
        Assert.False(s.Device.SendEvent("EvBat"), "the stand-in still has a session");
      }
    }

    [Fact]
    public void DeviceClosingItsSocketsIsALostConnection()
    {
      using (DeviceSession s = new DeviceSession())
      {
        s.Device.Dispose();
        // The library notices the closed sockets asynchronously, so the state is polled for up to
        // WaitMs instead of read once.
        Assert.True(SpinWait.SpinUntil(() => s.Sensor.SensorData.State == SensorState.Disconnected, DeviceSession.WaitMs));
      }
    }

    [Fact]
    public void CommandBeforeConnectIsRefused()
    {
      // The sensor is initialised but never connected, so the ping is refused with
      // ExceptionInvalidState, which Run rethrows.
      WithoutStandIn(sensor => Assert.Throws<ExceptionInvalidState>(() => DeviceSession.Run(sensor.Ping())));
    }

    [Fact]
    public void ConnectWhereNoDeviceListensFails()
    {
      WithoutStandIn(sensor =>
      {
        // No device listens, so the connect fails at the socket and the SocketException ends up as
        // the inner exception.
        ExceptionCleanupInitialize e = Assert.Throws<ExceptionCleanupInitialize>(() => DeviceSession.Run(sensor.Connect("127.0.0.1")));
        Assert.IsType<SocketException>(e.InnerException);
        Assert.Equal(SensorState.Disconnected, sensor.SensorData.State);
      });
    }

    [Fact]
    public void ConnectToADeviceThatNeverAnswersTimesOut()
    {
      // Both ports accept (the kernel completes the connects) but nothing is ever read or sent.
      int timeout = SystemSettings.TcpTimeout;
      using (Socket command = Listen(22222))
      using (Socket events = Listen(22223))
      {
        // TcpTimeout is static and read by every sensor, so it is shortened only for this connect
        // and restored in the finally; parallel test runs are disabled for the assembly.
        SystemSettings.TcpTimeout = 300;
        try
        {
          WithoutStandIn(sensor =>
          {
            ExceptionCleanupInitialize e = Assert.Throws<ExceptionCleanupInitialize>(() => DeviceSession.Run(sensor.Connect("127.0.0.1")));
            // The connect reaches these listeners but gets no reply, so it ends in
            // ExceptionTimeout instead of the SocketException seen when nothing listens.
            Assert.IsType<ExceptionTimeout>(e.InnerException);
            Assert.Equal(SensorState.Disconnected, sensor.SensorData.State);
          });
        }
        finally
        {
          SystemSettings.TcpTimeout = timeout;
        }
      }
    }

    private static Socket Listen(int p_Port)
    {
      Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
      // ReuseAddress lets the bind succeed even if a connection from an earlier test on the same
      // port still lingers.
      socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      socket.Bind(new IPEndPoint(IPAddress.Loopback, p_Port));
      socket.Listen(4);
      return socket;
    }

    private static void WithoutStandIn(Action<SensorInterface> p_Body)
    {
      SensorInterface sensor = new SensorInterface();
      sensor.InitInstance();
      try
      {
        p_Body(sensor);
      }
      finally
      {
        sensor.ExitInstance();
      }
    }
  }
}
