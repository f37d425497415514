using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Alrinor.Disto.Networking
{
  /// <summary>
  /// Searches devices over UDP.
  /// Sends one ASCII datagram "SEARCH" from an ephemeral port on 127.0.0.1 to 127.0.0.1:22224 and
  /// collects the answers for 1000 ms. Each device answers with one ASCII datagram
  /// "SerialNumber;SoftwareName;SoftwareVersion;SoftwareVersionWlan" to the sender; the device's
  /// IP is the answer's source address. Datagrams without exactly four fields are ignored.
  /// </summary>
  public class DistoOnWlanSearcher
  {
    private const string Request = "SEARCH";
    private const int ReplyTimeoutMs = 1000;
    private readonly IPEndPoint _Target = new IPEndPoint(IPAddress.Loopback, 22224);
    private readonly List<IpDeviceDescriptor> _Devices = new List<IpDeviceDescriptor>();
    private Task _Search;

    /// <summary>
    /// Clears the previous result and starts a search in the background.
    /// </summary>
    public void StartSearch()
    {
      lock (_Devices)
      {
        _Devices.Clear();
      }
      _Search = Task.Run(new Action(Search));
    }

    /// <summary>
    /// True once the search has ended (reply time over, or the target port refused).
    /// </summary>
    public bool Finished()
    {
      return _Search == null || _Search.IsCompleted;
    }

    public List<IpDeviceDescriptor> GetIpDeviceDescriptorList()
    {
      lock (_Devices)
      {
        return new List<IpDeviceDescriptor>(_Devices);
      }
    }

    private void Search()
    {
      using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
      {
        byte[] request = Encoding.ASCII.GetBytes(Request);
        client.Send(request, request.Length, _Target);
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ReplyTimeoutMs)
        {
          client.Client.ReceiveTimeout = (int)Math.Max(1, ReplyTimeoutMs - sw.ElapsedMilliseconds);
          IPEndPoint remote = null;
          byte[] reply;
          try
          {
            reply = client.Receive(ref remote);
          }
          catch (SocketException)
          {
            break;
          }
          string[] fields = Encoding.ASCII.GetString(reply).Split(';');
          if (fields.Length == 4)
          {
            lock (_Devices)
            {
              _Devices.Add(new IpDeviceDescriptor(remote.Address.ToString(), fields[0], fields[1], fields[2], fields[3]));
            }
          }
        }
      }
    }
  }
}
