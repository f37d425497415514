/*
 * Drives PlatformWindowsNet's WLAN, netsh and device-scan paths against a radio file and processes
 * set up per test instance. The constructor writes the radio description to a new temp file,
 * points WLAN_STANDIN_RADIO at it, puts the test folder's netsh first on PATH and sets the WLAN IP
 * to loopback. Dispose undoes each of these, so every test starts from the same radio, connected
 * to HomeNet. Environment variables and SystemSettings are process-wide, so other tests that read
 * them at the same time would see these values.
 */
using System;
using System.IO;
using System.Linq;
using Alrinor.Disto.Api.Configuration;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.DeviceStandIn;
using Alrinor.Disto.Networking;
using Alrinor.Disto.Networking.Windows;
using Xunit;

namespace Alrinor.Disto.Tests
{
  /// <summary>
  /// PlatformWindowsNet's jobs against the stand-ins: a radio file for the WLAN API, netsh from
  /// the test folder first on PATH, the kernel32 stand-in library, and the device on loopback.
  /// </summary>
  public sealed class NetworkJobTests : IDisposable
  {
    /// <summary>
    /// HomeNet is the saved, secured profile the adapter starts on; the other three are
    /// device-style SSIDs, and "DISTO 5123" is marked not connectable.
    /// </summary>
    private const string RadioFile = """
      { "interfaces": [ { "name": "Wi-Fi", "description": "Stand-in WLAN adapter",
          "state": "Connected", "ssid": "HomeNet", "profile": "HomeNet",
          "profiles": { "HomeNet": "<WLANProfile xmlns='http://www.microsoft.com/networking/WLAN/profile/v1'><name>HomeNet</name></WLANProfile>" },
          "networks": [ { "ssid": "HomeNet", "linkQuality": 80, "secured": true },
                        { "ssid": "3DD_1760123", "linkQuality": 60 },
                        { "ssid": "3DD_1780500", "linkQuality": 50 },
                        { "ssid": "DISTO 5123", "linkQuality": 40, "connectable": false } ] } ] }
      """;

    /// <summary>
    /// A unique name per test instance keeps instances created at the same time from overwriting
    /// each other's radio file.
    /// </summary>
    private readonly string _Radio = Path.Combine(Path.GetTempPath(), "radio-" + Guid.NewGuid().ToString("N") + ".json");
    /// <summary>
    /// PATH and the WLAN IP are captured before the constructor changes them, so Dispose can put
    /// the originals back.
    /// </summary>
    private readonly string _SearchPath = Environment.GetEnvironmentVariable("PATH");
    private readonly string _WlanIp = SystemSettings.IpAddressWlan;

