/*
 * Holds what is known about one Disto unit. The type and serial number are fixed at construction.
 * The equipment number, WLAN network, IP addresses, access level and connected flag are set
 * afterwards through the setters.
 */
using System;
using Alrinor.Disto.Api.HardwareInterface;
using System.Net;


namespace Alrinor.Disto.Networking
{

  public class DistoDevice
  {
    private readonly EDeviceType _deviceType;
    private readonly int _serialNumber;
    private int _equipmentNumber;
    private PlatformWindowsNet.WlanNetwork _wlan;
    private IPAddress _wlanIpAddress;
    private IPAddress _rndisIpAddress;
    private readonly bool _hasDhcpServerOnWlan;
    private ENetworkAccess _networkAccess;
    private bool _connected;

    public DistoDevice(EDeviceType deviceType, int serialNumber)
    {
      _serialNumber = serialNumber;
      _deviceType = deviceType;

      // Only serials in the Alrinor V2 range get a DHCP server on WLAN. All others keep the
      // default false, and the flag cannot change after construction.
      if (DeviceTypeHelper.IsAlrinorDistoV2(_serialNumber))
      {
        _hasDhcpServerOnWlan = true;
      }
    }

    public EDeviceType DeviceType
    {
      get { return _deviceType; }
    }
    public int SerialNumber
    {
      get { return _serialNumber; }
    }

    public int EquipmentNumber
    {
      get { return _equipmentNumber; }
      set { _equipmentNumber = value; }
    }

    public PlatformWindowsNet.WlanNetwork Wlan
    {
      get { return _wlan; }
      set { _wlan = value; }
    }

    public IPAddress WlanIpAddress
    {
      get { return _wlanIpAddress; }
      set { _wlanIpAddress = value; }
    }

    public bool HasDhcpServerOnWlan
    {
      get { return _hasDhcpServerOnWlan; }
    }

    public IPAddress RndisIpAddress
    {
      get { return _rndisIpAddress; }
      set { _rndisIpAddress = value; }
    }

    public ENetworkAccess NetworkAccess
    {
      get { return _networkAccess; }
      set { _networkAccess = value; }
    } 

    public bool Connected
    {
      get { return _connected; }
      set { _connected = value; }
    }

    /// <summary>
    /// Counts as disconnected only when network access is NoAccess and no WLAN is assigned. The
    /// Connected flag is not consulted.
    /// </summary>
    public bool IsDisconnect()
    {
      return _networkAccess == ENetworkAccess.NoAccess && _wlan == null;
    }
    public override string ToString()
    {
      // The serial is zero-padded to eight digits, so Disto3D with 1760005 gives "Disto3D
      // 01760005".
      return String.Format("{0} {1}", _deviceType, _serialNumber.ToString("00000000"));
    }
  }
}
