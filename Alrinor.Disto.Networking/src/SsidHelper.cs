/*
 * Pulls the channel number and the serial number out of a Disto SSID string.
 */
using System;

namespace Alrinor.Disto.Networking
{
  public class SsidHelper
  {
    public static int GetChannel(string ssid)
    {
      var trimSsid = ssid.Trim('"');
      var idx = trimSsid.IndexOf("Chn", StringComparison.Ordinal);
      // A "Chn" at index zero is ignored. Otherwise the last three characters are parsed, so
      // "3DD_1760005_Chn011" gives 11. SSIDs without "Chn" get channel 10.
      if (idx > 0)
      { 
        var chn = trimSsid.Substring(trimSsid.Length-3, 3);
        return Int32.Parse(chn);
      }
      const int defaultChannel = 10;
      return defaultChannel;
    }

    public static int GetSerialNumber(string ssid)
    {
      var type = DeviceTypeHelper.GetDeviceTypeBySsid(ssid);
      var prefix = DeviceTypeHelper.GetSsidPrefix(type);
      var serString = ssid.Substring(prefix.Length);
      // Dropping seven characters removes "_Chn" and three digits. After the four-character prefix
      // is cut, "3DD_1760005_Chn011" becomes "1760005".
      if (serString.Contains("_Chn"))
      {
        serString = serString.Substring(0, serString.Length - 7);
      }
      return int.Parse(serString);
    }
  }
}