    public NetworkJobTests()
    {
      File.WriteAllText(_Radio, RadioFile);
      Environment.SetEnvironmentVariable("WLAN_STANDIN_RADIO", _Radio);
      // Prepending the folder makes this netsh the first one found on PATH.
      Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, "netsh") + Path.PathSeparator + _SearchPath);
      SystemSettings.IpAddressWlan = "127.0.0.1";
    }

    public void Dispose()
    {
      SystemSettings.IpAddressWlan = _WlanIp;
      Environment.SetEnvironmentVariable("PATH", _SearchPath);
      Environment.SetEnvironmentVariable("WLAN_STANDIN_RADIO", null);
      File.Delete(_Radio);
    }

    /// <summary>
    /// Creates a new WlanClient on each read and takes its first interface, the only one the radio
    /// file lists.
    /// </summary>
    private static WlanClient.WlanInterface Radio
    {
      get { return new WlanClient().Interfaces[0]; }
    }

    [Fact]
    public void WlanInterfacesAreListed()
    {
      Assert.Equal(new[] { "Wi-Fi" }, new PlatformWindowsNet().GetWlanInterfaces());
    }

    [Fact]
    public void ScanFindsDeviceNetworksAndLeavesOutOthers()
    {
      var net = new PlatformWindowsNet();
      // HomeNet is the only network marked secured in the radio file.
      Assert.True(net.ScanWlanNetworks("Wi-Fi").Single(n => n.Ssid == "HomeNet").Secured);
      // Only SSIDs with a device-type prefix qualify, so HomeNet is left out.
      var found = net.GetDistoWlanNetworks();
      // 3DD_1780500 is a Disto3D network whose serial number is not an Alrinor one.
      Assert.Equal(new[] { "3DD_1760123", "DISTO 5123" }, found.Select(f => f.Network.Ssid));
      // The device is derived from the SSID: the "3DD_" prefix gives Disto3D and the digits give
      // the serial 1760123, which is in the Alrinor V2 range.
      Assert.Equal(EDeviceType.Disto3D, found[0].Device.DeviceType);
      Assert.Equal(1760123, found[0].Device.SerialNumber);
      Assert.Equal("Wi-Fi", found[0].Adapter);
    }

    [Fact]
    public void ConnectToDeviceNetworkThenDisableRestoresThePreviousNetwork()
    {
      var net = new PlatformWindowsNet();
      // Connecting replaces HomeNet with the device network's profile on the adapter.
      Assert.True(net.ConnectToDistoWlanNetwork(net.GetDistoWlanNetworks()[0], false));
      Assert.Equal("3DD_1760123", Radio.CurrentConnection.profileName);

      // DisableWlan returns true when it has a device connection to undo, and it reconnects
      // HomeNet; a second call has nothing left to restore and returns false.
      Assert.True(net.DisableWlan());
      Assert.Equal(Wlan.WlanInterfaceState.Connected, Radio.InterfaceState);
      Assert.Equal("HomeNet", Radio.CurrentConnection.profileName);
      Assert.False(net.DisableWlan());
    }

    [Fact]
    public void EnableWlanKeepsTheCurrentNetworkAndFailsOnOneThatCannotConnect()
    {
      var net = new PlatformWindowsNet();
      // Enabling the network that is already current succeeds but leaves nothing to undo, as the
      // false from DisableWlan right after shows.
      Assert.True(net.EnableWlan("Wi-Fi", "HomeNet", "127.0.0.1"));
      Assert.False(net.DisableWlan());
      Assert.Equal("HomeNet", Radio.CurrentConnection.profileName);

      // An unknown adapter name and an SSID that is not among the scanned networks both fail, and
      // the current connection stays on HomeNet.
      Assert.False(net.EnableWlan("unknown adapter", "DISTO 5123", "127.0.0.1"));
      Assert.False(net.EnableWlan("Wi-Fi", "3DD_0000000", "127.0.0.1"));
      Assert.Equal("HomeNet", Radio.CurrentConnection.profileName);
    }

    [Fact]
    public void WithoutWlanClientAScanFindsNothing()
    {
      // With the variable cleared there is no WLAN client, and each query returns an empty result
      // rather than throwing.
      Environment.SetEnvironmentVariable("WLAN_STANDIN_RADIO", null);
      var net = new PlatformWindowsNet();
      Assert.Empty(net.GetWlanInterfaces());
      Assert.Empty(net.ScanWlanNetworks("Wi-Fi"));
      Assert.Empty(net.GetDistoWlanNetworks());
    }

    [Fact]
    public void EnableWlanWithoutWlanClientOrInterfaceFails()
    {
      Environment.SetEnvironmentVariable("WLAN_STANDIN_RADIO", null);
      Assert.False(new PlatformWindowsNet().EnableWlan("Wi-Fi", "3DD_1760123", "127.0.0.1"));
      // Second failure case: a client exists but lists no adapter, so "Wi-Fi" is not found.
      File.WriteAllText(_Radio, """{ "interfaces": [] }""");
      Environment.SetEnvironmentVariable("WLAN_STANDIN_RADIO", _Radio);
      Assert.False(new PlatformWindowsNet().EnableWlan("Wi-Fi", "3DD_1760123", "127.0.0.1"));
    }

    [Fact]
    public void ConnectWaitsForANetshThatTakesLongerThanTwoSeconds()
    {
      // The script sleeps 3 s, then runs the test folder's netsh with the same arguments; placed
      // first on PATH, it routes the connect through that delay.
      string slow = Directory.CreateTempSubdirectory("netsh-").FullName;
      string script = Path.Combine(slow, "netsh");
      File.WriteAllText(script, "#!/bin/sh\nsleep 3\nexec \"" + Path.Combine(AppContext.BaseDirectory, "netsh", "netsh") + "\" \"$@\"\n");
      // The script needs the execute bit to be started through its /bin/sh line.
      File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
      Environment.SetEnvironmentVariable("PATH", slow + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
      try
      {
        // Disconnected first, so that only the slow netsh's connect can end the wait for a connection.
        Radio.Disconnect();
        var net = new PlatformWindowsNet();
        Assert.True(net.ConnectToDistoWlanNetwork(net.GetDistoWlanNetworks()[0], false));
        Assert.Equal("3DD_1760123", Radio.CurrentConnection.profileName);
      }
      finally
      {
        // The folder is removed in finally; PATH still names it until Dispose restores the saved
        // value.
        Directory.Delete(slow, true);
      }
    }

    [Fact]
    public void CheckRndisIpWithoutAdapterIsFalse()
    {
      // WMI is not supported here, so no RNDIS adapter is found.
      Assert.False(new PlatformWindowsNet().CheckRndisIp("127.0.0.1"));
    }

    [Fact]
    public void DeviceScanFindsTheDeviceAndNothingOnceItIsGone()
    {
      var device = new StandInDevice(new StandInOptions { SerialNumber = 1760321, SoftwareVersion = "1.2.3", WlanSoftwareVersion = "4.5.6" });
      device.Start();
      try
      {
        IpDeviceDescriptor found = Assert.Single(new PlatformWindowsNet().ScanForDistoDevices());
        // No Type is set in the options, so the reported software name is "3DDisto".
        Assert.Equal(new[] { "127.0.0.1", "1760321", "3DDisto", "1.2.3", "4.5.6" },
                     new[] { found.IpAdress, found.SerialNumber, found.SoftwareName, found.SoftwareVersion, found.SoftwareVersionWlan });
      }
      finally
      {
        device.Stop();
      }
      // After Stop the device no longer answers, and a fresh scan returns an empty list.
      Assert.Empty(new PlatformWindowsNet().ScanForDistoDevices());
    }
  }
}
