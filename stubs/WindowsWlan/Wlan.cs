// Stand-in for the Windows Native Wi-Fi API wrapper (the managed wrapper around wlanapi.dll):
// the Wlan declarations that PlatformWindowsNet uses, and nothing else. Enum values are the
// Win32 ones. The stand-in radio behind them is in Radio.cs.
using System;
using System.ComponentModel;
using System.Text;

namespace Alrinor.Disto.Networking.Windows
{
  public static class Wlan
  {
    public enum WlanInterfaceState
    {
      NotReady = 0,
      Connected = 1,
      AdHocNetworkFormed = 2,
      Disconnecting = 3,
      Disconnected = 4,
      Associating = 5,
      Discovering = 6,
      Authenticating = 7
    }

    public enum Dot11BssType
    {
      Infrastructure = 1,
      Independent = 2
    }

    public enum WlanGetAvailableNetworkFlags
    {
      IncludeAllAdhocProfiles = 1
    }

    public enum WlanProfileFlags
    {
      AllUser = 0
    }

    public enum WlanNotificationCodeAcm
    {
      ScanComplete = 7
    }

    public enum WlanReasonCode
    {
      Success = 0
    }

    public struct Dot11Ssid
    {
      public uint SSIDLength;
      public byte[] SSID;
    }

    public struct WlanAssociationAttributes
    {
      public Dot11Ssid dot11Ssid;
    }

    public struct WlanConnectionAttributes
    {
      public WlanAssociationAttributes wlanAssociationAttributes;
      public string profileName;
    }

    public struct WlanNotificationData
    {
      public WlanNotificationCodeAcm NotificationCode;
    }

    public struct WlanAvailableNetwork
    {
      public Dot11Ssid dot11Ssid;
      public Dot11BssType dot11BssType;
      public bool networkConnectable;
      public WlanReasonCode wlanNotConnectableReason;
      public bool securityEnabled;

      public string GetSsid()
      {
        return Encoding.ASCII.GetString(dot11Ssid.SSID, 0, (int)dot11Ssid.SSIDLength);
      }
    }

    public struct WlanBssEntry
    {
      public Dot11Ssid dot11Ssid;
      public uint linkQuality;
    }

    public struct WlanProfileInfo
    {
      public string profileName;
    }

    /// <summary>
    /// Writes the name of the reason code into the buffer and returns 0 (success), as the Win32
    /// call does for a known code.
    /// </summary>
    public static int WlanReasonCodeToString(WlanReasonCode reasonCode, int bufferSize, StringBuilder stringBuffer, IntPtr pReserved)
    {
      stringBuffer.Append(reasonCode.ToString());
      return 0;
    }

    public static void ThrowIfError(int win32ErrorCode)
    {
      if (win32ErrorCode != 0)
      {
        throw new Win32Exception(win32ErrorCode);
      }
    }
  }
}
