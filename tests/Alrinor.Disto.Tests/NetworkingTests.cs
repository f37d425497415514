/*
 * Checks the pure helpers of the networking layer with fixed inputs: device types from SSIDs and
 * type codes, serial-number ranges per maker and version, channel and serial from SSIDs,
 * DistoDevice's derived flags, and TcpConfig's IPv4 checks and next-address choice. No device or
 * network is involved.
 */
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Networking;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class NetworkingTests
  {
    [Fact]
    public void DeviceTypeBySsidNeedsTheExactPrefix()
    {
      // Matching is case-sensitive, and the separator is part of the prefix: "3DD_" with an
      // underscore and "DISTO " with a space.
      Assert.Equal(EDeviceType.Disto3D, DeviceTypeHelper.GetDeviceTypeBySsid("3DD_1750123"));
      Assert.Equal(EDeviceType.DistoLd5Plus, DeviceTypeHelper.GetDeviceTypeBySsid("DISTO 1234567"));
      Assert.Equal(EDeviceType.UnknownDevice, DeviceTypeHelper.GetDeviceTypeBySsid("DISTO1234567"));
      Assert.Equal(EDeviceType.UnknownDevice, DeviceTypeHelper.GetDeviceTypeBySsid("3dd_1750123"));
    }

    [Fact]
    public void DeviceTypeByTypeCodeIsPrefixForLd5PlusAndExactFor3D()
    {
      // "LD5+" matches as a prefix, so "LD5+ B" counts; "3DDisto" must match in full, so
      // "3DDisto2" is unknown.
      Assert.Equal(EDeviceType.DistoLd5Plus, DeviceTypeHelper.GetDeviceTypeByTypeCode("LD5+"));
      Assert.Equal(EDeviceType.DistoLd5Plus, DeviceTypeHelper.GetDeviceTypeByTypeCode("LD5+ B"));
      Assert.Equal(EDeviceType.Disto3D, DeviceTypeHelper.GetDeviceTypeByTypeCode("3DDisto"));
      Assert.Equal(EDeviceType.UnknownDevice, DeviceTypeHelper.GetDeviceTypeByTypeCode("3DDisto2"));
      Assert.Equal(EDeviceType.UnknownDevice, DeviceTypeHelper.GetDeviceTypeByTypeCode("XYZ"));
    }

    [Theory]
    [InlineData(1750000, true, false, false, false)]
    [InlineData(1759999, true, false, false, false)]
    [InlineData(1770000, true, false, false, false)]
    [InlineData(1779999, true, false, false, false)]
    [InlineData(1760000, false, false, false, false)]
    [InlineData(1760001, false, true, false, false)]
    [InlineData(1769999, false, true, false, false)]
    [InlineData(1780000, false, false, true, false)]
    [InlineData(1780999, false, false, true, false)]
    [InlineData(1781000, false, false, false, true)]
    [InlineData(1782999, false, false, false, true)]
    [InlineData(1783000, false, false, false, false)]
    [InlineData(1749999, false, false, false, false)]
    public void SerialRanges(int p_Serial, bool p_AlrinorV1, bool p_AlrinorV2, bool p_ZalnolixV1, bool p_ZalnolixV2)
    {
      Assert.Equal(p_AlrinorV1, DeviceTypeHelper.IsAlrinorDistoV1(p_Serial));
      Assert.Equal(p_AlrinorV2, DeviceTypeHelper.IsAlrinorDistoV2(p_Serial));
      // For every row, each maker's combined check must equal the OR of its two version checks.
      Assert.Equal(p_AlrinorV1 || p_AlrinorV2, DeviceTypeHelper.IsAlrinorDisto(p_Serial));
      Assert.Equal(p_ZalnolixV1, DeviceTypeHelper.IsZalnolixDistoV1(p_Serial));
      Assert.Equal(p_ZalnolixV2, DeviceTypeHelper.IsZalnolixDistoV2(p_Serial));
      Assert.Equal(p_ZalnolixV1 || p_ZalnolixV2, DeviceTypeHelper.IsZalnolixDisto(p_Serial));
    }

    [Fact]
    public void SsidGivesChannelAndSerial()
    {
      // A "_ChnNNN" suffix gives the channel, quotes around the SSID are ignored, and an SSID
      // without the suffix gives 10.
      Assert.Equal(11, SsidHelper.GetChannel("3DD_1750123_Chn011"));
      Assert.Equal(6, SsidHelper.GetChannel("\"3DD_1750123_Chn006\""));
      Assert.Equal(10, SsidHelper.GetChannel("3DD_1750123"));
      // The serial is the digits after the prefix, with or without the channel suffix.
      Assert.Equal(1750123, SsidHelper.GetSerialNumber("3DD_1750123_Chn011"));
      Assert.Equal(1760005, SsidHelper.GetSerialNumber("3DD_1760005"));
      Assert.Equal(1234567, SsidHelper.GetSerialNumber("DISTO 1234567"));
    }

    [Fact]
    public void DeviceHasDhcpOnlyForV2Serials()
    {
      // On these rows HasDhcpServerOnWlan is true exactly for the V2 range: 1760001 and 1769999,
      // but not 1760000 or the V1 serial 1750000.
      Assert.True(new DistoDevice(EDeviceType.Disto3D, 1760001).HasDhcpServerOnWlan);
      Assert.True(new DistoDevice(EDeviceType.Disto3D, 1769999).HasDhcpServerOnWlan);
      Assert.False(new DistoDevice(EDeviceType.Disto3D, 1760000).HasDhcpServerOnWlan);
      Assert.False(new DistoDevice(EDeviceType.Disto3D, 1750000).HasDhcpServerOnWlan);
    }

    [Fact]
    public void DeviceIsDisconnectedUntilItHasNetworkAccess()
    {
      // A new device starts with NoAccess, and IsDisconnect turns false once an access type such
      // as Wlan is set.
      var device = new DistoDevice(EDeviceType.Disto3D, 1750000);
      Assert.Equal(ENetworkAccess.NoAccess, device.NetworkAccess);
      Assert.True(device.IsDisconnect());
      device.NetworkAccess = ENetworkAccess.Wlan;
      Assert.False(device.IsDisconnect());
    }

    [Fact]
    public void TcpConfigTakesIp4AddressesAndComparesSlash24Subnets()
    {
      Assert.True(TcpConfig.IsValidIp4("10.0.0.7"));
      Assert.False(TcpConfig.IsValidIp4("fe80::1"));
      Assert.False(TcpConfig.IsValidIp4("10.0.7"));
      Assert.True(TcpConfig.SubnetMatch("10.0.0.7", "10.0.0.81"));
      Assert.False(TcpConfig.SubnetMatch("10.0.1.7", "10.0.0.81"));
    }

    [Fact]
    public void NextIpStaysInTheSensorSubnetAndSkipsTheSensor()
    {
      Assert.Equal("10.0.0.82", TcpConfig.GetNextIp("10.0.0.81", "10.0.0.81"));
      Assert.Equal("10.0.0.82", TcpConfig.GetNextIp("10.0.0.80", "10.0.0.81"));
      Assert.Equal("10.0.0.1", TcpConfig.GetNextIp("10.0.0.254", "10.0.0.81"));
      Assert.Equal("10.0.0.5", TcpConfig.GetNextIp("10.0.9.4", "10.0.0.81"));
    }
  }
}
