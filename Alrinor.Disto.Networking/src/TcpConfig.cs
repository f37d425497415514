using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.Sockets;

namespace Alrinor.Disto.Networking
{
  /// <summary>
  /// IPv4 settings of one network adapter, read through WMI (Win32_NetworkAdapterConfiguration).
  /// The constructor takes a snapshot; ResetConfig writes it back. Subnets are always /24.
  /// </summary>
  public class TcpConfig
  {
    private readonly ManagementObject _Adapter;
    private readonly bool _DhcpEnabled;
    private readonly string[] _IpAddresses;
    private readonly string[] _SubnetMasks;

    /// <summary>
    /// Takes a snapshot of the adapter's DHCP flag and of its IPv4 addresses with their masks.
    /// </summary>
    public TcpConfig(ManagementObject p_Adapter)
    {
      _Adapter = p_Adapter;
      _DhcpEnabled = (bool)p_Adapter["DHCPEnabled"];
      var ips = new List<string>();
      var masks = new List<string>();
      string[] allIps = (string[])p_Adapter["IPAddress"];
      string[] allMasks = (string[])p_Adapter["IPSubnet"];
      if (allIps != null && allMasks != null)
      {
        // WMI lists IPv6 addresses too; the masks are at the same index as their address.
        for (int i = 0; i < allIps.Length && i < allMasks.Length; i++)
        {
          if (IsValidIp4(allIps[i]))
          {
            ips.Add(allIps[i]);
            masks.Add(allMasks[i]);
          }
        }
      }
      _IpAddresses = ips.ToArray();
      _SubnetMasks = masks.ToArray();
    }

    /// <summary>
    /// Restores the snapshot: DHCP again if it was on, else the static addresses.
    /// </summary>
    public void ResetConfig()
    {
      if (_DhcpEnabled)
      {
        _Adapter.InvokeMethod("EnableDHCP", null);
      }
      else if (_IpAddresses.Length > 0)
      {
        SetIp(_Adapter, _IpAddresses, _SubnetMasks);
      }
    }

    /// <summary>
    /// Whether one of the snapshot's addresses is in the sensor's /24 subnet; that address is
    /// returned in p_OwnIp (null if none).
    /// </summary>
    public bool IsInSubnet(string p_SensorIp, out string p_OwnIp)
    {
      foreach (string ip in _IpAddresses)
      {
        if (SubnetMatch(ip, p_SensorIp))
        {
          p_OwnIp = ip;
          return true;
        }
      }
      p_OwnIp = null;
      return false;
    }

    /// <summary>
    /// True for a dotted IPv4 address with four parts, e.g. "127.0.0.1".
    /// </summary>
    public static bool IsValidIp4(string p_Ip)
    {
      IPAddress address;
      return p_Ip != null && p_Ip.Split('.').Length == 4
        && IPAddress.TryParse(p_Ip, out address) && address.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>
    /// True when both addresses share the first three parts (/24).
    /// </summary>
    public static bool SubnetMatch(string p_Ip, string p_SensorIp)
    {
      return Prefix(p_Ip) == Prefix(p_SensorIp);
    }

    /// <summary>
    /// The host after p_Current in the sensor's /24 subnet: host parts run 1..254 and wrap, and
    /// the sensor's own host part is skipped.
    /// </summary>
    public static string GetNextIp(string p_Current, string p_SensorIp)
    {
      int sensorHost = int.Parse(p_SensorIp.Substring(p_SensorIp.LastIndexOf('.') + 1));
      int host = int.Parse(p_Current.Substring(p_Current.LastIndexOf('.') + 1));
      do
      {
        host = host >= 254 ? 1 : host + 1;
      }
      while (host == sensorHost);
      return Prefix(p_SensorIp) + "." + host;
    }

    /// <summary>
    /// Sets static addresses on the adapter (WMI EnableStatic). True if WMI reports success
    /// (0, or 1 when a reboot is needed).
    /// </summary>
    public static bool SetIp(ManagementObject p_Adapter, string[] p_IpAddresses, string[] p_SubnetMasks)
    {
      ManagementBaseObject inParams = p_Adapter.GetMethodParameters("EnableStatic");
      inParams["IPAddress"] = p_IpAddresses;
      inParams["SubnetMask"] = p_SubnetMasks;
      ManagementBaseObject outParams = p_Adapter.InvokeMethod("EnableStatic", inParams, null);
      uint returnValue = (uint)outParams["ReturnValue"];
      return returnValue == 0 || returnValue == 1;
    }

    private static string Prefix(string p_Ip)
    {
      return p_Ip.Substring(0, p_Ip.LastIndexOf('.'));
    }
  }
}
