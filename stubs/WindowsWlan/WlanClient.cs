// Stand-in for the Windows Native Wi-Fi API wrapper (the managed wrapper around wlanapi.dll):
// WlanClient and its nested WlanInterface, only the members PlatformWindowsNet uses.
// This machine has no WLAN interfaces, so Interfaces is an empty array and every code path that
// needs an interface sees none. An interface keeps its own state (connection state, profiles,
// networks); nothing fills in networks, so a scan finds none.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Alrinor.Disto.Networking.Windows
{
  public class WlanClient
  {
    private readonly WlanInterface[] _Interfaces = new WlanInterface[0];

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

      private string _Name;
      private string _Description;
      private Wlan.WlanInterfaceState _State = Wlan.WlanInterfaceState.Disconnected;
      private Wlan.WlanConnectionAttributes _Connection;
      private readonly List<Wlan.WlanBssEntry> _BssList = new List<Wlan.WlanBssEntry>();
      private readonly List<Wlan.WlanAvailableNetwork> _Networks = new List<Wlan.WlanAvailableNetwork>();
      private readonly Dictionary<string, string> _Profiles = new Dictionary<string, string>();

      public string InterfaceName
      {
        get { return _Name; }
      }

      public string InterfaceDescription
      {
        get { return _Description; }
      }

      public Wlan.WlanInterfaceState InterfaceState
      {
        get { return _State; }
      }

      public Wlan.WlanConnectionAttributes CurrentConnection
      {
        get { return _Connection; }
      }

      public void Disconnect()
      {
        _State = Wlan.WlanInterfaceState.Disconnected;
        _Connection = new Wlan.WlanConnectionAttributes();
      }

      /// <summary>
      /// A scan of the interface's own network list completes at once.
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
        return _BssList.ToArray();
      }

      public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags flags)
      {
        return _Networks.ToArray();
      }

      /// <summary>
      /// Stores the profile under the name given in its XML.
      /// </summary>
      public Wlan.WlanReasonCode SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
      {
        string name = XDocument.Parse(profileXml).Root.Elements().First(e => e.Name.LocalName == "name").Value;
        if (overwrite || !_Profiles.ContainsKey(name))
        {
          _Profiles[name] = profileXml;
        }
        return Wlan.WlanReasonCode.Success;
      }

      public Wlan.WlanProfileInfo[] GetProfiles()
      {
        return _Profiles.Keys.Select(n => new Wlan.WlanProfileInfo { profileName = n }).ToArray();
      }

      public string GetProfileXml(string profileName)
      {
        return _Profiles[profileName];
      }
    }
  }
}
