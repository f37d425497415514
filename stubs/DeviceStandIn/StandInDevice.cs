// Stand-in for the motorised laser measuring device (not the device's firmware), used to run the
// client library on loopback. It speaks the wire protocol as the library speaks it (see the
// project's PROTOCOL.md) and keeps its own state: identity, values set, modes, PIN, two motor axes
// and a rectangular room in which distances are measured.
//
// Error codes it answers with (reply "<cmd>: @E<code>", code written with at least 4 digits):
//    999  unknown command
//    998  bad axis (axis letter not H/V/B; angle id not 21/22/23/24)
//    997  malformed request (missing or bad argument, bad mode letter, velocity outside -100..100)
//    996  unknown data id (get of an id that has no value)
//    950  wrong PIN ("pin c"); the third wrong PIN in a row locks the device until the PUK is given
//    951  wrong PUK ("puk c")
//    952  PUK-locked: every "pin c" is refused until the right "puk c"
//    953  not allowed while a PIN is required ("pin s", "pin g", "puk s", "puk g" need PIN status 0 or 2)
//   3153  V out of range: "pa"/"pr" whose target V lies outside [0.5236, 2.618] rad; nothing moves,
//         except that a "pa" that also names Hz still moves Hz (then "EvPos: H !" only)
// PIN status (id 602): 0 none set, 1 PIN required, 2 PIN accepted, 3 PUK-locked.
// Motor status (ids 521/522): 1 = standing still (ready), 0 = moving.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Alrinor.Disto.DeviceStandIn
{
    /// <summary>
    /// The stand-in device: TCP 22222 (commands), TCP 22223 (events), UDP 22222 (live image) on 127.0.0.1.
    /// </summary>
    public sealed class StandInDevice : IDisposable
    {
        public const int CommandPort = 22222;
        public const int EventPort = 22223;
        public const int ImagePort = 22222;

        private const int ErrUnknownCommand = 999, ErrBadAxis = 998, ErrMalformed = 997, ErrUnknownId = 996;
        private const int ErrWrongPin = 950, ErrWrongPuk = 951, ErrPukLocked = 952, ErrPinRequired = 953;
        private const int ErrVOutOfRange = 3153;
        private const double VMin = 0.5236, VMax = 2.618;     // reachable zenith angles for pa/pr (30..150 degrees)
        private const double MaxSpeed = 1.0;                  // rad/s at velocity 100 %
        private const int MoveMs = 150, StopEventMs = 50, LevelEventMs = 80;
        private const double TwoPi = 2.0 * Math.PI;

        private sealed class Axis
        {
            public double Angle;        // at T0
            public long T0;
            public bool Continuous;     // pg started, ps not yet
            public bool Positioning;    // pa/pr move under way
            public double Target;
            public int Direction = 1;   // pd: P = +1, N = -1
            public int Velocity;        // pv: % of MaxSpeed
        }

        private sealed class Session
        {
            public Socket Command;
            public Socket Event;
            public bool Closed;
            public readonly object SendLock = new object();
        }

        private readonly StandInOptions _Options;
        private readonly object _Lock = new object();
        private readonly Dictionary<int, string> _Values = new Dictionary<int, string>();
        private readonly Axis _H = new Axis();
        private readonly Axis _V = new Axis();
        private readonly byte[] _Jpeg;
        private readonly string _JpegBase64;
        private readonly short _CrossX, _CrossY;
        private char _LaserMode = 'O', _LevelMode = 'E', _ImageMode = 'S', _Zoom = 'W', _Brightness = 'N';
        private bool _LevelDisabled;
        private int _Pin, _Puk, _PinStatus, _WrongPins;
        private int _Sessions, _MoveSeq;
        private Session _Current;
        private Socket _CmdListener, _EvtListener, _Udp;
        private readonly List<Thread> _Threads = new List<Thread>();
        private volatile bool _Stopped;

        public StandInDevice(StandInOptions p_Options)
        {
            _Options = p_Options ?? new StandInOptions();
            _Values[8] = _F(_Options.OperatingHours);
            _Values[12] = _Options.SerialNumber.ToString(CultureInfo.InvariantCulture);
            _Values[13] = "0";
            _Values[16] = "#" + _Options.Type;
            _Values[17] = "#" + _Options.SoftwareVersion;
            _Values[19] = _Options.EquipmentNumber.ToString(CultureInfo.InvariantCulture);
            _Values[41] = "0";
            // The values that "gb" and "gt" report (ids 51 to 53, 55 and 56) are fixed text here.
            // They change only through "set" or SetValue and never drift with time or use, unlike
            // the device, whose readings come from its own sensors.
            _Values[51] = "21.5";
            _Values[52] = "21.7";
            _Values[53] = "23.0";
            _Values[55] = "7.4";
            _Values[56] = "5";
            _Values[60] = "0";
            _Values[61] = "0";
            _Values[70] = "0.0";
            _Values[71] = "0.0";
            _Values[72] = "0.0";
            _Values[100] = "#" + _Options.WlanSoftwareVersion;
            _Values[102] = _Options.Channel.ToString(CultureInfo.InvariantCulture);
            _Values[105] = "#" + (_Options.Essid ?? "3DD_" + _Options.SerialNumber.ToString(CultureInfo.InvariantCulture));
            _Values[2100] = "0";
            _Pin = _Options.Pin;
            _Puk = _Options.Puk;
            _PinStatus = _Pin != 0 ? 1 : 0;
            _V.Angle = Math.PI / 2;
            _H.T0 = _V.T0 = Stopwatch.GetTimestamp();

            string path = Path.Combine(AppContext.BaseDirectory, "placeholder.jpg");
            // Every live-image frame and every "is" reply carries these same bytes, read once
            // here. So the picture never changes with the axes, nor with the zoom, brightness or
            // image mode that "iz", "ib" and "im" store, unlike a camera image from the device;
            // only the angles in the frame header follow the motors. A missing placeholder.jpg
            // beside the program makes the constructor throw.
            _Jpeg = File.ReadAllBytes(path);
            _JpegBase64 = Convert.ToBase64String(_Jpeg);
            int w, h;
            _JpegSize(_Jpeg, out w, out h);
            _CrossX = (short)(w / 2);
            _CrossY = (short)(h / 2);
        }

        #region public API

        /// <summary>Binds TCP 22222, TCP 22223 and UDP 22222 on 127.0.0.1; returns when listening.</summary>
        public void Start()
        {
            try
            {
                _CmdListener = _Listen(CommandPort);
                _EvtListener = _Listen(EventPort);
                _Udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _Udp.Bind(new IPEndPoint(IPAddress.Loopback, ImagePort));
            }
            catch (Exception)
            {
                Stop();
                throw;
            }
            _Run(_AcceptCommandLoop);
            _Run(_AcceptEventLoop);
            _Run(_UdpLoop);
            _Say("listening on 127.0.0.1: tcp " + CommandPort + " (commands), tcp " + EventPort + " (events), udp " + ImagePort + " (live image)");
        }

        /// <summary>
        /// Sends one event line (a '\r' is appended) on the current session's event channel. Waits up
        /// to 2 s for a session with an event channel; false when there is none or the send fails.
        /// </summary>
        public bool SendEvent(string p_Line)
        {
            Session s;
            lock (_Lock)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(2);
                while ((_Current == null || _Current.Event == null) && !_Stopped)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_Lock, left))
                    {
                        break;
                    }
                }
                s = _Current;
            }
            return s != null && s.Event != null && _SendEvent(s, p_Line);
        }

        /// <summary>Closes the session and the three sockets; the ports are free when it returns.</summary>
        public void Stop()
        {
            if (_Stopped)
            {
                return;
            }
            _Stopped = true;
            lock (_Lock)
            {
                Monitor.PulseAll(_Lock);
            }
            _Close(_CmdListener);
            _Close(_EvtListener);
            _Close(_Udp);
            Session s;
            lock (_Lock)
            {
                s = _Current;
            }
            if (s != null)
            {
                _EndSession(s, "stopped");
            }
            foreach (Thread t in _Threads)
            {
                t.Join(1000);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Current Hz in radians, [0, 2pi).</summary>
        public double Hz { get { lock (_Lock) { return _AngleNow(_H); } } }

        /// <summary>Current V (zenith angle) in radians, [0, 2pi).</summary>
        public double V { get { lock (_Lock) { return _AngleNow(_V); } } }

        public char LaserMode { get { lock (_Lock) { return _LaserMode; } } }
        public char LevelMode { get { lock (_Lock) { return _LevelMode; } } }
        public char ImageMode { get { lock (_Lock) { return _ImageMode; } } }
        public char Zoom { get { lock (_Lock) { return _Zoom; } } }
        public char Brightness { get { lock (_Lock) { return _Brightness; } } }

        /// <summary>0 no PIN set, 1 PIN required, 2 PIN accepted, 3 PUK-locked.</summary>
        public int PinStatus { get { lock (_Lock) { return _PinStatus; } } }

        /// <summary>The PIN; 0 when none is set.</summary>
        public int Pin { get { lock (_Lock) { return _Pin; } } }

        /// <summary>Number of sessions (command connections) started.</summary>
        public int Sessions { get { lock (_Lock) { return _Sessions; } } }

        /// <summary>True while the axis ('H', 'V', or 'B' for either) is moving.</summary>
        public bool IsMoving(char p_Axis)
        {
            lock (_Lock)
            {
                switch (p_Axis)
                {
                    case 'H': return _Moving(_H);
                    case 'V': return _Moving(_V);
                    case 'B': return _Moving(_H) || _Moving(_V);
                    default: throw new ArgumentException("axis must be H, V or B");
                }
            }
        }

        /// <summary>The value as "get &lt;id&gt;" would answer it (e.g. "7.4", "5", "#3DDisto"); null for an unknown id.</summary>
        public string GetValue(int p_Id)
        {
            lock (_Lock)
            {
                return _Get(p_Id);
            }
        }

        /// <summary>Sets a value as "set &lt;id&gt;:&lt;value&gt;" would (e.g. SetValue(55, "6.1")).</summary>
        public void SetValue(int p_Id, string p_Value)
        {
            lock (_Lock)
            {
                if (_Set(p_Id, p_Value) != 0)
                {
                    throw new ArgumentException("bad value for id " + p_Id + ": " + p_Value);
                }
            }
        }

        #endregion

        #region sockets and sessions

        private static Socket _Listen(int p_Port)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Plain SO_REUSEADDR, so that a new listener binds while old connections are in TIME_WAIT.
            // SocketOptionName.ReuseAddress also sets SO_REUSEPORT on Unix, which would let a second
            // stand-in listen on the same port unnoticed. Windows needs neither.
            byte[] on = BitConverter.GetBytes(1);
            if (OperatingSystem.IsLinux())
            {
                s.SetRawSocketOption(1, 2, on);             // SOL_SOCKET, SO_REUSEADDR
            }
            else if (OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD())
            {
                s.SetRawSocketOption(0xFFFF, 4, on);        // SOL_SOCKET, SO_REUSEADDR
            }
            s.Bind(new IPEndPoint(IPAddress.Loopback, p_Port));
            s.Listen(4);
            return s;
        }

        private void _Run(ThreadStart p_Body)
        {
            Thread t = new Thread(p_Body) { IsBackground = true, Name = "DeviceStandIn" };
            _Threads.Add(t);
            t.Start();
        }

        private static void _Close(Socket p_Socket)
        {
            if (p_Socket == null)
            {
                return;
            }
            try { p_Socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            try { p_Socket.Close(); } catch (Exception) { }
        }

        private void _AcceptCommandLoop()
        {
            while (!_Stopped)
            {
                Socket c;
                try { c = _CmdListener.Accept(); } catch (Exception) { break; }
                c.NoDelay = true;
                Session old;
                Session s = new Session { Command = c };
                int n;
                lock (_Lock)
                {
                    old = _Current;
                    _Current = s;
                    n = ++_Sessions;
                    if (_PinStatus == 2)
                    {
                        _PinStatus = 1;
                    }
                    Monitor.PulseAll(_Lock);
                }
                if (old != null)
                {
                    _EndSession(old, "replaced by a new connection");
                }
                _Say("session " + n + ": command channel connected");
                new Thread(() => _CommandLoop(s)) { IsBackground = true, Name = "DeviceStandIn command" }.Start();
            }
        }

        private void _AcceptEventLoop()
        {
            while (!_Stopped)
            {
                Socket c;
                try { c = _EvtListener.Accept(); } catch (Exception) { break; }
                c.NoDelay = true;
                Session s = null;
                lock (_Lock)
                {
                    // The library connects the event channel right after the command channel.
                    DateTime end = DateTime.UtcNow.AddSeconds(2);
                    while (!_Stopped && (_Current == null || _Current.Event != null || _Current.Closed))
                    {
                        TimeSpan left = end - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(_Lock, left))
                        {
                            break;
                        }
                    }
                    if (_Current != null && _Current.Event == null && !_Current.Closed)
                    {
                        s = _Current;
                        s.Event = c;
                        Monitor.PulseAll(_Lock);
                    }
                }
                if (s == null)
                {
                    _Say("event connection without a command connection: closed");
                    _Close(c);
                    continue;
                }
                _Say("event channel connected");
                new Thread(() => _EventLoop(s)) { IsBackground = true, Name = "DeviceStandIn event" }.Start();
            }
        }

        private void _EndSession(Session p_Session, string p_Why)
        {
            lock (_Lock)
            {
                if (p_Session.Closed)
                {
                    return;
                }
                p_Session.Closed = true;
                if (_Current == p_Session)
                {
                    _Current = null;
                    long now = Stopwatch.GetTimestamp();
                    _Halt(_H, now);
                    _Halt(_V, now);
                }
            }
            _Close(p_Session.Command);
            _Close(p_Session.Event);
            _Say("session ended: " + p_Why);
        }

        /// <summary>Reads lines ended by CR, LF or CRLF; calls p_Line for each non-empty one; returns at EOF.</summary>
        private static void _ReadLines(Socket p_Socket, Func<string, bool> p_Line)
        {
            byte[] buf = new byte[4096];
            StringBuilder line = new StringBuilder();
            while (true)
            {
                int n;
                try { n = p_Socket.Receive(buf); } catch (Exception) { return; }
                if (n <= 0)
                {
                    return;
                }
                foreach (char ch in Encoding.ASCII.GetString(buf, 0, n))
                {
                    if (ch == '\r' || ch == '\n')
                    {
                        string text = line.ToString().Trim();
                        line.Clear();
                        if (text.Length > 0 && !p_Line(text))
                        {
                            return;
                        }
                    }
                    else
                    {
                        line.Append(ch);
                    }
                }
            }
        }

        private void _CommandLoop(Session p_Session)
        {
            _ReadLines(p_Session.Command, request =>
            {
                Action after;
                string reply = _Handle(p_Session, request, out after);
                _Say("cmd <- " + request);
                _Say("cmd -> " + reply);
                try
                {
                    p_Session.Command.Send(Encoding.ASCII.GetBytes(reply + "\r"));
                }
                catch (Exception)
                {
                    return false;
                }
                if (after != null)
                {
                    after();
                }
                return !p_Session.Closed;
            });
            _EndSession(p_Session, "command channel closed");
        }

        private void _EventLoop(Session p_Session)
        {
            _ReadLines(p_Session.Event, request =>
            {
                _Say("evt <- " + request);
                if (request == "a")
                {
                    _SendEvent(p_Session, "a");
                }
                return true;
            });
            _EndSession(p_Session, "event channel closed");
        }

        private bool _SendEvent(Session p_Session, string p_Line)
        {
            lock (p_Session.SendLock)
            {
                if (p_Session.Closed || p_Session.Event == null)
                {
                    return false;
                }
                try
                {
                    p_Session.Event.Send(Encoding.ASCII.GetBytes(p_Line + "\r"));
                }
                catch (Exception)
                {
                    return false;
                }
            }
            _Say("evt -> " + p_Line);
            return true;
        }

        /// <summary>Sends the events after p_DelayMs, on the given session only.</summary>
        private void _Later(Session p_Session, int p_DelayMs, params string[] p_Events)
        {
            Task.Delay(p_DelayMs).ContinueWith(_ =>
            {
                foreach (string e in p_Events)
                {
                    _SendEvent(p_Session, e);
                }
            });
        }

        private void _UdpLoop()
        {
            byte[] buf = new byte[65536];
            while (!_Stopped)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = _Udp.ReceiveFrom(buf, ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (Exception)
                {
                    break;
                }
                if (n > 1 && buf[0] == (byte)'g')
                {
                    _AnswerSearch(Encoding.ASCII.GetString(buf, 0, n), from);
                    continue;
                }
                if (n < 1 || buf[0] != (byte)'I')
                {
                    continue;
                }
                byte[] frame = new byte[64 + _Jpeg.Length];
                lock (_Lock)
                {
                    long now = Stopwatch.GetTimestamp();
                    double hz = _AngleAt(_H, now), v = _AngleAt(_V, now);
                    BinaryPrimitives.WriteDoubleBigEndian(frame.AsSpan(0), hz);
                    BinaryPrimitives.WriteDoubleBigEndian(frame.AsSpan(8), v);
                    BinaryPrimitives.WriteDoubleBigEndian(frame.AsSpan(16), hz);
                    BinaryPrimitives.WriteDoubleBigEndian(frame.AsSpan(24), v);
                    BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(32), _CrossX);
                    BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(34), _CrossY);
                    BinaryPrimitives.WriteInt16BigEndian(frame.AsSpan(36), (short)(v < Math.PI ? 0 : 1));
                }
                Buffer.BlockCopy(_Jpeg, 0, frame, 64, _Jpeg.Length);
                try { _Udp.SendTo(frame, from); } catch (SocketException) { }
            }
        }

        /// <summary>
        /// A device search (DistoOnWlanSearcher): one datagram of '\r'-ended "get &lt;id&gt;" requests,
        /// answered in one datagram with the get reply of each, as on the command channel.
        /// </summary>
        private void _AnswerSearch(string p_Requests, EndPoint p_From)
        {
            StringBuilder reply = new StringBuilder();
            foreach (string request in p_Requests.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Action after;
                reply.Append(request.StartsWith("get ") ? _Handle(null, request, out after) : _Err("get", ErrMalformed)).Append('\r');
            }
            string text = reply.ToString();
            _Say("udp search from " + p_From + ": " + text.Replace('\r', ' '));
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            try { _Udp.SendTo(bytes, p_From); } catch (SocketException) { }
        }

        private void _Say(string p_Text)
        {
            TextWriter log = _Options.Log;
            if (log != null)
            {
                if (p_Text.Length > 200)
                {
                    p_Text = p_Text.Substring(0, 200) + "... (" + p_Text.Length + " chars)";
                }
                lock (log)
                {
                    log.WriteLine(p_Text);
                    log.Flush();
                }
            }
        }

        #endregion

        #region requests

        /// <summary>Answers one request from the state; p_After runs once the reply is sent.</summary>
        private string _Handle(Session p_Session, string p_Request, out Action p_After)
        {
            p_After = null;
            string[] t = p_Request.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string cmd = t[0];
            string rest = p_Request.Substring(cmd.Length).Trim();
            lock (_Lock)
            {
                long now = Stopwatch.GetTimestamp();
                switch (cmd)
                {
                    case "a":
                        return "a: !";
                    case "b":
                        p_After = () => _EndSession(p_Session, "powered off (b)");
                        return "b: !";
                    case "get":
                    {
                        int id;
                        if (t.Length != 2 || !_ParseInt(t[1], out id))
                        {
                            return _Err(cmd, ErrMalformed);
                        }
                        string v = _Get(id);
                        return v == null ? _Err(cmd, ErrUnknownId) : "get: " + id + ":" + v;
                    }
                    case "set":
                    {
                        int colon = rest.IndexOf(':');
                        int id;
                        if (colon < 0 || !_ParseInt(rest.Substring(0, colon), out id))
                        {
                            return _Err(cmd, ErrMalformed);
                        }
                        int err = _Set(id, rest.Substring(colon + 1));
                        return err != 0 ? _Err(cmd, err) : "set: !";
                    }
                    case "pin":
                    case "puk":
                        return _PinPuk(cmd, t);
                    case "la":
                        return _Mode(cmd, t, "BPOC", ref _LaserMode);
                    case "im":
                        return _Mode(cmd, t, "SR", ref _ImageMode);
                    case "ib":
                        return _Mode(cmd, t, "HMNLD", ref _Brightness);
                    case "iz":
                        return _Mode(cmd, t, "WNTS", ref _Zoom);
                    case "lm":
                    {
                        string reply = _Mode(cmd, t, "DEILUC", ref _LevelMode);
                        if (reply != "lm: !")
                        {
                            return reply;
                        }
                        switch (_LevelMode)
                        {
                            case 'D':
                                _LevelDisabled = true;
                                p_After = () => _Later(p_Session, LevelEventMs, "EvLev: 5");
                                break;
                            case 'E':
                            case 'I':
                                _LevelDisabled = false;
                                p_After = () => _Later(p_Session, LevelEventMs, "EvLev: 1");
                                break;
                            case 'C':
                                p_After = () => _Later(p_Session, LevelEventMs, "EvCal: !");
                                break;
                        }
                        return reply;
                    }
                    case "is":
                        if (t.Length != 2 || t[1].Length != 1 || "MHNLV".IndexOf(t[1][0]) < 0)
                        {
                            return _Err(cmd, ErrMalformed);
                        }
                        return "is: 210:" + _CrossX + " 211:" + _CrossY + " 204:#" + _JpegBase64;
                    case "gf":
                        return "gf: 40:" + (_AngleAt(_V, now) < Math.PI ? 1 : 2);
                    case "gb":
                        return "gb: 55:" + _Get(55) + " 56:" + _Get(56);
                    case "gt":
                        return "gt: 51:" + _Get(51) + " 52:" + _Get(52) + " 53:" + _Get(53);
                    case "mi":
                        return "mi: 70:" + _Get(70) + " 71:" + _Get(71) + " 72:" + _Get(72) + " 75:" + _IState();
                    case "ma":
                        return "ma: " + _Angles(now) + " 75:" + _IState();
                    case "mp":
                    case "mps":
                        // The distance comes from the ideal room of _Distance, computed exactly
                        // from the current angles. It has no noise and no failed measurement,
                        // whereas the device measures a laser return. "mp" and "mps" answer alike
                        // here.
                        return cmd + ": " + _Angles(now) + " 31:" + _F(_Distance(_AngleAt(_H, now), _AngleAt(_V, now))) + " 75:" + _IState();
                    case "pd":
                    case "pv":
                    case "pg":
                    case "ps":
                    case "gms":
                        return _Motor(p_Session, cmd, t, now, out p_After);
                    case "pa":
                    case "pr":
                        return _Position(p_Session, cmd, t, now, out p_After);
                    default:
                        return _Err(cmd, ErrUnknownCommand);
                }
            }
        }

        private static string _Err(string p_Cmd, int p_Code)
        {
            return p_Cmd + ": @E" + p_Code.ToString("0000", CultureInfo.InvariantCulture);
        }

        private static string _Mode(string p_Cmd, string[] p_T, string p_Letters, ref char p_Mode)
        {
            if (p_T.Length != 2 || p_T[1].Length != 1 || p_Letters.IndexOf(p_T[1][0]) < 0)
            {
                return _Err(p_Cmd, ErrMalformed);
            }
            p_Mode = p_T[1][0];
            return p_Cmd + ": !";
        }

        private string _PinPuk(string p_Cmd, string[] p_T)
        {
            bool pin = p_Cmd == "pin";
            if (p_T.Length < 2 || p_T[1].Length != 1)
            {
                return _Err(p_Cmd, ErrMalformed);
            }
            char action = p_T[1][0];
            int number = 0;
            if (action == 's' || action == 'c')
            {
                if (p_T.Length != 3 || !int.TryParse(p_T[2], NumberStyles.None, CultureInfo.InvariantCulture, out number)
                    || number > (pin ? 9999 : 99999999))
                {
                    return _Err(p_Cmd, ErrMalformed);
                }
            }
            else if (p_T.Length != 2)
            {
                return _Err(p_Cmd, ErrMalformed);
            }
            bool open = _PinStatus == 0 || _PinStatus == 2;
            switch ((pin ? "pin " : "puk ") + action)
            {
                case "pin x":
                    return "pin: 602:" + _PinStatus;
                case "pin c":
                    if (_PinStatus == 3)
                    {
                        return _Err(p_Cmd, ErrPukLocked);
                    }
                    if (_Pin == 0 || number == _Pin)
                    {
                        _PinStatus = _Pin == 0 ? 0 : 2;
                        _WrongPins = 0;
                        return "pin: !";
                    }
                    _WrongPins++;
                    _PinStatus = _WrongPins >= 3 ? 3 : 1;
                    return _Err(p_Cmd, ErrWrongPin);
                case "pin s":
                    if (!open)
                    {
                        return _Err(p_Cmd, ErrPinRequired);
                    }
                    _Pin = number;
                    _PinStatus = number == 0 ? 0 : 2;
                    return "pin: !";
                case "pin g":
                    return open ? "pin: 601:" + _Pin : _Err(p_Cmd, ErrPinRequired);
                case "puk c":
                    if (number != _Puk)
                    {
                        return _Err(p_Cmd, ErrWrongPuk);
                    }
                    if (_PinStatus == 3)
                    {
                        _PinStatus = 1;
                        _WrongPins = 0;
                    }
                    return "puk: !";
                case "puk s":
                    if (!open)
                    {
                        return _Err(p_Cmd, ErrPinRequired);
                    }
                    _Puk = number;
                    return "puk: !";
                case "puk g":
                    return open ? "puk: 600:" + _Puk : _Err(p_Cmd, ErrPinRequired);
                default:
                    return _Err(p_Cmd, ErrMalformed);
            }
        }

        /// <summary>pd, pv, pg, ps and gms: continuous motion and motor status.</summary>
        private string _Motor(Session p_Session, string p_Cmd, string[] p_T, long p_Now, out Action p_After)
        {
            p_After = null;
            if (p_T.Length < 2)
            {
                return _Err(p_Cmd, ErrMalformed);
            }
            Axis[] axes;
            switch (p_T[1])
            {
                case "H": axes = new[] { _H }; break;
                case "V": axes = new[] { _V }; break;
                case "B": axes = new[] { _H, _V }; break;
                default: return _Err(p_Cmd, ErrBadAxis);
            }
            if (p_Cmd == "gms")
            {
                List<string> pairs = new List<string>();
                foreach (Axis a in axes)
                {
                    pairs.Add((a == _H ? "521:" : "522:") + (_Moving(a) ? 0 : 1));
                }
                return "gms: " + string.Join(" ", pairs);
            }
            if (p_Cmd == "pg" || p_Cmd == "ps")
            {
                if (p_T.Length != 2)
                {
                    return _Err(p_Cmd, ErrMalformed);
                }
                List<string> events = new List<string>();
                foreach (Axis a in axes)
                {
                    _Halt(a, p_Now);
                    a.Continuous = p_Cmd == "pg";
                    events.Add(a == _H ? "EvPos: H !" : "EvPos: V !");
                }
                if (p_Cmd == "ps")
                {
                    p_After = () => _Later(p_Session, StopEventMs, events.ToArray());
                }
                return p_Cmd + ": !";
            }
            int value = 0;
            if (p_T.Length != 3
                || (p_Cmd == "pd" && p_T[2] != "P" && p_T[2] != "N")
                || (p_Cmd == "pv" && (!_ParseInt(p_T[2], out value) || value < -100 || value > 100)))
            {
                return _Err(p_Cmd, ErrMalformed);
            }
            foreach (Axis a in axes)
            {
                // A change while moving goes on from the current angle at the new speed.
                a.Angle = _AngleAt(a, p_Now);
                a.T0 = p_Now;
                if (p_Cmd == "pd")
                {
                    a.Direction = p_T[2] == "P" ? 1 : -1;
                }
                else
                {
                    a.Velocity = value;
                }
            }
            return p_Cmd + ": !";
        }

        /// <summary>pa and pr: move to an angle pair, then EvPos for both axes.</summary>
        private string _Position(Session p_Session, string p_Cmd, string[] p_T, long p_Now, out Action p_After)
        {
            p_After = null;
            if (p_T.Length < 2)
            {
                return _Err(p_Cmd, ErrMalformed);
            }
            double hz = _AngleAt(_H, p_Now), v = _AngleAt(_V, p_Now);
            bool hasV = false, hasHz = false;
            for (int i = 1; i < p_T.Length; i++)
            {
                int colon = p_T[i].IndexOf(':');
                double value;
                if (colon < 0)
                {
                    return _Err(p_Cmd, ErrMalformed);
                }
                string id = p_T[i].Substring(0, colon);
                if (id != "21" && id != "22" && id != "23" && id != "24")
                {
                    return _Err(p_Cmd, ErrBadAxis);
                }
                if (!double.TryParse(p_T[i].Substring(colon + 1).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    || double.IsNaN(value) || double.IsInfinity(value))
                {
                    return _Err(p_Cmd, ErrMalformed);
                }
                bool isHz = id == "21" || id == "23";
                double target = (p_Cmd == "pr" ? (isHz ? _AngleAt(_H, p_Now) : _AngleAt(_V, p_Now)) : 0.0) + value;
                if (isHz)
                {
                    hz = target;
                    hasHz = true;
                }
                else
                {
                    v = target;
                    hasV = true;
                }
            }
            bool vOut = hasV && (v < VMin || v > VMax);
            if (vOut && !(hasHz && p_Cmd == "pa"))
            {
                return _Err(p_Cmd, ErrVOutOfRange);
            }
            int seq = ++_MoveSeq;
            _Halt(_H, p_Now);
            _Halt(_V, p_Now);
            _H.Positioning = true;
            _V.Positioning = !vOut;
            _H.Target = _Norm(hz);
            _V.Target = _Norm(v);
            // The move ends after a fixed MoveMs, whatever the angle to cover. Until then both
            // angles read as before the move, and then _FinishMove sets them to the targets at
            // once. Real motors instead turn over time and need longer for larger angles.
            p_After = () => Task.Delay(MoveMs).ContinueWith(_ => _FinishMove(p_Session, seq));
            return vOut ? _Err(p_Cmd, ErrVOutOfRange) : p_Cmd + ": !";
        }

        private void _FinishMove(Session p_Session, int p_Seq)
        {
            List<string> events = new List<string>();
            lock (_Lock)
            {
                if (p_Seq != _MoveSeq)
                {
                    return;     // a newer pa/pr took over
                }
                long now = Stopwatch.GetTimestamp();
                foreach (Axis a in new[] { _H, _V })
                {
                    if (a.Positioning)
                    {
                        a.Positioning = false;
                        a.Angle = a.Target;
                        a.T0 = now;
                        events.Add(a == _H ? "EvPos: H !" : "EvPos: V !");
                    }
                }
            }
            foreach (string e in events)
            {
                _SendEvent(p_Session, e);
            }
        }

        #endregion

        #region state

        private string _Get(int p_Id)
        {
            string v;
            switch (p_Id)
            {
                case 101:
                    return _Values[102];
                case 103:
                    return _Values.TryGetValue(103, out v) ? v : (2407 + 5 * int.Parse(_Values[102], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
                default:
                    return _Values.TryGetValue(p_Id, out v) ? v : null;
            }
        }

        /// <summary>Stores a value as given: int, real (',' becomes '.') or #string. Returns 0 or an error code.</summary>
        private int _Set(int p_Id, string p_Value)
        {
            string text = p_Value.Trim();
            if (!text.StartsWith("#"))
            {
                text = text.Replace(',', '.');
                int i;
                double d;
                if (_ParseInt(text, out i))
                {
                    text = i.ToString(CultureInfo.InvariantCulture);
                }
                else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    text = text.Contains('.') ? text : _F(d);
                }
                else
                {
                    return ErrMalformed;
                }
                if (p_Id == 8 && !text.Contains('.'))
                {
                    text = _F(double.Parse(text, CultureInfo.InvariantCulture));   // operating hours: always a real
                }
            }
            if (p_Id == 101 || p_Id == 102)
            {
                // WlanChn (101) appends "_Chn" + channel to the ESSID, WlanChannel (102) removes it.
                int channel;
                if (!_ParseInt(text, out channel))
                {
                    return ErrMalformed;
                }
                string essid = Regex.Replace(_Values[105], "_Chn[0-9]{3}$", "");
                _Values[105] = p_Id == 101 ? essid + "_Chn" + channel.ToString("000", CultureInfo.InvariantCulture) : essid;
                _Values[102] = text;
                _Values.Remove(103);    // the frequency follows the new channel
                return 0;
            }
            _Values[p_Id] = text;
            return 0;
        }

        private static bool _ParseInt(string p_Text, out int p_Value)
        {
            return int.TryParse(p_Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out p_Value);
        }

        private int _IState()
        {
            return _LevelDisabled ? 5 : 1;
        }

        private string _Angles(long p_Now)
        {
            string hz = _F(_AngleAt(_H, p_Now)), v = _F(_AngleAt(_V, p_Now));
            return "21:" + hz + " 22:" + v + " 23:" + hz + " 24:" + v;
        }

        private static bool _Moving(Axis p_Axis)
        {
            return p_Axis.Continuous || p_Axis.Positioning;
        }

        private double _AngleNow(Axis p_Axis)
        {
            return _AngleAt(p_Axis, Stopwatch.GetTimestamp());
        }

        private static double _AngleAt(Axis p_Axis, long p_Now)
        {
            if (!p_Axis.Continuous)
            {
                return p_Axis.Angle;
            }
            // Continuous motion here is linear in time from T0, at the set percentage of MaxSpeed.
            // It starts and stops instantly with no acceleration or deceleration, which a motor
            // driving a real axis cannot do.
            double seconds = (p_Now - p_Axis.T0) / (double)Stopwatch.Frequency;
            return _Norm(p_Axis.Angle + p_Axis.Direction * p_Axis.Velocity / 100.0 * MaxSpeed * seconds);
        }

        /// <summary>Stops the axis where it is now (continuous motion and a pa/pr move alike).</summary>
        private static void _Halt(Axis p_Axis, long p_Now)
        {
            p_Axis.Angle = _AngleAt(p_Axis, p_Now);
            p_Axis.T0 = p_Now;
            p_Axis.Continuous = false;
            p_Axis.Positioning = false;
        }

        private static double _Norm(double p_Angle)
        {
            double a = p_Angle % TwoPi;
            return a < 0 ? a + TwoPi : a;
        }

        /// <summary>
        /// Distance from the device at (0, 0, height) along (Hz, V) to the first wall, floor or
        /// ceiling of the room, which is centred horizontally on the device. Hz = 0 points along the width.
        /// </summary>
        private double _Distance(double p_Hz, double p_V)
        {
            double[] dir = { Math.Sin(p_V) * Math.Cos(p_Hz), Math.Sin(p_V) * Math.Sin(p_Hz), Math.Cos(p_V) };
            double[] plus = { _Options.RoomWidth / 2, _Options.RoomDepth / 2, _Options.RoomHeight - _Options.DeviceHeight };
            double[] minus = { _Options.RoomWidth / 2, _Options.RoomDepth / 2, _Options.DeviceHeight };
            double t = double.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (dir[i] > 1e-12)
                {
                    t = Math.Min(t, plus[i] / dir[i]);
                }
                else if (dir[i] < -1e-12)
                {
                    t = Math.Min(t, minus[i] / -dir[i]);
                }
            }
            return t;
        }

        /// <summary>A real as the device writes it: invariant, round-trip precision, always with a '.'.</summary>
        private static string _F(double p_Value)
        {
            string s = p_Value.ToString("R", CultureInfo.InvariantCulture);
            if (s.Contains('.') || double.IsNaN(p_Value) || double.IsInfinity(p_Value))
            {
                return s;
            }
            int e = s.IndexOf('E');
            return e < 0 ? s + ".0" : s.Substring(0, e) + ".0" + s.Substring(e);
        }

        /// <summary>Width and height from the JPEG's start-of-frame segment.</summary>
        private static void _JpegSize(byte[] p_Jpeg, out int p_Width, out int p_Height)
        {
            int i = 2;
            while (i + 9 < p_Jpeg.Length && p_Jpeg[i] == 0xFF)
            {
                byte marker = p_Jpeg[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    p_Height = (p_Jpeg[i + 5] << 8) | p_Jpeg[i + 6];
                    p_Width = (p_Jpeg[i + 7] << 8) | p_Jpeg[i + 8];
                    return;
                }
                i += 2 + ((p_Jpeg[i + 2] << 8) | p_Jpeg[i + 3]);
            }
            throw new InvalidDataException("placeholder.jpg: no JPEG frame header found");
        }

        #endregion
    }
}
