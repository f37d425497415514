/*
 * Immutable record of a device found over IP: its address, serial number, software name, and main
 * and WLAN software versions. All are kept as strings, set once by the constructor.
 */
namespace Alrinor.Disto.Networking
{
  public class IpDeviceDescriptor
  {

    private readonly string _IPAdress;
    private readonly string _SerialNumber;
    private readonly string _SwName;
    private readonly string _SwVersion;
    private readonly string _SwVersionWlan;

    public string IpAdress
    {
      get
      {
        return _IPAdress;
      }
    }

    public string SerialNumber
    {
      get
      {
        return _SerialNumber;
      }
    }

    public string SoftwareName
    {
      get
      {
        return _SwName;
      }
    }

    public string SoftwareVersion
    {
      get
      {
        return _SwVersion;
      }
    }

    public string SoftwareVersionWlan
    {
      get
      {
        return _SwVersionWlan;
      }
    }
    /// <summary>
    /// Values are stored as passed, with no parsing or null checks. A serial here is not checked
    /// against the DeviceTypeHelper ranges.
    /// </summary>
    public IpDeviceDescriptor(string p_IPAdress, string p_SerialNumber, string p_SoftwareName, string p_SoftwareVersion, string p_SoftwareVersionWlan)
    {
      _IPAdress = p_IPAdress;
      _SerialNumber = p_SerialNumber;
      _SwName = p_SoftwareName;
      _SwVersion = p_SoftwareVersion;
      _SwVersionWlan = p_SoftwareVersionWlan;
    }
  }
}
