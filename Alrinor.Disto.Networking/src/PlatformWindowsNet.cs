using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using Alrinor.Disto.Api.Configuration;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Networking.Windows;

namespace Alrinor.Disto.Networking
{
	/// <summary>
	/// The Windows implementation for Wlan and Rndis configuration.
	/// </summary>
	public class PlatformWindowsNet
	{
		private readonly WlanClient _wlanClient = null;
		private WlanClient.WlanInterface _wlanInterface = null;
		private bool _wlanRestoreConnectionOnDisable = false;
		private Wlan.WlanConnectionAttributes _wlanPreviousConnection;
		private TcpConfig _wlanPreviousTcpConfig = null;
		private readonly ManualResetEvent _wlanScanCompleted = new ManualResetEvent(false);
        private readonly object _scanLock = new object();

		private const string _Name = "Windows";


		private DistoOnWlanSearcher udp = new DistoOnWlanSearcher();

		private readonly string[] _rndisDriverAliases = new string[]
			{
			"Linux USB Ethernet/RNDIS Gadget",
			"Remote NDIS based Device",
			"USB Ethernet/RNDIS Gadget"
			};

		#region public methods

		/// <summary>
		/// Initializes a new instance of the <see cref="PlatformWindowsNet"/> class.
		/// </summary>
		public PlatformWindowsNet()
		{
			// Creating the WLAN client can fail. Afterwards _wlanClient stays null, and every WLAN
			// method treats that as "no interfaces".
			try
			{
				_wlanClient = new WlanClient();
			}
			catch (Exception err)
			{
				_Logger.Error("Creating WlanClient failed!", err);
				// ignore this 
			}
		}

		/// <summary>
		/// Checks the rndis IP: If the rndis interface has the same subnet as the sensor, everything is ok.
		/// If not, the IP settings on the rndis interface are changed so that they match.
		/// </summary>
		/// <param name="sensorRndisIp">Rndis IP in use by the sensor.</param>
		/// <returns><c>false</c> if the ip invalid. If ip adapter has other ip, fix sensor ip.</returns>
		public bool CheckRndisIp(string sensorRndisIp)
		{
			_Logger.Info("check rndis ip to match subnet of " + sensorRndisIp);
			ManagementObject rndisAdapter = GetRndisAdapter();
			if (rndisAdapter == null)
			{
				// False means there is no RNDIS adapter, not that setting the address failed.
				return false; // if not available, no need to panic, there are other alternatives (e.g. wlan)
			}


			// rndis interface found
			string[] ipAddresses = (string[])rndisAdapter["IPAddress"];
			// WMI returns null for adapters without addresses. In that case the address is fixed
			// directly.
			if (ipAddresses != null)
			{
				foreach (string ip in ipAddresses)
				{
					// Any valid IPv4 address on the adapter that is in the sensor's subnet is
					// enough, so no change is made.
					if (TcpConfig.IsValidIp4(ip) && TcpConfig.SubnetMatch(ip, sensorRndisIp))
					{
						_Logger.Info("...match");
						return true;
					}
				}
			}

			// we have no match with the sensor ip:
			// use the ip range and modify the rndis interface.
			_Logger.Info("...no match... fix...");
			return FixRndisIp(sensorRndisIp);
		}
		
		/// <summary>
		/// Switches the wlan on or off.
		/// 
		/// If wlan is switched off, restores the previously active Wlan interface, if available.
		/// If the previous active interface was using DHCP, switching back on might produce a non-valid IP, if 
		/// DHCP is not available.
		/// If DHCP is in use, restoring will produce a non-valid IP, but we are disconnected anyway.
		/// </summary>
		/// <param name="adapterName">Name of the wlan adapter.</param>
		/// <param name="essid">The essid, equals to SSID.</param>
		/// <param name="sensorWlanIp">The wlan sensor ip.</param>
		/// <remarks>
		/// The first time, the function is called with <code>true</code>, the next time with <code>false</code>, then again
		/// with <code>true</code>...
		/// </remarks>
		public virtual bool EnableWlan(string adapterName, string essid, string sensorWlanIp)
		{
			return EnableWlan(adapterName, essid, sensorWlanIp, string.Empty, true);
		}

		/// <summary>
		/// Switches the wlan on or off.
		/// 
		/// If wlan is switched off, restores the previously active Wlan interface, if available.
		/// If the previous active interface was using DHCP, switching back on might produce a non-valid IP, if 
		/// DHCP is not available.
		/// If DHCP is in use, restoring will produce a non-valid IP, but we are disconnected anyway.
		/// </summary>
		/// <param name="adapterName">Name of the wlan adapter.</param>
		/// <param name="essid">The essid, equals to SSID.</param>
		/// <param name="sensorWlanIp">The wlan sensor ip.</param>
		/// <param name="useExistingProfile">True if the existing Windows wlan-profile shall be used to connect to a device (used for manual connect)</param>
		/// <remarks>
		/// The first time, the function is called with <code>true</code>, the next time with <code>false</code>, then again
		/// with <code>true</code>...
		/// </remarks>
		public virtual bool EnableWlan(string adapterName, string essid, string sensorWlanIp, bool useExistingProfile)
		{
			return EnableWlan(adapterName, essid, sensorWlanIp, string.Empty, useExistingProfile);
		}


        /// <summary>
        /// Switches the wlan on or off.
        /// 
        /// If wlan is switched off, restores the previously active Wlan interface, if available.
        /// If the previous active interface was using DHCP, switching back on might produce a non-valid IP, if 
        /// DHCP is not available.
        /// If DHCP is in use, restoring will produce a non-valid IP, but we are disconnected anyway.
        /// </summary>
        /// <param name="adapterName">Name of the wlan adapter.</param>
        /// <param name="essid">The essid, equals to SSID.</param>
        /// <param name="sensorWlanIp">The wlan sensor ip.</param>
        /// <param name="key">The Key (for Wpa wlan with password).</param>
        /// <remarks>
        /// The first time, the function is called with <code>true</code>, the next time with <code>false</code>, then again
        /// with <code>true</code>...
        /// </remarks>
        public virtual bool EnableWlan(string adapterName, string essid, string sensorWlanIp, string key)
		{
			return EnableWlan(adapterName, essid, sensorWlanIp, key, true);
		}

