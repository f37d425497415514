using System.Collections.Generic;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.Configuration
{
	/// <summary>
	/// Static connection settings shared by the whole library; the settable values are
	/// process-wide, so changing one affects every connection made afterwards.
	/// </summary>
	public static class SystemSettings
	{
		// IP addresses
		private static string _IpAddressWlan = "192.168.87.81";
		/// <summary>
		/// The WLAN and RNDIS addresses differ only in the third octet, so each interface sits on
		/// its own subnet.
		/// </summary>
		private const string _IpAddressRndis = "192.168.86.81";

		/// <summary>
		/// Gets or sets the ip address in WLAN mode.
		/// </summary>
		/// <value>The ip address.</value>
		public static string IpAddressWlan
		{
			get { return _IpAddressWlan; }
			set { _IpAddressWlan = value; }
		}

		/// <summary>
		/// Gets the ip address in RNDIS mode.
		/// </summary>
		/// <value>The ip address.</value>
		public static string IpAddressRndis
		{
			get { return _IpAddressRndis; }
		}

		// port numbers
		private const int _TcpCmdPort = 22222;
		/// <summary>
		/// Events come on their own TCP port, one above the command port, so they can arrive while
		/// a command is in flight.
		/// </summary>
		private const int _TcpEvtPort = 22223;
		/// <summary>
		/// Starts equal to the TCP command port but is settable, unlike the TCP ports.
		/// </summary>
		private static int _UdpCmdPort = 22222;

		/// <summary>
		/// Gets the TCP command port.
		/// </summary>
		/// <value>The TCP command port.</value>
		internal static int TcpCmdPort
		{
			get { return _TcpCmdPort; }
		}

		/// <summary>
		/// Gets the TCP event port.
		/// </summary>
		/// <value>The TCP event port.</value>
		internal static int TcpEvtPort
		{
			get { return _TcpEvtPort; }
		}

		/// <summary>
		/// Gets or sets the UDP command port.
		/// </summary>
		/// <value>The UDP command port.</value>
		internal static int UdpCmdPort
		{
			get { return _UdpCmdPort; }
			set { _UdpCmdPort = value; }
		}

		// time-outs
		private static int _TcpTimeoutMs = 5000;
		/// <summary>
		/// The polar measurement time-out is 1000 ms longer than the speed variant; keep both above
		/// the plain TCP time-out of 5000 ms, or long measurements fail early.
		/// </summary>
		private const int _Ld5PlusMeasurePolarTimeout = 11000;
		private const int _Ld5PlusMeasurePolarSpeedTimeout = 10000;
		/// <summary>
		/// 200 ms is far shorter than the TCP time-outs, so UDP waits give up quickly.
		/// </summary>
		private const int _UdpTimeoutMs = 200;

		/// <summary>
		/// Gets or sets the TCP time-out.
		/// </summary>
		/// <value>The TCP time-out.</value>
		internal static int TcpTimeout
		{
			get { return _TcpTimeoutMs; }
			set { _TcpTimeoutMs = value; }
		}

		/// <summary>
		/// Gets the LD5 plus measure polar time-out.
		/// </summary>
		/// <value>The LD5 plus measure polar time-out.</value>
		internal static int Ld5PlusMeasurePolarTimeout
		{
			get { return _Ld5PlusMeasurePolarTimeout; }
		}

		/// <summary>
		/// Gets the LD5 plus measure polar speed time-out.
		/// </summary>
		/// <value>The LD5 plus measure polar speed time-out.</value>
		internal static int Ld5PlusMeasurePolarSpeedTimeout
		{
			get { return _Ld5PlusMeasurePolarSpeedTimeout; }
		}

		/// <summary>
		/// Gets the UDP time-out.
		/// </summary>
		/// <value>The UDP time-out.</value>
		internal static int UdpTimeout
		{
			get { return _UdpTimeoutMs; }
		}

		// mDNS ID
		private const string _PeerID = "Alrinor.Disto-Sensor";

		/// <summary>
		/// Gets the peer ID.
		/// </summary>
		/// <value>The peer ID.</value>
		internal static string PeerID
		{
			get { return _PeerID; }
		}

		/// <summary>
		/// A const, so every read of SensorInitEnabled yields true and branches on false are never
		/// taken.
		/// </summary>
		private const bool _SensorInitEnabled = true;

		/// <summary>
		/// Gets a value indicating whether [sensor init enabled].
		/// </summary>
		/// <value><c>true</c> if [sensor init enabled]; otherwise, <c>false</c>.</value>
		internal static bool SensorInitEnabled
		{
			get { return _SensorInitEnabled; }
		}

		/// <summary>
		/// Maps key names to the numbers the device sends in "EvKey" events; the values 1 to 5 must
		/// match those numbers.
		/// </summary>
		private static readonly Dictionary<string, int> _RemoteControlKeyMapping = new Dictionary<string, int>()
		                                                                           	{{"Up", 1}, {"Down", 2}, {"Right", 3}, {"Left", 4}, {"Dist", 5}};

		/// <summary>
		/// Gets the remote control key mapping.
		/// </summary>
		/// <value>The remote control key mapping.</value>
		internal static Dictionary<string, int> RemoteControlKeyMapping
		{
			// Returns the shared dictionary itself, so callers can change the mapping for the
			// whole process.
			get { return _RemoteControlKeyMapping; }
		}

		// Image polling
		private const int _GetImageIntervalMs = 100;

		// Get Point Polling time
		private static int _GetDataIntervalMsLD5Plus = 5000;
		/// <summary>
		/// The 3DD polling interval of 30000 ms is six times the LD5 plus value of 5000 ms.
		/// </summary>
		private static int _GetDataIntervalMs3DD = 30000;

		/// <summary>
		/// Gets the image polling interval.
		/// </summary>
		/// <value> image polling time in ms.</value>
		internal static int GetImageInterval
		{
			get { return _GetImageIntervalMs; }
		}

		/// <summary>
		/// Gets the get data interval to get data of function conversion value, has to be changed if conversion facter increment is changed.
		/// </summary>
		/// <value>The get data interval.</value>
		internal static int GetDataInterval3DD
		{
			get { return _GetDataIntervalMs3DD; }
			set { _GetDataIntervalMs3DD = value; }
		}

		/// <summary>
		/// Gets the get data interval LD5 plus, has to be changed if conversion facter increment is changed.
		/// </summary>
		/// <value>The get data interval to get data of function conversion value , has to be changed if conversion facter increment is changed.</value>
		internal static int GetDataIntervalLD5Plus
		{
			get { return _GetDataIntervalMsLD5Plus; }
			set { _GetDataIntervalMsLD5Plus = value; }
		}

	}
}
