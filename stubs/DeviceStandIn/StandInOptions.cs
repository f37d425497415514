// Stand-in for the motorised laser measuring device (not the device's firmware), used to run the
// client library on loopback: the options a stand-in device starts with, from code or the command line.
using System;
using System.Globalization;
using System.IO;

namespace Alrinor.Disto.DeviceStandIn
{
    /// <summary>
    /// Start-up state of a <see cref="StandInDevice"/>. Every property has a command-line option.
    /// </summary>
    public sealed class StandInOptions
    {
        /// <summary>Type code answered for id 16: "3DDisto" or "LD5+" (--type).</summary>
        public string Type { get; set; } = "3DDisto";

        /// <summary>Serial number, id 12 (--serial).</summary>
        public int SerialNumber { get; set; } = 1760123;

        /// <summary>Equipment number, id 19 (--equipment).</summary>
        public int EquipmentNumber { get; set; } = 4711;

        /// <summary>Software version, id 17, answered as a #string (--swversion).</summary>
        public string SoftwareVersion { get; set; } = "1.0.0";

        /// <summary>WLAN card software version, id 100, answered as a #string (--wlanversion).</summary>
        public string WlanSoftwareVersion { get; set; } = "2.0.0";

        /// <summary>Operating hours, id 8, always answered with a '.' (--hours).</summary>
        public double OperatingHours { get; set; } = 123.5;

        /// <summary>WLAN ESSID, id 105; null gives "3DD_" + serial number (--essid).</summary>
        public string Essid { get; set; } = null;

        /// <summary>WLAN channel, ids 101 and 102 (--channel).</summary>
        public int Channel { get; set; } = 6;

        /// <summary>PIN, 1 to 9999; 0 means no PIN is set (--pin).</summary>
        public int Pin { get; set; } = 0;

        /// <summary>PUK, up to 8 digits (--puk).</summary>
        public int Puk { get; set; } = 12345678;

        /// <summary>Room width in metres, along Hz = 0 (--room WxDxH).</summary>
        public double RoomWidth { get; set; } = 8.0;

        /// <summary>Room depth in metres, along Hz = pi/2 (--room WxDxH).</summary>
        public double RoomDepth { get; set; } = 6.0;

        /// <summary>Room height in metres, floor to ceiling (--room WxDxH).</summary>
        public double RoomHeight { get; set; } = 3.0;

        /// <summary>Height of the device above the floor in metres (--height).</summary>
        public double DeviceHeight { get; set; } = 1.2;

        /// <summary>Where traffic and sessions are logged; null logs nothing (the program logs to stdout).</summary>
        public TextWriter Log { get; set; } = null;

        public const string Usage =
            "DeviceStandIn [--type 3DDisto|LD5+] [--serial N] [--equipment N] [--swversion TEXT] [--wlanversion TEXT]\n" +
            "              [--hours H.H] [--essid TEXT] [--channel N] [--pin NNNN] [--puk NNNNNNNN] [--room WxDxH] [--height H]\n" +
            "Listens on 127.0.0.1: TCP 22222 (commands), TCP 22223 (events), UDP 22222 (live image, device search).\n" +
            "Every line typed on stdin is sent on the event channel (e.g. \"EvKey: 5 d\").";

        /// <summary>
        /// Reads the command line. Throws ArgumentException on an unknown option or a bad value.
        /// </summary>
        public static StandInOptions Parse(string[] p_Args)
        {
            StandInOptions o = new StandInOptions();
            for (int i = 0; i < p_Args.Length; i++)
            {
                string name = p_Args[i];
                if (i + 1 >= p_Args.Length)
                {
                    throw new ArgumentException("missing value for " + name);
                }
                string value = p_Args[++i];
                switch (name)
                {
                    case "--type": o.Type = value; break;
                    case "--serial": o.SerialNumber = _Int(name, value); break;
                    case "--equipment": o.EquipmentNumber = _Int(name, value); break;
                    case "--swversion": o.SoftwareVersion = value; break;
                    case "--wlanversion": o.WlanSoftwareVersion = value; break;
                    case "--hours": o.OperatingHours = _Double(name, value); break;
                    case "--essid": o.Essid = value; break;
                    case "--channel": o.Channel = _Int(name, value); break;
                    case "--pin": o.Pin = _Int(name, value); break;
                    case "--puk": o.Puk = _Int(name, value); break;
                    case "--height": o.DeviceHeight = _Double(name, value); break;
                    case "--room":
                        string[] parts = value.Split('x');
                        if (parts.Length != 3)
                        {
                            throw new ArgumentException("--room wants WxDxH, e.g. 8x6x3");
                        }
                        o.RoomWidth = _Double(name, parts[0]);
                        o.RoomDepth = _Double(name, parts[1]);
                        o.RoomHeight = _Double(name, parts[2]);
                        break;
                    default:
                        throw new ArgumentException("unknown option " + name);
                }
            }
            return o;
        }

        private static int _Int(string p_Name, string p_Value)
        {
            int v;
            if (!int.TryParse(p_Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
            {
                throw new ArgumentException(p_Name + " wants an integer, not " + p_Value);
            }
            return v;
        }

        private static double _Double(string p_Name, string p_Value)
        {
            double v;
            if (!double.TryParse(p_Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                throw new ArgumentException(p_Name + " wants a number, not " + p_Value);
            }
            return v;
        }
    }
}
