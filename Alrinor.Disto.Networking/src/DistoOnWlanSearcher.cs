using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Alrinor.Disto.Api.Configuration;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Networking
{
  /// <summary>
  /// Searches devices over UDP, in the device's own command form.
  /// Sends one datagram with the requests "get 12", "get 16", "get 17" and "get 100" (serial
  /// number, software name, software version, WLAN card version), each ended by '\r', to
  /// SystemSettings.IpAddressWlan on SystemSettings.UdpCmdPort, and collects the answers for
  /// SystemSettings.UdpTimeout ms. A device answers with one datagram holding one get reply per
  /// request, "get: &lt;id&gt;:&lt;value&gt;\r", a string value marked by a leading '#'; the device's
  /// IP is the answer's source address. Answers without a serial number are ignored.
  /// </summary>
  public class DistoOnWlanSearcher
  {
    private static readonly EDataIdentifier[] _Requested = { EDataIdentifier.SN, EDataIdentifier.SwName, EDataIdentifier.SwVers, EDataIdentifier.WlanCard };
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
      IPEndPoint target = new IPEndPoint(IPAddress.Parse(SystemSettings.IpAddressWlan), SystemSettings.UdpCmdPort);
      _Search = Task.Run(() => Search(target, SystemSettings.UdpTimeout));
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

    private void Search(IPEndPoint p_Target, int p_ReplyTimeoutMs)
    {
      using (var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
      {
        var request = new StringBuilder();
        foreach (EDataIdentifier id in _Requested)
        {
          request.Append("get ").Append((int)id).Append('\r');
        }
        byte[] bytes = Encoding.ASCII.GetBytes(request.ToString());
        client.Send(bytes, bytes.Length, p_Target);
        Stopwatch sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < p_ReplyTimeoutMs)
        {
          client.Client.ReceiveTimeout = (int)Math.Max(1, p_ReplyTimeoutMs - sw.ElapsedMilliseconds);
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
          Dictionary<int, string> values = ParseReply(Encoding.ASCII.GetString(reply));
          if (values.ContainsKey((int)EDataIdentifier.SN))
          {
            lock (_Devices)
            {
              _Devices.Add(new IpDeviceDescriptor(remote.Address.ToString(), Value(values, EDataIdentifier.SN), Value(values, EDataIdentifier.SwName),
                                                  Value(values, EDataIdentifier.SwVers), Value(values, EDataIdentifier.WlanCard)));
            }
          }
        }
      }
    }

    /// <summary>
    /// Reads the "get: &lt;id&gt;:&lt;value&gt;" lines of one answer; error replies and other lines are skipped.
    /// </summary>
    private static Dictionary<int, string> ParseReply(string p_Reply)
    {
      var values = new Dictionary<int, string>();
      foreach (string line in p_Reply.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
      {
        if (!line.StartsWith("get:"))
        {
          continue;
        }
        string pair = line.Substring(4).Trim();
        int colon = pair.IndexOf(':');
        int id;
        if (colon > 0 && int.TryParse(pair.Substring(0, colon), out id))
        {
          string value = pair.Substring(colon + 1);
          values[id] = value.StartsWith("#") ? value.Substring(1) : value;
        }
      }
      return values;
    }

    private static string Value(Dictionary<int, string> p_Values, EDataIdentifier p_Id)
    {
      string value;
      return p_Values.TryGetValue((int)p_Id, out value) ? value : null;
    }
  }
}