		/// <summary>
		/// Switches the wlan on or off.
		/// 
		/// If wlan is switched off, restores the previously active Wlan interface, if available.
		/// If the previous active interface was using DHCP, switching back on might produce a non-valid IP, if 
		/// DHCP is not available.
		/// If DHCP is in use, restoring will produce a non-valid IP, but we are disconnected anyway.
		/// </summary>
		/// <param name="adapterName">Name of the wlan adapter.</param>
		/// <param name="essid">The essid, equals to SSID.</param>
		/// <param name="sensorIp">The wlan sensor ip.</param>
		/// <param name="key">The Key (for Wpa wlan with password).</param>
		/// <param name="useExistingProfile">True if the existing Windows wlan-profile shall be used to connect to a device (used for manual connect)</param>
		/// <remarks>
		/// The first time, the function is called with <code>true</code>, the next time with <code>false</code>, then again
		/// with <code>true</code>...
		/// </remarks>
		public virtual bool EnableWlan(string adapterName, string essid, string sensorIp, string key, bool useExistingProfile)
		{
			bool result = false;
			WlanClient.WlanInterface wlanInterface = GetWlanInterface(adapterName);
			// An unknown adapter name falls back to the first WLAN interface. If no WLAN client
			// or no WLAN interface exists, wlanInterface stays null and nothing can be connected.
			if (wlanInterface == null)
			{
				wlanInterface = GetWlanInterface(string.Empty);
			}
			if (wlanInterface == null)
			{
				return false;
			}

			// When already connected to the requested network, nothing is saved and nothing is
			// restored later. This keeps DisableWlan from reconnecting a network the user was
			// already on.
			if (WlanIsConnectedTo(wlanInterface, essid))
			{
				_wlanRestoreConnectionOnDisable = false;
				_Logger.Debug(string.Format("Wlan already connected to Essid={0}", essid));
				result = true;
			}
			else
			{
				// save connection state in order to restore it later...
				SaveWlanConnectionSettings(wlanInterface);

				_Logger.Info(string.Format("Enable Wlan requestedSsid={0}, interface={1}", essid, wlanInterface));
				// try to connect...
				bool hasDhcp;
				if (ConnectWlan(wlanInterface, essid, useExistingProfile, key, out hasDhcp))
				{
					// binding an ip address to the wlan adapter...
					SaveWlanTcpSettings(wlanInterface);
					if (hasDhcp)
					{
						result = WaitForReachable(sensorIp, 12000);
					}
					else
					{
						result = FixWlanIp(sensorIp, wlanInterface.InterfaceDescription);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Disables the wlan and restores the wlan interface to its previous state, if active.
		/// </summary>
		/// <returns><c>true</c>, if deactivated successfully.</returns>
		public bool DisableWlan()
		{
			bool result = false;
			if (_wlanInterface != null)
			{
				try
				{
					// The TCP settings are reset before disconnecting, and reset again after
					// reconnecting, because reconnecting can change them once more.
					if (_wlanPreviousTcpConfig != null)
					{
						_wlanPreviousTcpConfig.ResetConfig();
					}
					_wlanInterface.WlanReasonNotification -=
						new WlanClient.WlanInterface.WlanReasonNotificationEventHandler(WlanReasonNotificationHandler);
					_wlanInterface.Disconnect();
					// Only true if the interface was connected to some other network before
					// EnableWlan. ReconnectWlan then uses the saved profile for that SSID.
					if (_wlanRestoreConnectionOnDisable)
					{
						ReconnectWlan();
						if (_wlanPreviousTcpConfig != null)
						{
							_wlanPreviousTcpConfig.ResetConfig();
						}
					}
					result = true;
				}
				catch (Exception err)
				{
					_Logger.Error("Error disconnecting wlan", err);
				}
				// ReconnectWlan subscribes the handler again, so it is removed before the
				// interface is dropped.
				_wlanInterface.WlanReasonNotification -=
					new WlanClient.WlanInterface.WlanReasonNotificationEventHandler(WlanReasonNotificationHandler);
				// Cleared even when disconnecting failed, so a second call does nothing and
				// returns false.
				_wlanInterface = null;
			}
			return result;
		}

		/// <summary>
		/// Gets the wlan interfaces available on the system
		/// </summary>
		/// <returns>A list of interfaces found.</returns>
		public List<string> GetWlanInterfaces()
		{
			_Logger.Debug("GetWlanInterfaces (begin)");
			var result = new List<string>();
			if (_wlanClient != null)
			{
				foreach (WlanClient.WlanInterface wlanIface in _wlanClient.Interfaces)
				{
					result.Add(wlanIface.InterfaceName);
					_Logger.Debug(string.Format("- {0}", wlanIface.InterfaceName));
				}
			}
			_Logger.Debug("GetWlanInterfaces (end)");
			return result;
		}

		/// <summary>
		/// Determines whether the given wlan interface is connected to the network with the given essid.
		/// </summary>
		/// <param name="p_Interface">The interface.</param>
		/// <param name="p_Essid">The essid.</param>
		/// <returns><c>true</c> if connected to that network.</returns>
		private bool WlanIsConnectedTo(WlanClient.WlanInterface p_Interface, string p_Essid)
		{
			if (p_Interface.InterfaceState == Wlan.WlanInterfaceState.Connected && GetSsid(p_Interface.CurrentConnection) == p_Essid)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Tries to find Disto WLAN-networks, wich can be activated afterwards.
		/// </summary>
        public List<WlanInterfaceWithNetwork> GetDistoWlanNetworks()
		{
			try
			{
                var interfacesWithNetworks = new List<WlanInterfaceWithNetwork>();
				List<string> wlanInterfaces = GetWlanInterfaces();
				foreach (var wlanInterface in wlanInterfaces)
				{
					IEnumerable<WlanNetwork> networks = ScanWlanNetworks(wlanInterface);
					foreach (var network in networks)
					{
                        if (DeviceTypeHelper.IsDisto(network.Ssid))
                        {
                            var masterDevice = new DistoDevice(DeviceTypeHelper.GetDeviceTypeBySsid(network.Ssid), SsidHelper.GetSerialNumber(network.Ssid)) { Wlan = network };
                            // Disto3D networks are listed only when IsAlrinorDisto accepts their
                            // serial number. All other Disto types are always listed.
                            if(masterDevice.DeviceType == EDeviceType.Disto3D)
                            {
                                if (DeviceTypeHelper.IsAlrinorDisto(masterDevice.SerialNumber))
                                    interfacesWithNetworks.Add(new WlanInterfaceWithNetwork(masterDevice, wlanInterface));
                            }
                            else
                                interfacesWithNetworks.Add(new WlanInterfaceWithNetwork(masterDevice, wlanInterface));
                        }
						
					}
				}
				return interfacesWithNetworks;
			}
			catch (Exception ex)
			{
				Logger.Warn("WlanInterfaceException: " + ex.Message);
                // Any failure while scanning is logged and wrapped, so callers only need to handle
                // WlanInterfaceException.
                throw new WlanInterfaceException("Error in finding Distos.", ex);
			}
		}


		/// <summary>
		/// This function changes the state of the wlan interface ie tries to connect.
		/// </summary>
		/// <param name="net">The network.</param>
        public bool ConnectToDistoWlanNetwork(WlanInterfaceWithNetwork net, bool useExistingProfile)
		{
			// Every network found here uses the sensor's WLAN address from SystemSettings.
			return EnableWlan(net.Adapter, net.Network.Ssid, SystemSettings.IpAddressWlan, net.Network.Key, useExistingProfile);
		}

		/// <summary>
		/// Scan the available wlan networks.
		/// </summary>
		public IEnumerable<WlanNetwork> ScanWlanNetworks(string wlanInterfaceName)
		{
			Logger.Info(string.Format("ScanWlanNetworks on Interface: {0}", wlanInterfaceName));
			var result = new List<WlanNetwork>();

            // The lock serializes scans because all of them share one completion event.
            lock (_scanLock)
            {
                WlanClient.WlanInterface wlanInterface = GetWlanInterface(wlanInterfaceName);
                if (wlanInterface != null)
                {
                    // The event is reset before Scan so that a completion from an earlier scan
                    // cannot end this wait early.
                    _wlanScanCompleted.Reset();
                    // The handler is subscribed for this scan only and removed after the wait,
                    // so repeated scans do not pile up subscriptions.
                    wlanInterface.WlanNotification += WlanNotificationReceived;
                    wlanInterface.Scan();
                    // The BSS list is read even when no completion arrives within 4 s. In that
                    // case it holds whatever the interface has cached.
                    bool completed = _wlanScanCompleted.WaitOne(4000);
                    wlanInterface.WlanNotification -= WlanNotificationReceived;
                    if (!completed)
                    {
                        Console.WriteLine("Scan not completed.");
                    }
                    Wlan.WlanBssEntry[] wlanBssList = wlanInterface.GetNetworkBssList();
                    foreach (Wlan.WlanBssEntry bss in wlanBssList)
                    {
                        // SSIDLength bounds the bytes decoded, because the SSID buffer may be
                        // longer than the name.
                        string sSsid = Encoding.ASCII.GetString(bss.dot11Ssid.SSID, 0, (int)bss.dot11Ssid.SSIDLength);
                        _Logger.Debug(string.Format("- ssid: {0}", sSsid));
                        Wlan.WlanAvailableNetwork network;
                        // Only BSS entries whose SSID is also in the available-network list are
                        // returned. The security flag is taken from that list entry, and the key
                        // is left empty.
                        if (GetNetwork(wlanInterface, sSsid, out network))
                        {
                            result.Add(new WlanNetwork(sSsid, bss.linkQuality, network.securityEnabled, string.Empty));
                        }
                    }
                }
            }
			return result;
		}

		/// <summary>
		/// Handles a message regarding background scan completion.
		/// </summary>
		/// <param name="data"></param>
		private void WlanNotificationReceived(Wlan.WlanNotificationData data)
		{
			if (data.NotificationCode.Equals(Wlan.WlanNotificationCodeAcm.ScanComplete))
			{
				_wlanScanCompleted.Set();
			}
		}

		/// <summary>
		/// Get UDP-Broadcast of current connected Disto
		/// </summary>
        public List<IpDeviceDescriptor> ScanForDistoDevices()
		{
			udp.StartSearch();

			Stopwatch sw = new Stopwatch();
			sw.Start();

			while (!udp.Finished())
			{
				// The loop ends when the searcher finishes or after 5 s. It then returns whatever
				// descriptors were collected.
				if (sw.ElapsedMilliseconds > 5000)
					break;
			}
            return udp.GetIpDeviceDescriptorList();

		}

		#endregion

		#region private fields
		private static readonly log4net.ILog _Logger = log4net.LogManager.GetLogger("Platform");
		#endregion

		#region private methods


		/// <summary>
		/// Gets <see cref="ILog"/> for logging to log file.
		/// </summary>
		private log4net.ILog Logger { get { return _Logger; } }


		/// <summary>
		/// Gets the network with the given SSID (ESSID literally) matches.
		/// </summary>
		/// <param name="p_Interface">The interface.</param>
		/// <param name="p_Essid">The essid.</param>
		/// <param name="p_Network">The network.</param>
		/// <returns><c>true</c> if a network was found with an SSID that is equal to <see cref="p_Essid"/></returns>
		private bool GetNetwork(WlanClient.WlanInterface p_Interface, string p_Essid, out Wlan.WlanAvailableNetwork p_Network)
		{
			p_Network = new Wlan.WlanAvailableNetwork();
			var availableNetworks = p_Interface.GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags.IncludeAllAdhocProfiles);
			foreach (var availableNetwork in availableNetworks)
			{
				var ssid = availableNetwork.GetSsid();
				// Networks without an SSID cannot be matched and are skipped.
				if (String.IsNullOrEmpty(ssid))
					_Logger.Info("Invalid ssid on network: " + p_Network.dot11BssType);
				else
				{
					_Logger.Debug(string.Format("... check network with SSID {0}.", ssid));
					if (!SsidMatch(p_Essid, ssid))
						continue;

					_Logger.Debug(string.Format("Network found with SSID {0}.", ssid));
					p_Network = availableNetwork;
					return true;
				}
			}
			return false;
		}


		/// <summary>
		/// Determines whether the requested SSID matches the available SSID or not.
		/// </summary>
		/// <param name="requestedSsid">The requested SSID.</param>
		/// <param name="availableSsid">The available SSID.</param>
		/// <returns>
		///   <c>true</c> if [is SSID match] [the specified requested SSID]; otherwise, <c>false</c>.
		/// </returns>
		private bool SsidMatch(string requestedSsid, string availableSsid)
		{
			// The SSIDs must be equal: "ABC-123" is another network than the requested "ABC".
			return availableSsid == requestedSsid;
		}

		/// <summary>
		/// Wlan Reason Notification Handler
		/// </summary>
		/// <param name="p_NotifyData">The notification data.</param>
		/// <param name="p_ReasonCode">The reason code.</param>
		private void WlanReasonNotificationHandler(Wlan.WlanNotificationData p_NotifyData, Wlan.WlanReasonCode p_ReasonCode)
		{
			try
			{
				_Logger.Error("Wlan error: " + GetWlanReasonCode(p_ReasonCode));
			}
			catch (Exception err)
			{
                _Logger.Error("Error retrieving wlan error code!", err);
				// do nothing
			}
		}

		/// <summary>
		/// Gets the wlan reason code as string.
		/// </summary>
		/// <param name="p_Code">The code.</param>
		/// <returns></returns>
		private string GetWlanReasonCode(Wlan.WlanReasonCode p_Code)
		{
			var sb = new StringBuilder(1024);
			Wlan.ThrowIfError(Wlan.WlanReasonCodeToString(p_Code, sb.Capacity, sb, IntPtr.Zero));
			return sb.ToString();
		}

		/// <summary>
		/// Saves the wlan connection settings.
		/// </summary>
		/// <param name="p_WlanInterface">The wlan interface.</param>
		private void SaveWlanConnectionSettings(WlanClient.WlanInterface p_WlanInterface)
		{
			if (_wlanClient != null)
			{
				// Remembers whether a previous connection existed. When it did not, an empty
				// attribute set is stored, which gives an empty SSID.
				_wlanRestoreConnectionOnDisable = (p_WlanInterface.InterfaceState == Wlan.WlanInterfaceState.Connected);
				_wlanPreviousConnection = _wlanRestoreConnectionOnDisable ? p_WlanInterface.CurrentConnection : new Wlan.WlanConnectionAttributes();
			}
		}

		/// <summary>
		/// Saves the wlan TCP settings (ip addresses).
		/// </summary>
		/// <param name="p_WlanInterface">The wlan interface.</param>
		private void SaveWlanTcpSettings(WlanClient.WlanInterface p_WlanInterface)
		{
			if (_wlanClient != null)
			{
				Logger.Warn("Save wlan tcp settings for adapter " + p_WlanInterface.InterfaceName);
				var adapter = GetNetworkAdapter(new String[] { p_WlanInterface.InterfaceDescription }, false);
				if (adapter == null)
				{
					_wlanPreviousTcpConfig = null;
				}
				else
				{
					_wlanPreviousTcpConfig = new TcpConfig(adapter);
				}
			}
		}

		/// <summary>
		/// Connects the wlan.
		/// </summary>
		/// <param name="p_WlanInterface">The wlan interface.</param>
		/// <param name="p_RequiredSsid">The required SSID.</param>
		/// <param name="p_useExistingProfile">True if the existing Windows wlan-profile shall be used to connect to a device (used for manual connect)</param>
		/// <param name="p_key">If not null, it is used as network key.</param>
		/// <param name="p_HasDhcp">Output parameter: true if DHCP is in use.</param>
		/// <returns><c>True</c> if the connection was established successfully</returns>
		private bool ConnectWlan(WlanClient.WlanInterface p_WlanInterface, string p_RequiredSsid, bool p_useExistingProfile, string p_key, out bool p_HasDhcp)
		{
			_Logger.Warn("Connecting wlan " + p_RequiredSsid);

			// try to connect to the wlan
			Wlan.WlanAvailableNetwork network;
			if (GetNetwork(p_WlanInterface, p_RequiredSsid, out network))
			{
				// found network with the wanted ssid...
				if (network.networkConnectable)
				{
					// network is connectable...
					Logger.Info("... network type: " + network.dot11BssType);
					string ssid = network.GetSsid();
					string profile = string.Empty;
					if (p_useExistingProfile)
					{
						profile = GetWlanConfigurationProfile(ssid, p_WlanInterface);
					}
					// Both a failed lookup (null) and an empty result fall through to creating a
					// new profile. When useExistingProfile is false, a profile is always created.
					if (string.IsNullOrEmpty(profile))
					{
						// no profile found, create new one
						profile = CreateWlanConfigurationProfile(
											ssid,
											network.dot11BssType == Wlan.Dot11BssType.Independent,
											p_key);
					}
					// store the interface so we can restore it later
					if (_wlanInterface != null)
					{
						_wlanInterface.WlanReasonNotification -= new WlanClient.WlanInterface.WlanReasonNotificationEventHandler(WlanReasonNotificationHandler);
					}
					_wlanInterface = p_WlanInterface;
					_wlanInterface.WlanReasonNotification += new WlanClient.WlanInterface.WlanReasonNotificationEventHandler(WlanReasonNotificationHandler);
					_Logger.Info(string.Format("Setting wlan profile for {0} on interface {1}", ssid, _wlanInterface));
					// The profile must be stored before netsh connects by name, because the netsh
					// call refers to the profile whose name equals the SSID.
					_wlanInterface.SetProfile(Wlan.WlanProfileFlags.AllUser, profile, true);
					// Infrastructure networks are expected to hand out an address by DHCP. For
					// ad-hoc (Independent) networks the caller sets a static address on the sensor
					// subnet through FixWlanIp instead.
					p_HasDhcp = (network.dot11BssType == Wlan.Dot11BssType.Infrastructure);
					// Up to 3 attempts of at most about 5 s connect wait plus 5 s disconnect wait
					// each. After an attempt fails, the interface is disconnected before the next
					// try, so the next attempt starts from a known state.
					for (int tryCnt = 0; tryCnt < 3; tryCnt++)
					{
						_Logger.Warn(string.Format("Wlan connect to {0} (try nr {1})", ssid, tryCnt));
						ConnectWlan(ssid, _wlanInterface.InterfaceName);
						if (WaitForWlanConnection(5000))
						{
							return true;
						}
						_Logger.Warn("Wlan disconnect.");
						DisconnectWlan(_wlanInterface.InterfaceName);
						if (!WaitForWlanDisconnect(5000))
						{
							_Logger.Warn("Wlan disconnect failed.");
						}
					}
					return false;
				}
				// for infrastructure, it is possible that a connection was already established in the meantime ...
				_Logger.Warn("Unable to connect wlan: " + network.wlanNotConnectableReason);
			}
			else
			{
				_Logger.Warn("Network not found: " + p_RequiredSsid);
			}

			p_HasDhcp = false;
			return false;
		}

		/// <summary>
		/// Connects the wlan using the netsh command line tool (which is solid by now).
		/// The API caused problems in establishing a connection.
		/// </summary>
		/// <param name="ssid">SSID</param>
		/// <param name="interfaceName">Name of the interface.</param>
		private void ConnectWlan(string ssid, string interfaceName)
		{
			// The SSID is used both as the profile name and as the SSID. This matches
			// CreateWlanConfigurationProfile, which names the profile after the SSID. Quotes are
			// stripped so that neither value can close its quoted argument early.
			string parameters = string.Format(@"wlan connect name=""{0}"" ssid=""{0}"" interface=""{1}""", StripQuotes(ssid), StripQuotes(interfaceName));
			_Logger.Info("Calling: netsh " + parameters);
			var psi = new ProcessStartInfo("netsh", parameters);
			// make it invisible
			psi.CreateNoWindow = true;
			psi.WindowStyle = ProcessWindowStyle.Hidden;
			// call it
			using var process = Process.Start(psi);
			// wait max 2 seconds for the given process to terminate; the exit code exists only
			// once it has. A netsh still running is left to finish while the caller waits.
			if (process.WaitForExit(2000))
			{
				Logger.Info("...completed. Exit Code: " + process.ExitCode);
			}
		}

		/// <summary>
		/// Disconnects the wlan.
		/// </summary>
		/// <param name="interfaceName">Name of the interface.</param>
		private void DisconnectWlan(string interfaceName)
		{
			string parameters = string.Format(@"wlan disconnect interface=""{0}""", StripQuotes(interfaceName));
			_Logger.Info("Calling: netsh " + parameters);
			ProcessStartInfo psi = new ProcessStartInfo("netsh", parameters);
			// make it invisible
			psi.CreateNoWindow = true;
			psi.WindowStyle = ProcessWindowStyle.Hidden;
			// call it
			using Process process = Process.Start(psi);
			// wait max 2 seconds; the exit code exists only once it has exited
			if (process.WaitForExit(2000))
			{
				Logger.Info("...completed. Exit Code: " + process.ExitCode);
			}
		}

		/// <summary>
		/// Removes double quotes so that a value cannot leave its quoted netsh argument.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The value without double quotes.</returns>
		private static string StripQuotes(string value)
		{
			return value == null ? string.Empty : value.Replace("\"", string.Empty);
		}

		private bool WaitForWlanConnection(int p_TimeoutMs)
		{
			// 99 is outside the values seen here, so the first state read always differs from prev
			// and is logged once.
			Wlan.WlanInterfaceState prev = (Wlan.WlanInterfaceState)99;
			bool connected = false;
			int timeout = 0;
			_Logger.Info(string.Format("Wait for wlan connection..."));
			while (!connected && timeout < p_TimeoutMs)
			{
				Wlan.WlanInterfaceState state = _wlanInterface.InterfaceState;
				if (state != prev)
				{
					prev = state;
					_Logger.Info(string.Format("..._wlanInterface.InterfaceState = {0} ({1})", state, (int)state));
				}
				connected = (state == Wlan.WlanInterfaceState.Connected);
				Thread.Sleep(20);
				timeout += 20;
			}
			_Logger.Info(string.Format("... connected:{0}. profile:{1}", connected, connected ? _wlanInterface.CurrentConnection.profileName : "-"));
			return connected;
		}

		/// <summary>
		/// Waits for wlan disconnect.
		/// </summary>
		/// <param name="p_TimeoutMs">The timeout ms.</param>
		private bool WaitForWlanDisconnect(int p_TimeoutMs)
		{
			// 99 is outside the values seen here, so the first state read always differs from prev
			// and is logged once.
			Wlan.WlanInterfaceState prev = (Wlan.WlanInterfaceState)99;
			bool disconnected = false;
			int timeout = 0;
			bool hasBeenTriedToConnect = false;
			_Logger.Info(string.Format("Wait for wlan disconnect..."));
			while (!disconnected && timeout < p_TimeoutMs)
			{
				Wlan.WlanInterfaceState state = _wlanInterface.InterfaceState;
				// This remembers that the interface passed through a transitional state, so a
				// later Connected state can end the wait.
				if (state == Wlan.WlanInterfaceState.Disconnecting || state == Wlan.WlanInterfaceState.Associating)
				{
					hasBeenTriedToConnect = true;
				}
				if (state != prev)
				{
					prev = state;
					_Logger.Info(string.Format("..._wlanInterface.InterfaceState = {0} ({1})", state, (int)state));
				}
				// A switch from Disconnecting or Associating back to Connected also counts as
				// done. The interface has already left the old association, so waiting longer for
				// Disconnected is not needed.
				disconnected = (state == Wlan.WlanInterfaceState.Disconnected) || (hasBeenTriedToConnect && state == Wlan.WlanInterfaceState.Connected);
				Thread.Sleep(20);
				timeout += 20;
			}
			_Logger.Info(string.Format("... disconnected:{0}", disconnected));
			return disconnected;
		}

		/// <summary>
		/// Gets wlan configuration profile. A profile is just an xml-string.
		/// </summary>
		/// <param name="p_Essid">The essid.</param>
		/// <param name="p_WlanIface">The WLAN iface.</param>
		/// <returns><c>null</c> if no profile can be found.</returns>
		private static string GetWlanConfigurationProfile(string p_Essid, WlanClient.WlanInterface p_WlanIface)
		{
			string profile = null;
			var profiles = p_WlanIface.GetProfiles();
			foreach (var wlanIfaceProfile in profiles)
			{
				var name = wlanIfaceProfile.profileName;
				if (name == p_Essid)
				{
					profile = p_WlanIface.GetProfileXml(wlanIfaceProfile.profileName);
					break;
				}
			}

			return profile;
		}

		/// <summary>
		/// Creates the wlan configuration profile.
		/// </summary>
		/// <param name="essid">The essid (SSID).</param>
		/// <param name="adHocNetwork">if set to <c>true</c>, it is an ad-hoc network.</param>
		/// <param name="key">The Wifi-password, if necessary.</param>
		/// <returns>Profile as string</returns>
		private string CreateWlanConfigurationProfile(string essid, bool adHocNetwork, string key)
		{
			_Logger.Debug(string.Format("No wlan profile found, creating new for " + essid));
			// The SSID appears in XML text, so it is escaped for the name element. The hex element
			// holds the raw ASCII bytes, for example "AB" gives "4142".
			string name = System.Security.SecurityElement.Escape(essid);
			byte[] essidBytes = Encoding.ASCII.GetBytes(essid);
			string hex = BitConverter.ToString(essidBytes);
			hex = hex.Replace("-", string.Empty);
            // A null key is treated the same as an empty one.
            key = key ?? string.Empty;
			if (adHocNetwork)
			{
				// ad hoc network
				return string.Format(@"<?xml version=""1.0""?><WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1""><name>{0}</name><SSIDConfig><SSID><hex>{1}</hex><name>{0}</name></SSID><nonBroadcast>false</nonBroadcast></SSIDConfig><connectionType>IBSS</connectionType><connectionMode>manual</connectionMode><autoSwitch>false</autoSwitch><MSM><security><authEncryption><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX></authEncryption></security></MSM></WLANProfile>", name, hex);
			}
			else
			{
				// A non-empty key selects a WPA2-PSK/AES profile with a plain-text passphrase. An
				// empty or null key gives an open profile. Ad-hoc networks are always open,
				// whatever the key.
				if (key != string.Empty)
				{
					// secure network
					return string.Format(@"<?xml version=""1.0""?><WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1""><name>{0}</name><SSIDConfig><SSID><hex>{1}</hex><name>{0}</name></SSID><nonBroadcast>false</nonBroadcast></SSIDConfig><connectionType>ESS</connectionType><connectionMode>manual</connectionMode><MSM><security><authEncryption><authentication>WPA2PSK</authentication><encryption>AES</encryption><useOneX>false</useOneX></authEncryption><sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{2}</keyMaterial></sharedKey></security></MSM></WLANProfile>", name, hex, System.Security.SecurityElement.Escape(key));
				}
				else
				{
					// open network
					return string.Format(@"<?xml version=""1.0""?><WLANProfile xmlns=""http://www.microsoft.com/networking/WLAN/profile/v1""><name>{0}</name><SSIDConfig><SSID><hex>{1}</hex><name>{0}</name></SSID><nonBroadcast>false</nonBroadcast></SSIDConfig><connectionType>ESS</connectionType><connectionMode>manual</connectionMode><MSM><security><authEncryption><authentication>open</authentication><encryption>none</encryption><useOneX>false</useOneX></authEncryption></security></MSM></WLANProfile>", name, hex);
				}
			}
		}

		/// <summary>
		/// Reconnects the wlan.
		/// </summary>
		private void ReconnectWlan()
		{
			string ssid = this.GetSsid(_wlanPreviousConnection);
			bool dummy;
			// Reconnects through the existing Windows profile of the previous SSID. The DHCP flag
			// is not needed here.
			ConnectWlan(_wlanInterface, ssid, true, string.Empty, out dummy);
		}

		/// <summary>
		/// Gets the SSID from the given WLAN connection attributes.
		/// </summary>
		/// <param name="p_ConnectionAttributes">The connection attributes.</param>
		/// <returns></returns>
		private string GetSsid(Wlan.WlanConnectionAttributes p_ConnectionAttributes)
		{
			System.Text.Encoding enc = new System.Text.ASCIIEncoding();
			Wlan.Dot11Ssid ssid = p_ConnectionAttributes.wlanAssociationAttributes.dot11Ssid;
			return enc.GetString(ssid.SSID, 0, (int)ssid.SSIDLength);
		}

		#endregion

		#region Wlan Iface

		/// <summary>
		/// Gets the <see cref="Interface"/> with the given name.
		/// </summary>
		/// <param name="p_Name">The name.</param>
		/// <returns></returns>
		internal WlanClient.WlanInterface GetWlanInterface(string p_Name)
		{
			if (_wlanClient == null)
			{
				return null;
			}
			// An empty name selects the first interface. Names are otherwise compared exactly.
			if (string.IsNullOrEmpty(p_Name) && _wlanClient.Interfaces.Length > 0)
			{
				return _wlanClient.Interfaces[0];
			}
			foreach (WlanClient.WlanInterface iface in _wlanClient.Interfaces)
			{
				if (iface.InterfaceName == p_Name)
				{
					return iface;
				}
			}

			return null;
		}
		#endregion

		#region ip config

		/// <summary>
		/// Fixes the rndis ip by setting it to the next in range.
		/// </summary>
		/// <returns>True if it worked, false if no previous rndis interface was found.</returns>
		private bool FixRndisIp(string p_SensorRndisIp)
		{
			// The first candidate is derived from the sensor address itself. The loop then moves
			// through the range until SetRndisIp accepts an address. A failing TcpConfig call is
			// logged and rethrown, not swallowed.
			string ip = TcpConfig.GetNextIp(p_SensorRndisIp, p_SensorRndisIp);
			try
			{
				while (!SetRndisIp(ip, "255.255.255.0"))
				{
					ip = TcpConfig.GetNextIp(ip, p_SensorRndisIp);
				}
				return true;
			}
			catch (Exception) 
			{
				_Logger.Error(string.Format("Unable to fix the ip address for sensor {0}", p_SensorRndisIp));
				throw;
			}
		}

		/// <summary>
		/// Fixes the wlan ip by setting it to a value based of previous ip that match the sensor ip.
		/// </summary>
        private bool FixWlanIp(string p_SensorWlanIp, string p_AdapterName)
		{
			_Logger.Warn(string.Format("Fix wlan ip on adapter {0} to match sensor ip {1}", p_AdapterName, p_SensorWlanIp));
			var adapter = GetNetworkAdapter(new String[] { p_AdapterName }, false);
			bool result = false;
			if (adapter != null)
			{
				string ip;
				// If the saved WLAN configuration already has an address in the sensor subnet,
				// that address is kept. Otherwise a new one is chosen next to the sensor address.
				if (_wlanPreviousTcpConfig != null && _wlanPreviousTcpConfig.IsInSubnet(p_SensorWlanIp, out ip))
				{
					// ip match own system
				}
				else
				{
					// need to fix the ip
					ip = SetNextIpAddress(p_SensorWlanIp, adapter, p_SensorWlanIp);
				}
				_Logger.Info(String.Format("Trying address {0}", ip));
				// wait for disto to be reachable
				int tryCnt = 0;
				// At most 4 rounds of a 12 s reachability wait. After each failure the adapter
				// moves to the next address in the range, so up to 4 further addresses are tried.
				while (!result && tryCnt < 4) //if the adapter setting has taken too long, the sensor is already reachable since the last try. Therefore new trial is not needed.
				{
					result = WaitForReachable(p_SensorWlanIp, 12000);
					if (!result)
					{
						ip = SetNextIpAddress(ip, adapter, p_SensorWlanIp);
						++tryCnt;
					}
				}
			}
			else
			{
				_wlanPreviousTcpConfig = null;
			}
			return result;
		}

		/// <summary>
		/// Sets the next ip address on the wlan adapter.
		/// </summary>
		/// <param name="p_Address">The address.</param>
		/// <param name="p_WlanAdapter">The wlan adapter.</param>
		/// <param name="p_WlanSensorIp">The wlan sensor ip.</param>
		/// <returns>The new address.</returns>
		private string SetNextIpAddress(string p_Address, ManagementObject p_WlanAdapter, string p_WlanSensorIp)
		{
			string newIp = TcpConfig.GetNextIp(p_Address, p_WlanSensorIp);
			// Tries consecutive addresses until TcpConfig.SetIp accepts one. The mask is always
			// /24.
			while (!TcpConfig.SetIp(p_WlanAdapter, new string[] { newIp }, new string[] { "255.255.255.0" }))
			{
				newIp = TcpConfig.GetNextIp(newIp, p_WlanSensorIp);
			}
			return newIp;
		}


		/// <summary>
		/// Waits for reachability of the given ip address within the given timeout.
		/// </summary>
		/// <param name="p_IpAddress">The ip address.</param>
		/// <param name="p_TimeoutMs">The timeout ms.</param>
		private bool WaitForReachable(string p_IpAddress, int p_TimeoutMs)
		{
			_Logger.Warn(string.Format("Waiting for {0} to be reachable for {1} ms...", p_IpAddress, p_TimeoutMs));
			bool gotReply = false;
			// IPAddress.Parse throws on a malformed address. This happens before the ping loop, so
			// the caller sees the exception.
			IPAddress requestAddress = IPAddress.Parse(p_IpAddress);
			int timeout = 0;
			using (Ping ping = new Ping())
			{
				// Each round adds 4000 ms whether the ping replied quickly, timed out or threw.
				// With 12000 ms this allows up to 4 pings, because the check uses <=. After an
				// exception the loop waits 3 s before the next try.
				while (!gotReply && timeout <= p_TimeoutMs)
				{
					try
					{
						PingReply reply = ping.Send(requestAddress, 4000);
						_Logger.Info(string.Format("... ping result: {0}", reply!=null ? reply.Status.ToString() : ""));
						gotReply = reply != null && reply.Status == IPStatus.Success;
					}
					catch (Exception)
					{
						_Logger.Info(string.Format("... exception in ping."));
						Thread.Sleep(3000);
						// retry...
						gotReply = false;
					}
					timeout += 4000;
				}
			}

			_Logger.Warn("...reached = " + gotReply);
			return gotReply;
		}

		/// <summary>
		/// Sets the IP (and subnet mask) of the rndis adapter.
		/// </summary>
		/// <param name="p_IpAddress">The IP address.</param>
		/// <param name="p_SubnetMask">The subnet mask.</param>
		/// <returns><c>True</c> if the address could be set.</returns>
		private bool SetRndisIp(string p_IpAddress, string p_SubnetMask)
		{
			var rndisAdapter = GetRndisAdapter();
			if (rndisAdapter != null)
			{
				return TcpConfig.SetIp(rndisAdapter, new string[] { p_IpAddress }, new string[] { p_SubnetMask });
			}
			// Reports success when no RNDIS adapter exists, so the retry loop in FixRndisIp ends
			// instead of advancing the address.
			return true;
		}

		/// <summary>
		/// Gets the network adapter (ip settings) for rndis.
		/// </summary>
		/// <returns></returns>
		private ManagementObject GetRndisAdapter()
		{
			return GetNetworkAdapter(_rndisDriverAliases, true);
		}

		/// <summary>
		/// Gets the network adapter based on a list of given aliases.
		/// An alias is literally different from the adapter name.
		/// </summary>
		/// <param name="p_AllowedAdapterNames">The allowed adapter names (aliases).</param>
		/// <returns></returns>
		private ManagementObject GetNetworkAdapter(String[] p_AllowedAdapterNames, bool p_IpEnabledRequired)
		{
			_Logger.Debug("GetNetworkAdapter...");
			try
			{
				using ManagementClass mgmtClass = new ManagementClass("Win32_NetworkAdapterConfiguration");
				using ManagementObjectCollection mgmtObjComplete = mgmtClass.GetInstances();
				foreach (ManagementObject mgmtObj in mgmtObjComplete)
				{
					// With p_IpEnabledRequired false, adapters without IP enabled can match too.
					// This is used for WLAN adapters that may not be bound yet.
					bool ipEnabled = (bool)mgmtObj["ipEnabled"];
					string caption = (string)mgmtObj["Caption"];
					string description = (string)mgmtObj["Description"];

					_Logger.Debug(string.Format("... check adapter: caption={0}, description={1}", caption, description));
					foreach (string adapterName in p_AllowedAdapterNames)
					{
						if (!p_IpEnabledRequired || ipEnabled)
						{
							if (IsMatch(caption, adapterName))
							{
								_Logger.Info("Network adapter found: " + caption);
								return mgmtObj;
							}
							if (IsMatch(description, adapterName))
							{
								_Logger.Info("Network adapter found: " + caption);
								return mgmtObj;
							}
						}
					}
					// only the adapter returned is kept
					mgmtObj.Dispose();
				}
			}
			catch (Exception err)
			{
				// Errors from WMI are logged and reported as "not found" (null), never thrown.
				_Logger.Error(string.Format("Exception getting network adapter (64bit={0})", Is64Bit()), err);
				// ignore
			}

			_Logger.Warn(string.Format("Network adapter not found (64bit={0})", Is64Bit()));
			return null;
		}

		/// <summary>
		/// Determines whether ManageMents value matches an adapter value (e.g. caption match description).
		/// </summary>
		/// <param name="managemntObjectValue">The ManageMents  value.</param>
		/// <param name="adapterValue">The adapter value (may differ from managemntObjectValue).</param>
		/// <returns></returns>
		private bool IsMatch(string managemntObjectValue, string adapterValue)
		{
			if (managemntObjectValue != null)
			{
				string value = managemntObjectValue;
				// I don't know why, but the caption/description has quite often following string at the beginning: "[00000002] "
				// so we need to cut it off in this case
				if (managemntObjectValue.Length > 11 && managemntObjectValue[0] == '[')
				{
					// "[00000002] " is 11 characters long, so Substring(11) starts right after the
					// bracketed prefix and its space. Only values longer than 11 characters that
					// begin with '[' are trimmed.
					value = managemntObjectValue.Substring(11);
				}

				// Prefix comparison: an adapter matches when its caption or description starts
				// with the alias. "Remote NDIS based Device #2" still matches "Remote NDIS based
				// Device", so numbered duplicates of a driver are found too.
				return value.Length >= adapterValue.Length && value.Substring(0, adapterValue.Length) == adapterValue;
			}
			return false;
		}

		/// <summary>
		/// Gets whether the OS supports 64Bit. This is copied from internet.
		/// </summary>
		/// <returns>true if the OS supports 64-bit, false otherwise.</returns>
		[System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static bool Is64Bit()
		{
			bool result;
			// IsWow64Process is queried only from version 5.1 on. Older systems report false.
			if (Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1 || Environment.OSVersion.Version.Major >= 6)
			{
				using (Process p = Process.GetCurrentProcess())
				{
					// Reports true only for a 32-bit process on a 64-bit OS. A failed call also
					// gives false.
					if (!WindowsInvoke.IsWow64Process(p.Handle, out result))
					{
						result = false;
					}
				}
			}
			else
			{
				result = false;
			}
			return result;
		}

		#endregion

		#region Nested type: WlanNetwork

		/// <summary>
		/// Hilfsklasse für ein Wlan-Netzwerk mit SSID, Signalqualität und Schlüssel
		/// </summary>
		public class WlanNetwork
		{
			private string _Ssid;
			private UInt32 _LinkQuality;
			private bool _Secured;
			private string _Key;

			public WlanNetwork(string ssid, UInt32 linkQuality)
                : this(ssid, linkQuality, false, string.Empty)
			{
			}

			public WlanNetwork(string ssid, UInt32 linkQuality, bool secured, string key)
			{
				this._Ssid = ssid;
				this._LinkQuality = linkQuality;
				this._Secured = secured;
                this._Key = key;
			}

			#region Properties

            public string Ssid
            {
                get
                {
                    return _Ssid;
                }
                private set
                {
                    _Ssid = value;
                }
            }

            public bool Secured
            {
                get
                {
                    return _Secured;
                }
                private set
                {
                    _Secured = value;
                }
            }

            public string Key
            {
                get
                {
                    return _Key;
                }
                set
                {
                    _Key = value;
                }
            }

            public UInt32 LinkQuality
            {
                get
                {
                    return _LinkQuality;
                }
                private set
                {
                    _LinkQuality = value;
                }
            }


			#endregion
		}

		#endregion
		#region Nested type: WlanInterfaceWithNetwork

		/// <summary>
		/// Hilfsklasse für die Wlan-Schnittstelle mit der zugeordneten Netzwerkadresse
		/// </summary>
		public class WlanInterfaceWithNetwork
		{
			private WlanNetwork _network;
            private DistoDevice _device;
            private string _adapter;

            #region Ctor

            public WlanInterfaceWithNetwork(string ssid, UInt32 linkQuality, string adapter)
            {
                Network = new WlanNetwork(ssid, linkQuality);
                Adapter = adapter;
            }

            public WlanInterfaceWithNetwork(WlanNetwork network, string adapter)
            {
                Network = network;
                Adapter = adapter;
            }

            /// <summary>
            /// This constructor takes the network from the device. Device is set only by this
            /// overload.
            /// </summary>
            public WlanInterfaceWithNetwork(DistoDevice device, string adapter)
            {
                _network = device.Wlan;
                _device = device;
                _adapter = adapter;
            }

            #endregion

            #region Properties

            public WlanNetwork Network
            {
                get
                {
                    return _network;
                }
                private set
                {
                    _network = value;
                }
            }

            public string Adapter
            {
                get
                {
                    return _adapter;
                }
                private set
                {
                    _adapter = value;
                }
            }

            public DistoDevice Device
            {
                get
                {
                    return _device;
                }
                private set
                {
                    _device = value;
                }
            }

			#endregion
		}

		#endregion
	}


}
