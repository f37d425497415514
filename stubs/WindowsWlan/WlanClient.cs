// Stand-in for the Windows Native Wi-Fi API wrapper (the managed wrapper around wlanapi.dll):
// WlanClient and its nested WlanInterface, only the members PlatformWindowsNet uses. They answer
// from the stand-in radio file (Radio.cs): every call reads it afresh, so a connection made by the
// netsh stand-in shows at once. Without the file the client cannot be created, as when the
// Windows WLAN service is not running.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Alrinor.Disto.Networking.Windows
{
  public class WlanClient
  {
    private readonly WlanInterface[] _Interfaces;

    /// <summary>
    /// Opens the radio named by WLAN_STANDIN_RADIO; throws ERROR_SERVICE_NOT_ACTIVE without it.
    /// </summary>
    public WlanClient()
    {
      string path = System.Environment.GetEnvironmentVariable(Radio.FileVariable);
      if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
      {
        throw new Win32Exception(1062);
      }
      _Interfaces = Radio.Load(path).Interfaces.Select(i => new WlanInterface(path, i.Name)).ToArray();
    }

    public WlanInterface[] Interfaces
    {
      get { return _Interfaces; }
    }

    public class WlanInterface
    {
      public delegate void WlanNotificationEventHandler(Wlan.WlanNotificationData notifyData);
      public delegate void WlanReasonNotificationEventHandler(Wlan.WlanNotificationData notifyData, Wlan.WlanReasonCode reasonCode);

      public event WlanNotificationEventHandler WlanNotification;
      public event WlanReasonNotificationEventHandler WlanReasonNotification;

      private readonly string _Path;
      private readonly string _Name;

      internal WlanInterface(string p_Path, string p_Name)
      {
        _Path = p_Path;
        _Name = p_Name;
      }

      private RadioInterface Read()
      {
        return Radio.Load(_Path).Interfaces.First(i => i.Name == _Name);
      }

      private static Wlan.Dot11Ssid Ssid(string p_Ssid)
      {
        byte[] bytes = Encoding.ASCII.GetBytes(p_Ssid ?? string.Empty);
        var ssid = new Wlan.Dot11Ssid { SSIDLength = (uint)bytes.Length, SSID = new byte[32] };
        bytes.CopyTo(ssid.SSID, 0);
        return ssid;
      }

      public string InterfaceName
      {
        get { return _Name; }
      }

      public string InterfaceDescription
      {
        get { return Read().Description; }
      }

      public Wlan.WlanInterfaceState InterfaceState
      {
        get { return Read().State; }
      }

      /// <summary>
      /// The network and profile of the current connection; empty when not connected.
      /// </summary>
      public Wlan.WlanConnectionAttributes CurrentConnection
      {
        get
        {
          RadioInterface radio = Read();
          var connection = new Wlan.WlanConnectionAttributes();
          if (radio.State == Wlan.WlanInterfaceState.Connected)
          {
            connection.wlanAssociationAttributes.dot11Ssid = Ssid(radio.Ssid);
            connection.profileName = radio.Profile;
          }
          return connection;
        }
      }

      public void Disconnect()
      {
        Radio.Change(_Path, _Name, i =>
        {
          i.State = Wlan.WlanInterfaceState.Disconnected;
          i.Ssid = null;
          i.Profile = null;
        });
      }

      /// <summary>
      /// The radio's networks are always current, so a scan completes at once.
      /// </summary>
      public void Scan()
      {
        if (WlanNotification != null)
        {
          WlanNotification(new Wlan.WlanNotificationData { NotificationCode = Wlan.WlanNotificationCodeAcm.ScanComplete });
        }
      }

      public Wlan.WlanBssEntry[] GetNetworkBssList()
      {
        return Read().Networks.Select(n => new Wlan.WlanBssEntry { dot11Ssid = Ssid(n.Ssid), linkQuality = n.LinkQuality }).ToArray();
      }

      public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
      {
        return Read().Networks.Select(n => new Wlan.WlanAvailableNetwork
        {
          dot11Ssid = Ssid(n.Ssid),
          dot11BssType = n.AdHoc ? Wlan.Dot11BssType.Independent : Wlan.Dot11BssType.Infrastructure,
          networkConnectable = n.Connectable,
          securityEnabled = n.Secured
        }).ToArray();
      }

      /// <summary>
      /// Stores the profile under the name given in its XML.
      /// </summary>
      public Wlan.WlanReasonCode SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
      {
        string name = XDocument.Parse(profileXml).Root.Elements().First(e => e.Name.LocalName == "name").Value;
        Radio.Change(_Path, _Name, i =>
        {
          if (overwrite || !i.Profiles.ContainsKey(name))
          {
            i.Profiles[name] = profileXml;
          }
        });
        return Wlan.WlanReasonCode.Success;
      }

      public Wlan.WlanProfileInfo[] GetProfiles()
      {
        return Read().Profiles.Keys.Select(n => new Wlan.WlanProfileInfo { profileName = n }).ToArray();
      }

      public string GetProfileXml(string profileName)
      {
        return Read().Profiles[profileName];
      }
    }
  }
}
