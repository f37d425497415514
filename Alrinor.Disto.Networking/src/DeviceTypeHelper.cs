/*
 * Classifies Disto devices in three ways: by the prefix of a WLAN SSID, by a device type code
 * string, and by which inclusive serial number range a number falls in. The SSID and type-code
 * methods return Disto3D or DistoLd5Plus, or UnknownDevice if neither matches. The serial checks
 * only answer yes or no per maker and generation. The maker-level checks join their V1 and V2
 * checks with OR.
 */
using System;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Networking
{
  public class DeviceTypeHelper
  {
    private const string SsidPrefix3Dd = "3DD_";
    private const string TypeCodePrefix3Dd = "3DDisto";

    private static string SsidPrefixLd5Plus
    {
      get { return "DISTO "; }
    }
    
    private const string TypeCodePrefixLd5Plus = "LD5+";

    /// <summary>
    /// Serial ranges are inclusive; V2 starts at 1760001, so 1760000 belongs to no Alrinor range.
    /// </summary>
    private const int MinAlrinorDistoV1SerialNumber = 1750000;
    private const int MaxAlrinorDistoV1SerialNumber = 1759999;
    private const int MinAlrinorDistoV1WindowsSerialNumber = 1770000;
    private const int MaxAlrinorDistoV1WindowsSerialNumber = 1779999;
    private const int MinAlrinorDistoV2SerialNumber = 1760001;
    private const int MaxAlrinorDistoV2SerialNumber = 1769999;
    
    /// <summary>
    /// Zalnolix V1 and V2 ranges are adjacent and do not overlap any Alrinor range.
    /// </summary>
    private const int MinZalnolixDistoV1SerialNumber = 1780000;
    private const int MaxZalnolixDistoV1SerialNumber = 1780999;

    private const int MinZalnolixDistoV2SerialNumber = 1781000;
    private const int MaxZalnolixDistoV2SerialNumber = 1782999;

    /// <summary>
    /// Matching is case-sensitive and the 3D prefix is tried first. A null ssid throws, since
    /// StartsWith is called on it.
    /// </summary>
    public static EDeviceType GetDeviceTypeBySsid(string ssid)
    {
      if (ssid.StartsWith(SsidPrefix3Dd))
      {
        return EDeviceType.Disto3D;
      }
      if (ssid.StartsWith(SsidPrefixLd5Plus))
      {
        return EDeviceType.DistoLd5Plus;
      }
      return EDeviceType.UnknownDevice;
    }

    /// <summary>
    /// Any type other than Disto3D, including UnknownDevice, gets the LD5+ prefix. A caller
    /// stripping a prefix then removes six characters.
    /// </summary>
    public static string GetSsidPrefix(EDeviceType deviceType)
    {
      if (deviceType == EDeviceType.Disto3D)
        return SsidPrefix3Dd;
      else
        return SsidPrefixLd5Plus;
    }

    /// <summary>
    /// The LD5+ code only has to start with its prefix, so codes with a suffix still match. The 3D
    /// code must equal its constant exactly.
    /// </summary>
    public static EDeviceType GetDeviceTypeByTypeCode(string deviceTypeCode)
    {
      if (deviceTypeCode.StartsWith(TypeCodePrefixLd5Plus))
      {
        return EDeviceType.DistoLd5Plus;
      }
      if (deviceTypeCode == TypeCodePrefix3Dd)
      {
        return EDeviceType.Disto3D;
      }
      return EDeviceType.UnknownDevice;
    }

    public static bool IsAlrinorDisto(int serialNumber)
    {
      return (IsAlrinorDistoV1(serialNumber) || IsAlrinorDistoV2(serialNumber));
    }

    public static bool IsZalnolixDisto(int serialNumber)
    {
      return (IsZalnolixDistoV1(serialNumber) || IsZalnolixDistoV2(serialNumber));
    }


    /// <summary>
    /// The ssid is uppercased before comparing, so a lowercase SSID such as "disto 123" counts here
    /// even though GetDeviceTypeBySsid returns UnknownDevice for it.
    /// </summary>
    public static bool IsDisto( string ssid)
    {
      if(ssid.ToUpper().StartsWith(SsidPrefixLd5Plus) || ssid.ToUpper().StartsWith(SsidPrefix3Dd))
      {
        return true; 
      }
      return false;
    }

    /// <summary>
    /// V1 covers two separate ranges. For example, 1775000 fails the first pair of bounds but lies
    /// in 1770000–1779999, so it counts as V1.
    /// </summary>
    public static bool IsAlrinorDistoV1(int serialNumber)
    {
      return (((MinAlrinorDistoV1SerialNumber <= serialNumber) && (serialNumber <= MaxAlrinorDistoV1SerialNumber))
        || ((MinAlrinorDistoV1WindowsSerialNumber <= serialNumber) && (serialNumber <= MaxAlrinorDistoV1WindowsSerialNumber)));
    }

    public static bool IsZalnolixDistoV1(int serialNumber)
    {
      return ((MinZalnolixDistoV1SerialNumber <= serialNumber) && (serialNumber <= MaxZalnolixDistoV1SerialNumber));
    }

    public static bool IsAlrinorDistoV2(int serialNumber)
    {
      return ((MinAlrinorDistoV2SerialNumber <= serialNumber) && (serialNumber <= MaxAlrinorDistoV2SerialNumber));
    }

    public static bool IsZalnolixDistoV2(int serialNumber)
    {
      return ((MinZalnolixDistoV2SerialNumber <= serialNumber) && (serialNumber <= MaxZalnolixDistoV2SerialNumber));
    }
  }

}
