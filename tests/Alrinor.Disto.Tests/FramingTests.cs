/*
 * Checks how CTcpReceiver splits the byte stream of a loopback TCP connection into messages at
 * each carriage return, and how CCommandInterpreter formats requests. The constructor builds both
 * ends: a TcpListener on a free port, a CConnector channel to it and the accepted socket that
 * plays the device. Dispose closes them in reverse. Most tests send bytes and wait with
 * WaitForAvailable until exactly those bytes are buffered. They then read once, so the result
 * depends on framing, not timing.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Logging;
using Xunit;

namespace Alrinor.Disto.Tests
{
  /// <summary>
  /// Event framing on a real loopback connection: the device side writes, and the library reads
  /// with CTcpReceiver.ReceiveMsgs as the event interpreter does.
  /// </summary>
  public class FramingTests : IDisposable
  {
    private const string Channel = "Test.EventChannel";

    private readonly TcpListener _Listener;
    private readonly CConnector _Connector;
    private readonly Socket _Device;

    public FramingTests()
    {
      // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for the
      // connect.
      _Listener = new TcpListener(IPAddress.Loopback, 0);
      _Listener.Start();
      _Connector = new CConnector();
      _Connector.CreateConnection(Channel, AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp,
        "127.0.0.1", ((IPEndPoint)_Listener.LocalEndpoint).Port).Synchronize(5000);
      _Device = _Listener.AcceptSocket();
    }

    public void Dispose()
    {
      _Device.Close();
      _Connector.Dispose();
      _Listener.Stop();
    }

    private void Send(string p_Text)
    {
      _Device.Send(Encoding.ASCII.GetBytes(p_Text));
    }

    /// <summary>
    /// Waits until the library's socket holds exactly p_Count unread bytes.
    /// </summary>
    private void WaitForAvailable(int p_Count)
    {
      Socket socket = _Connector.GetConnection(Channel);
      DateTime deadline = DateTime.UtcNow.AddSeconds(5);
      // The count must match exactly, so surplus bytes also run into the deadline. This also makes
      // WaitForAvailable(0) a check that the receiver has drained the socket.
      while (socket.Available != p_Count)
      {
        Assert.True(DateTime.UtcNow < deadline, "expected " + p_Count + " bytes, have " + socket.Available);
        Thread.Sleep(5);
      }
    }

    private string[] ReceiveMsgs()
    {
      Message[] messages = new CTcpReceiver(new DummyLogger(), Channel, _Connector).ReceiveMsgs();
      return Array.ConvertAll(messages, m => m.Payload);
    }

    [Fact]
    public void TwoEventsInOneReadComeOutSeparately()
    {
      string events = "EvKey: 5 d\rEvLev: 1\r";
      Send(events);
      WaitForAvailable(events.Length);

      Assert.Equal(new[] { "EvKey: 5 d", "EvLev: 1" }, ReceiveMsgs());
    }

    [Fact]
    public async Task EventSplitOverTwoReadsIsJoined()
    {
      // The first read ends inside the second event; the receiver reads again for the rest.
      string first = "EvLev: 1\rEvPos: ";
      Send(first);
      WaitForAvailable(first.Length);
      Task<string[]> receiving = Task.Run(() => ReceiveMsgs());
      // Zero available means the receiver has consumed the first part. The rest is sent only after
      // that, so it must arrive in a second read.
      WaitForAvailable(0);
      Send("H !\r");

      Assert.Equal(new[] { "EvLev: 1", "EvPos: H !" }, await receiving.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void SingleReadWithoutTerminatorGivesOnlyTheBytesRead()
    {
      Send("12.");
      WaitForAvailable(3);

      // With no carriage return, ReceiveMsg returns the payload of its single read as it stands,
      // here the three bytes sent.
      Assert.Equal("12.", new CTcpReceiver(new DummyLogger(), Channel, _Connector).ReceiveMsg().Payload);
    }

    [Fact]
    public void RequestsWriteNumbersWithAPointUnderACommaCulture()
    {
      CultureInfo culture = CultureInfo.CurrentCulture;
      // de-DE uses a comma as the decimal separator, so a culture-dependent format would write 1,5
      // instead of 1.5.
      CultureInfo.CurrentCulture = new CultureInfo("de-DE");
      try
      {
        CCommandInterpreter interpreter = new CCommandInterpreter(new DummyLogger(), Channel, _Connector, null);
        interpreter.PositionAbsolute(PositioningAxis.Horizontal, 1.5, PositioningAngle.Corrected);
        interpreter.PositionRelative(1.5, 0.25, PositioningAngle.Corrected);
        interpreter.SetValue(EDataIdentifier.HTime, 2.5);
      }
      finally
      {
        CultureInfo.CurrentCulture = culture;
      }
      // Numbers go out in exponent form with six decimals and a point, so 0.25 becomes
      // 2.500000e-001, and each request ends with a carriage return.
      string expected = "pa 21:1.500000e+000\rpr 21:1.500000e+000 22:2.500000e-001\rset 8:2.500000e+000\r";
      byte[] buffer = new byte[expected.Length];
      int read = 0;
      // Receive can return fewer bytes than asked, hence the loop; the timeout makes a missing
      // request fail instead of hanging.
      _Device.ReceiveTimeout = 5000;
      while (read < buffer.Length)
      {
        read += _Device.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
      }
      Assert.Equal(expected, Encoding.ASCII.GetString(buffer));
    }

    [Fact]
    public void LongEventDoesNotSwallowTheNext()
    {
      // Longer than the receiver's 512-byte buffer, so it takes more than one read.
      string image = "EvMpi: 21:0.5 22:1.5 23:0.5 24:1.5 31:12.345 75:1 210:400 211:300 204:#" + new string('A', 1200);
      string events = image + "\rEvKey: 5 u\r";
      Send(events);
      WaitForAvailable(events.Length);

      Assert.Equal(new[] { image, "EvKey: 5 u" }, ReceiveMsgs());
    }
  }
}
