using System;
using System.Net.Sockets;
using System.Threading;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.Configuration;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.Exceptions;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Logging;

namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Diese Klasse realisiert die Implementierung der Systemschnittstelle
    /// der Basisstation [SBL].
    /// </summary>
    internal class CSensorImplementation : SubsystemImplementation
    {
        /// <summary>Protokollstapel</summary>
        private static readonly ILog _Logger = LogManager.GetLogger("SystemInterface");

        /// <summary>Verbindungsobjekt zur Basisstation</summary>
        private CConnector _Connector;
        /// <summary>Kommunikationskanal für den Befehlsverkehr zur Basisstation</summary>
        private string _CommandChannel;
        /// <summary>Kommunikationskanal für die Ereignisse der Basisstation</summary>
        private string _EventChannel;
        /// <summary>Befehlsinterpreter</summary>
        private CCommandInterpreter _CommandInterpreter;
        /// <summary>Ereignisinterpreter</summary>
        private CEventInterpreter _EventInterpreter;
        /// <summary>UDP Client für Livebilder</summary>
        private CUdpSender _UdpClient;
        /// <summary>Periode für Livebilder (ms)</summary>
        private int _ImagePeriodMs = 0;
        /// <summary>Thread für die Ereignisverarbeitung (Neuzustandsverfolgung der State Machine)</summary>
        private IWorkItemQueue _EventQueue;
        /// <summary>Thread für die Erhebung von Statusinformationen des Sensor</summary>
        private SensorDataMonitor _DataMonitor;
        /// <summary>Fehlercode, welcher vom Sensor übermittelt wurde</summary>
        private int _LastError = 0; // 0 means no error

        #region Public properties

        /// <summary>
        /// Liefert eine Referenz auf das Verbindungsobjekt zur Basisstation.
        /// </summary>
        public CConnector Connector
        {
            get
            {
                return _Connector;
            }
        }

        public ILog Logger
        {
            get
            {
                return _Logger;
            }
        }

        /// <summary>
        /// Liefert eine Referenz auf den Befehlsinterpreter
        /// </summary>
        internal CCommandInterpreter CommandInterpreter 
        {
            get
            {
                return _CommandInterpreter;
            }
        }

        /// <summary>
        /// Liefert eine Referenz auf den Ereignisinterpreter
        /// </summary>
        internal CEventInterpreter EventInterpreter
        {
            get
            {
                return _EventInterpreter;
            }
        }

        /// <summary>
        /// Liefert den Zugriff auf den Kommunikationskanal für den Befehlsverkehr 
        /// zwischen dem USP und der Station.
        /// </summary>
        public String CommandChannel
        {
            get
            {
                    return _CommandChannel;
            }
            set
            {
                    _CommandChannel = value;
            }
        }

        /// <summary>
        /// Liefert den Zugriff auf den Kommunikationskanal für die
        /// Ereignisse der Station.
        /// </summary>
        public String EventChannel
        {
            get
            {
                    return _EventChannel;
            }
            set
            {
                    _EventChannel = value;
            }
        }

        /// <summary>
        /// Liefert den Zugriff auf die Periode für Livebilder (ms).
        /// </summary>
        public int ImagePeriod
        {
            get
            {
                return _ImagePeriodMs;
            }
            set
            {
                _ImagePeriodMs = value;
            }
        }

        /// <summary>
        /// Zeit in Sekunden, für welche auf ein TCP Ereignis gewartet wird.
        /// </summary>
        public int TcpTimeout
        {
            get
            {
                return SystemSettings.TcpTimeout;
            }
        }

        /// <summary>
        /// Zeitlimit für eine polare Messung (LD5+).
        /// </summary>
        public int Ld5PlusMeasurePolarTimeout
        {
            get
            {
                return SystemSettings.Ld5PlusMeasurePolarTimeout;
            }
        }

        /// <summary>
        /// Zeitlimit für eine schnelle polare Messung (LD5+).
        /// </summary>
        public int Ld5PlusMeasurePolarSpeedTimeout
        {
            get
            {
                return SystemSettings.Ld5PlusMeasurePolarSpeedTimeout;
            }
        }

        public bool SensorInitEnabled
        {
            get
            {
                return SystemSettings.SensorInitEnabled;
            }
        }

        /// <summary>
        /// Liefert den Gerätetyp aus den Sensordaten.
        /// </summary>
        internal EDeviceType DeviceType
        {
            get
            {
                // The cast requires the interface to be a SensorInterface, otherwise an
                // InvalidCastException is thrown.
                SensorInterface si = (SensorInterface)GetInterface();
                return si.SensorData.DeviceType;
            }
        }

        #endregion

        #region Constructuion, Destruction

        public CSensorImplementation(Subsystem p_Interface)
            : base(p_Interface)
        { 
        }

        public override void InitInstance()
        {
            // Both channel names are derived from the peer ID. For example, the ID "A" gives
            // "A.CommandChannel" and "A.EventChannel".
            _CommandChannel = SystemSettings.PeerID + ".CommandChannel";
            _EventChannel = SystemSettings.PeerID + ".EventChannel";
            _Connector = new CConnector();
            _CommandInterpreter = new CCommandInterpreter(Logger, CommandChannel, _Connector, null);
            _EventInterpreter = new CEventInterpreter(_Connector, Logger);
            // The subscription happens before the state machine and the queue exist. Events are
            // not expected until the channels are connected, because _ExecuteEvent needs both.
            _EventInterpreter.EventReceived += OnEventReceived;
            _StateMachineEngine = new CSensorStateMachineEngine(this);
            // No sender exists until StartUdpClient is called.
            _UdpClient = null;
            _EventQueue = new WorkItemQueue("Sensor.Implementation", OnEventExecutionError, Logger);
            // The base initialisation runs only after the state machine engine and the queue are
            // assigned, because the base class may use them.
            base.InitInstance();
            Logger.Debug("created " + GetContextID());
        }

        public override void ExitInstance()
        {
            // The polling thread is stopped first, because it uses this instance while the queue
            // and channels are torn down below.
            StopDataMonitoring();
            // The interpreter is unhooked before the event queue is shut down, so a late device
            // event cannot reach a null _EventQueue, and the interpreter keeps no reference to
            // this instance.
            _EventInterpreter.EventReceived -= OnEventReceived;
            _EventQueue.Shutdown();
            _EventQueue = null;
            _CommandChannel = String.Empty;
            _EventChannel = String.Empty;
            _EventInterpreter = null;
            _CommandInterpreter = null;
            // The live image sender is stopped before the image mode is reset, so the sensor data
            // never shows "disabled" while frames are still being sent.
            StopUdpClient();
            UpdateImageMode(ImageMode.LiveImageDisabled);            
            // The connector is disposed last among the channels, after every user of it has been
            // released. The base cleanup then runs on the reduced state.
            _Connector.Dispose();
            _Connector = null;
            base.ExitInstance();
            Logger.Debug("deleted " + GetContextID());
        }

        #endregion

        /// <summary>
        /// Creates and starts the user datagram protocol client
        /// </summary>
        public void StartUdpClient()
        {
            // Calls are idempotent while a sender exists. A new ImagePeriod takes effect only
            // after StopUdpClient followed by StartUdpClient.
            if (_UdpClient == null)
            {
                SensorInterface ss = (SensorInterface)GetInterface();
                // The cast throws InvalidCastException if the action registered under this id is
                // not a CActionConnectCommandChannel. Its SensorIp must already be set by a
                // connect.
                CActionConnectCommandChannel ac = (CActionConnectCommandChannel)GetAction((uint)EActionIdentifiers.ConnectCommandChannel);
                int port = SystemSettings.UdpCmdPort;
                int timeout = SystemSettings.UdpTimeout;
                _UdpClient = new CUdpSender(GetContextID() + ".UdpSender", _Logger, ss.LiveImage, ac.SensorIp, port, ImagePeriod, timeout);
                // The handler is attached before Start, so a failure right at startup is still
                // reported.
                _UdpClient.UnexpectedTerminate += OnUnexpectedTerminate;
                _UdpClient.Start();
            }
        }

        /// <summary>
        /// Stops the user datagram protocol client
        /// </summary>
        public void StopUdpClient()
        {
            if (_UdpClient != null)
            {
                try
                {
                    _UdpClient.Terminate();
                }
                catch (Exception ex)
                {
                    _Logger.Error("error when stopping live image UDP client!", ex);
                }
                finally
                {
                    // Running this in finally detaches the handler and clears the field even if
                    // Terminate throws, so StartUdpClient can create a new sender afterwards.
                    _UdpClient.UnexpectedTerminate -= OnUnexpectedTerminate;
                    _UdpClient = null;
                }
            }
        }

        /// <summary>
        /// Merkt sich das die Pegelsetzung betreffendes SyncObj
        /// </summary>
        /// <param name="p_Command">Der übergebene Auftrag für die Sensorschnittstelle.</param>
        internal void RetainLevelChangedSyncObj(CCommandSensor p_Command)
        {
            // The sync object replaces any earlier one held by the state machine engine. Only the
            // most recent level command can be signalled.
            CSensorStateMachineEngine sme = (CSensorStateMachineEngine)GetStateMachineEngine();
            sme.LevelChangedSyncObj = p_Command.GetClientSyncObj();
        }

        /// <summary>
        /// Sichert die für einen Kalibrierungsbefehl an den Sensor
        /// übergebenen Synchronisationsobjekte.
        /// </summary>
        /// <param name="p_Command">Der übergebene Auftrag für die Sensorschnittstelle.</param>
        internal void RetainCalibrationSyncObj(CCommandSensor p_Command)
        {
            CSensorStateMachineEngine sme = (CSensorStateMachineEngine)GetStateMachineEngine();
            sme.CalibrationSyncObj = p_Command.GetClientSyncObj();
        }

        /// <summary>
        /// Sichert die für einen Motorstopbefehl an den Sensor
        /// übergebenen Synchronisationsobjekte.
        /// </summary>
        /// <param name="p_Axis">Horizontalachse, Vertikalachse, beide Achsen</param>
        /// <param name="p_Command">Der übergebene Auftrag für die Sensorschnittstelle.</param>
        internal void RetainStopSyncObj(PositioningAxis p_Axis, CommandPositionStop p_Command)
        {
            CSensorStateMachineEngine sme = (CSensorStateMachineEngine)_StateMachineEngine;
            SyncObject syncobj = p_Command.GetClientSyncObj();
            // With no default branch, any other axis value stores no sync object.
            switch (p_Axis)
            {
                case PositioningAxis.Horizontal: sme.StopHSyncObj = syncobj; break;
                case PositioningAxis.Vertical: sme.StopVSyncObj = syncobj; break;
                case PositioningAxis.Both: sme.StopBSyncObj = syncobj; break;
            }
        }

        /// <summary>
        /// Prüft, ob es den UDP Client bereits gibt.
        /// </summary>
        /// <returns>Wahr, wenn UDP instaziert ist</returns>
        internal bool IsUdpClientRunning()
        {
            return (_UdpClient != null);
        }

        internal bool IsAxisInState(AxisState p_State)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            // True if at least one axis is in the state. The two-argument overload with Both
            // requires both axes to be in it.
            return ((si.SensorData.AxisData(PositioningAxis.Horizontal).State == p_State) ||
                    (si.SensorData.AxisData(PositioningAxis.Vertical).State == p_State));
        }

        internal bool IsAxisInState(PositioningAxis p_Axis, AxisState p_State)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            bool bRetVal = false;
            // A PositioningAxis value outside the three handled cases returns false.
            switch (p_Axis)
            {
                case PositioningAxis.Horizontal:
                case PositioningAxis.Vertical:
                    bRetVal = (si.SensorData.AxisData(p_Axis).State == p_State); 
                    break;
                case PositioningAxis.Both:
                    // Both axes must match here, unlike the single-argument overload, which needs
                    // only one.
                    bRetVal = ((si.SensorData.AxisData(PositioningAxis.Horizontal).State == p_State) &&
                               (si.SensorData.AxisData(PositioningAxis.Vertical).State == p_State)); 
                    break;
            }
            return bRetVal;
        }


        /// <summary>
        /// The result is 0, 1 or 2. For example, with the horizontal axis moving and the vertical
        /// axis stopped, asking about the moving state gives 1.
        /// </summary>
        internal int GetAxesInState(AxisState p_State)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            int iRetVal = 0;
            if (si.SensorData.AxisData(PositioningAxis.Horizontal).State == p_State)
            {
                iRetVal++;
            }
            if (si.SensorData.AxisData(PositioningAxis.Vertical).State == p_State)
            {
                iRetVal++;
            }
            return iRetVal;
        }

        /// <summary>
        /// Starten der Kommunikationsüberwachung.
        /// </summary>
        internal void StartChannelMonitoring()
        {
            if (!_Connector.IsMonitoring)
            {
                // The handler is attached before monitoring starts, so a close that happens
                // immediately is not lost.
                _Connector.ConnectionClosed += OnConnectionClosed;
                _Connector.MonitorConnections();
            }
        }

        /// <summary>
        /// Stoppen der Kommunikationsüberwachung.
        /// </summary>
        internal void StopChannelMonitoring()
        {
            if (_Connector.IsMonitoring)
            {
                // Monitoring is stopped before the handler is detached, so no close event arrives
                // halfway through.
                _Connector.UnmonitorConnections();
                _Connector.ConnectionClosed -= OnConnectionClosed;
            }
        }

        /// <summary>
        /// Starten der Statuserhebung
        /// </summary>
        internal void StartDataMonitoring()
        {
            // Repeated calls do nothing while a monitor exists, so at most one polling thread
            // runs.
            if (_DataMonitor == null)
            {
                int interval;
                // The polling interval depends on the device type already stored in the sensor
                // data. UpdateDeviceType therefore has to run before this call, or the 3DD
                // interval is used.
                if (DeviceType == EDeviceType.DistoLd5Plus)
                {
                    interval = SystemSettings.GetDataIntervalLD5Plus;
                }
                else
                {
                    interval = SystemSettings.GetDataInterval3DD;                
                }                
                // A negative interval turns status polling off, and _DataMonitor stays null. Zero
                // still starts the monitor.
                if (interval >= 0)
                {
                    _DataMonitor = new SensorDataMonitor(GetContextID() + ".DataMonitor", this, interval);
                    _DataMonitor.Start();
                }
            }
        }

        /// <summary>
        /// Stoppen der Statuserhebung
        /// </summary>
        internal void StopDataMonitoring()
        {
            if (_DataMonitor != null)
            {
                _DataMonitor.Terminate();
                _DataMonitor = null;
            }
        }

        /// <summary>
        /// Setzt die aktuellen Winkelwerte und den Zustand der Neigungsplattform.
        /// </summary>
        /// <param name="p_Direction">Winkelwerte</param>
        internal void UpdateAngles(SensorDirection p_Direction)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            // Both axes are written one after the other without a lock, so a reader may briefly
            // see a new horizontal value next to an old vertical one.
            si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Horizontal).Angle = p_Direction.Hz;
            si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Horizontal).NiAngle = p_Direction.NiHz;
            si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Vertical).Angle = p_Direction.V;
            si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Vertical).NiAngle = p_Direction.NiV;
            // Only Disabled maps to a disabled level mode. Every other compensator value,
            // including unknown ones, counts as enabled.
            InclinationPlaneState state = (InclinationPlaneState)p_Direction.CompensatorState;
            if (state == InclinationPlaneState.Disabled)
            {
                UpdateLevelMode(LevelMode.Disabled);
            }
            else
            {
                UpdateLevelMode(LevelMode.Enabled);
            }
        }

        /// <summary>
        /// Sets the current image mode on the accessible sensor data.
        /// </summary>
        /// <param name="p_ImageMode">current image mode (enabled/disabled)</param>
        internal void UpdateImageMode(ImageMode p_ImageMode)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            si.AccessibleSensorData.ImageMode = p_ImageMode;
        }

        /// <summary>
        /// Sets the current level mode on the accessible sensor data.
        /// </summary>
        /// <param name="p_LevelMode">current level mode (enabled/disabled)</param>
        internal void UpdateLevelMode(LevelMode p_LevelMode)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            si.AccessibleSensorData.LevelMode = p_LevelMode;
        }

        /// <summary>
        /// Sets the level sensitivity on the accessible sensor data.
        /// </summary>
        /// <param name="p_SensitivityMode">current tilt sensor sensitivity mode</param>
        internal void UpdateTiltSensitivityMode(TiltSensorMode p_SensitivityMode)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            si.AccessibleSensorData.LevelSensitivity = p_SensitivityMode;
        }

        /// <summary>
        /// Sets the current laser mode on the accessible sensor data.
        /// </summary>
        /// <param name="p_LaserMode">current laser mode</param>
        internal void UpdateLaserMode(LaserMode p_LaserMode)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            si.AccessibleSensorData.LaserMode = p_LaserMode;
        }

        /// <summary>
        /// Sets the sensor serial number on the accessible sensor data.
        /// (only needed for internet communication)
        /// </summary>
        /// <param name="p_SerialNumber">sensor serial number number</param>
        internal void UpdateSerialNumber(int p_SerialNumber)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            si.AccessibleSensorData.SerialNumber = p_SerialNumber;
        }

        /// <summary>
        /// Sets the device type on the accessible sensor data.
        /// </summary>
        /// <param name="p_Code">device code</param>
        internal EDeviceType UpdateDeviceType(string p_Code)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            EDeviceType type;
            // This is a prefix match, so any code that begins with "LD5+" counts as that device.
            // "3DDisto" must match exactly. Any other code, including an empty one, becomes
            // UnknownDevice, and that result is still written to the sensor data.
            if (p_Code.StartsWith("LD5+"))
            {
                type = EDeviceType.DistoLd5Plus;
            }
            else if (p_Code == "3DDisto")
            {
                type = EDeviceType.Disto3D;
            }
            else
            {
                type = EDeviceType.UnknownDevice;
            }
            si.AccessibleSensorData.DeviceType = type;
            return type;
        }

        /// <summary>
        /// Sets the pin status on the accessible sensor data.
        /// </summary>
        /// <param name="p_Status">enabled (0) or disabled (1)</param>
        internal void UpdatePinStatus(int p_Status)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            si.AccessibleSensorData.PinState = p_Status;
        }

        /// <summary>
        /// Setzt die aktuellen Fehler per Ereignis auf die Accessible Sensordaten.
        /// </summary>
        /// <param name="p_Event">Ereignis</param>
        internal void UpdateSystemMessage(SensorEventSystemMessage p_Event)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            // MessageSet decides whether the error or warning is added or removed. MessageType
            // then decides which of the two sets is changed.
            if (p_Event.MessageSet)
            {
                if (p_Event.MessageType == ESystemMessage.Error)
                {
                    si.AccessibleSensorData.Set(p_Event.GetSystemError());
                }
                else
                {
                    si.AccessibleSensorData.Set(p_Event.GetSystemWarning());
                }
            }
            else
            {
                if (p_Event.MessageType == ESystemMessage.Error)
                {
                    si.AccessibleSensorData.Clear(p_Event.GetSystemError());
                }
                else
                {
                    si.AccessibleSensorData.Clear(p_Event.GetSystemWarning());
                }
            }
            // The current state machine state is copied into the event before it is queued. The
            // worker thread runs later and then reports the state as it was when the event
            // arrived.
            p_Event.CurrentState = si.SensorData.State;
            // Notification goes through the worker queue and does not block the caller. Exceptions
            // in the handler reach only OnEventExecutionError.
            _EventQueue.QueueWorkItem("SystemMessageReceived", OnExecuteSystemMessageEvent, p_Event);
        }

        /// <summary>
        /// Sets the current system warnings on the accessible sensor data.
        /// Used only during upgrade (within connection constructor)      
        /// </summary>
        /// <param name="p_Warnings">current system warnings</param>
        internal void UpdateSystemWarnings(ushort p_Warnings)
        {
            SensorInterface si = (SensorInterface)GetInterface();
            // The whole warning mask is stored first, so the sensor data already holds every
            // warning before any of the queued notifications runs.
            si.AccessibleSensorData.SetWarnings(p_Warnings);
            // Only bits 0 to 15 are checked, which matches the width of the ushort. Each set bit
            // queues its own warning event, using the bit index as the message number. For
            // example, 0x0005 sets bits 0 and 2, so it queues two warning events, numbered 0 and
            // 2.
            for (int i = 0; i < 16; ++i)
            {
                ushort mask = (ushort)(1 << i);
                if ((mask & p_Warnings) == mask)
                {
                    SensorEventSystemMessage warning = new SensorEventSystemMessage(ESystemMessage.Warning, i, true, si.SensorData.State);
                    _EventQueue.QueueWorkItem("SystemMessageReceived", OnExecuteSystemMessageEvent, warning);
                }
            }
        }

        /// <summary>
        /// Setzt den aktuellen Zustand der Neigungsplattform
        /// </summary>
        /// <param name="p_Event">Ereignis</param>
        internal void UpdateInclinationPlaneState(SensorEventInclinationPlaneChanged p_Event)
        {   
            SensorInterface si = (SensorInterface)GetInterface();
            si.AccessibleSensorData.InclinationPlaneState = p_Event.State;
            p_Event.CurrentState = si.SensorData.State;
            _EventQueue.QueueWorkItem("InclinationLevelChanged", OnExecuteInclinationPlaneChangedEvent, p_Event);
        }
       
        /// <summary>
        /// Setzt den aktuellen Batteriezustand und löst ggf. das Ereignis aus.
        /// </summary>
        /// <param name="p_SensorBatteryState">Der aktuelle Zustand der Sensorbatterie.</param>
        /// <param name="p_Event">Das Ereignis.</param>
        internal void UpdateBatteryState(SensorBatteryState p_SensorBatteryState, SensorEventBatteryStateChanged p_Event)
        {
            SensorInterface si = (SensorInterface)GetInterface();

            si.AccessibleSensorData.BatteryState = p_SensorBatteryState;

            // With a null event only the stored battery state changes and no notification is
            // queued.
            if (p_Event != null)
            {
                p_Event.CurrentState = si.SensorData.State;
                _EventQueue.QueueWorkItem("BatteryStateChanged", OnExecuteBatteryStateChangedEvent, p_Event);
            }
        }

        /// <summary>
        /// Setzt den aktuellen Zustand einer Achse
        /// </summary>
        /// <param name="p_Axis">Welle (Horizontal, Vertikal oder beide)</param>
        /// <param name="p_State">Der Zustand der Achse.</param>
        internal void UpdateAxisState(PositioningAxis p_Axis, AxisState p_State)
        {
            SensorInterface si = (SensorInterface)GetInterface();

            _Logger.Debug(string.Format("set state of {0} axis to {1}", p_Axis, p_State));

            // Both writes the same value to each axis. Any other value changes nothing, but the
            // debug log entry is still written.
            switch (p_Axis)
            {
                case PositioningAxis.Horizontal:
                case PositioningAxis.Vertical:
                    si.AccessibleSensorData.AccessibleAxisData(p_Axis).State = p_State;
                    break;
                case PositioningAxis.Both:
                    si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Horizontal).State = p_State;
                    si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Vertical).State = p_State;
                    break;
            }
        }

        /// <summary>
        /// Setzt die aktuelle Drehgeschwindigkeit einer Achse
        /// </summary>
        /// <param name="p_Axis">Welle (Horizontal, Vertikal oder beide)</param>
        /// <param name="p_Velocity">Die Drehgeschwindigkeit der Achse.</param>
        internal void UpdateAxisVelocity(PositioningAxis p_Axis, int p_Velocity)
        {
            SensorInterface si = (SensorInterface)GetInterface();

            _Logger.Debug(string.Format("set velocity of {0} axis to {1}", p_Axis, p_Velocity));

            // Both writes the same velocity to each axis. Any other value changes nothing, but the
            // debug log entry is still written.
            switch (p_Axis)
            {
                case PositioningAxis.Horizontal:
                case PositioningAxis.Vertical:
                    si.AccessibleSensorData.AccessibleAxisData(p_Axis).Velocity = p_Velocity;
                    break;
                case PositioningAxis.Both:
                    si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Horizontal).Velocity = p_Velocity;
                    si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Vertical).Velocity = p_Velocity;
                    break;
            }
        }

        /// <summary>
        /// Setzt die aktuelle Drehrichtung einer Achse
        /// </summary>
        /// <param name="p_Axis">Welle (Horizontal, Vertikal oder beide)</param>
        /// <param name="p_Direction">Die Drehrichtung der Achse.</param>
        internal void UpdateAxisDirection(PositioningAxis p_Axis, PositioningDirection p_Direction)
        {
            SensorInterface si = (SensorInterface)GetInterface();

            _Logger.Debug(string.Format("set direction of {0} axis to {1}", p_Axis, p_Direction));

            // Both writes the same direction to each axis. Any other value changes nothing, but
            // the debug log entry is still written.
            switch (p_Axis)
            {
                case PositioningAxis.Horizontal:
                case PositioningAxis.Vertical:
                    si.AccessibleSensorData.AccessibleAxisData(p_Axis).Direction = p_Direction;
                    break;
                case PositioningAxis.Both:
                    si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Horizontal).Direction = p_Direction;
                    si.AccessibleSensorData.AccessibleAxisData(PositioningAxis.Vertical).Direction = p_Direction;
                    break;
            }
        }

        /// <summary>
        /// Der callback, der beim Empfang eines Ereignisses zum Zwecke der 
        /// Reaktion darauf aufgerufen wird.
        /// </summary>
        /// <param name="p_Sender">Der Ersteller des Ereignisses.</param>
        /// <param name="p_Event">Das Ereignis.</param>
        /// <returns>Tatsächliche Verarbeitung des Ereignisses.</returns>
        private bool OnEventReceived(CEventInterpreter p_Sender, ISensorEvent p_Event)
        {            
            bool bRetVal = false;
            try
            {
                // The event is handed on here, and any exception is turned into a cleanup command
                // instead of reaching the interpreter's thread. The return value tells the
                // interpreter whether dispatch succeeded.
                _ExecuteEvent(p_Event);
                bRetVal = true;
            }
            catch (Exception ex)
            {             
                _Logger.Error("error in OnEventReceived callback!", ex);
                // Failures are queued as a cleanup stop rather than handled inline, so the state
                // machine deals with them in order with other commands.
                AddCommand(new CCommandCleanupStop(this, ex), EAsyncCallQueue.QueueNormal);
            }
            return bRetVal;
        }

        /// <summary>
        /// Callback für das Ereignis, daß die Verbindung geschlossen wurde.
        /// </summary>
        /// <param name="p_ConnectionManager">Der Verbindungsmanager.</param>
        /// <param name="p_Connection">Name der Verbindung</param>
        private bool OnConnectionClosed(IConnectionManager p_ConnectionManager, String p_Connection)
        {
            try
            {
                _Logger.Warn("connection " + p_Connection + " has been closed!");
                // Lost connections are passed to the state machine as a command in the normal
                // queue, after commands that are already waiting.
                AddCommand(new CCommandDeviceConnectionLost(this), EAsyncCallQueue.QueueNormal);
            }
            catch (Exception ex)
            {
                _Logger.Error("error in OnConnectionClosed callback!", ex);
                AddCommand(new CCommandCleanupStop(this, ex), EAsyncCallQueue.QueueNormal);
            }
            // This always returns false, whether or not the connection-lost command was queued.
            return false;
        }

        /// <summary>
        /// Callback for udp communication (for live image)
        /// </summary>
        /// <param name="p_Sender">the object which fires this event</param>
        private void OnUnexpectedTerminate(CUdpSender p_Sender, Exception p_Exception)
        {
            _Logger.Warn("UDP live image client terminated unexpectedly!", p_Exception);
            // An unexpected end of the live image sender is treated like an error and triggers a
            // cleanup stop. The sender field itself is not cleared here.
            AddCommand(new CCommandCleanupStop(this, p_Exception), EAsyncCallQueue.QueueNormal);
        }    

        /// <summary>
        /// Zustellung der Ereignisse vom Sensor an die Schnittstelle.
        /// </summary>
        /// <param name="p_Event">Ereignis vom Sensor</param>
        private void _ExecuteEvent(ISensorEvent p_Event)
        {          
            // A null event is only logged and is still reported as processed by OnEventReceived.
            if (p_Event != null)
            {
                _Logger.Debug(string.Format("passing event: {0} to async interface of {1} subsystem", p_Event.EventType, GetContextID()));
                switch (p_Event.EventType)
                {
                    // Events that change state go through the state machine command queue. Key
                    // presses and polar measurements go straight to the worker queue because they
                    // change no state here.
                    case EEvent.MotorStopped:
                        AddCommand(new CCommandMotorStopped(this, (SensorEventMotorStopped)p_Event), EAsyncCallQueue.QueueNormal);
                        break;
                    case EEvent.BatteryStateChanged:
                        AddCommand(new CCommandBatteryStateChanged(this, (SensorEventBatteryStateChanged)p_Event), EAsyncCallQueue.QueueNormal);
                        break;
                    case EEvent.RemoteControlKeyPressed:
                        _EventQueue.QueueWorkItem("RemoteControlKeyPressed", OnExecuteRemoteControlKeyPressedEvent, p_Event);
                        break;
                    case EEvent.InclinationPlaneChanged:
                        AddCommand(new CCommandInclinationPlaneChanged(this, (SensorEventInclinationPlaneChanged)p_Event), EAsyncCallQueue.QueueNormal);
                        break;
                    case EEvent.Calibration:
                        AddCommand(new CCommandCalibrationFinished(this, (SensorEventCalibration)p_Event), EAsyncCallQueue.QueueNormal);
                        break;
                    case EEvent.SystemMessage:
                        AddCommand(new CCommandSystemMessageReceived(this, (SensorEventSystemMessage)p_Event), EAsyncCallQueue.QueueNormal);
                        break;
                    case EEvent.MeasurePolar:
                        _EventQueue.QueueWorkItem("MeasurePolarEvent", OnExecuteMeasurePolarEvent, p_Event);
                        break;
                    case EEvent.MeasurePolarWithImage:
                        _EventQueue.QueueWorkItem("MeasurePolarEvent", OnExecuteMeasurePolarWithImageEvent, p_Event);
                        break;
                    // Unknown event types are only logged, and no notification reaches the client.
                    default:
                        _Logger.Warn(string.Format("unprocessed event: {0}", p_Event.EventType));
                        break;
                }
            }
            else
            {
                _Logger.Warn("trying to process NULL event!");
            }
        }

        /// <summary>
        /// Method processed by worker thread.
        /// </summary>
        /// <param name="p_Event">Battery state event</param>
        private void OnExecuteBatteryStateChangedEvent(object p_Event)
        {
            ISensorEvent myEvent = (ISensorEvent)p_Event;
            SensorInterface iSensor = (SensorInterface)GetInterface();
            iSensor.NotifyBatteryStateChanged(myEvent);
        }

        /// <summary>
        /// Method processed by worker thread.
        /// </summary>
        /// <param name="p_Event">Remote control key event</param>
        private void OnExecuteRemoteControlKeyPressedEvent(object p_Event)
        {
            ISensorEvent myEvent = (ISensorEvent)p_Event;
            SensorInterface iSensor = (SensorInterface)GetInterface();
            iSensor.NotifyRemoteControlKeyPressed(myEvent);
        }

        /// <summary>
        /// Method processed by worker thread.
        /// </summary>
        /// <param name="p_Event">Measured data event</param>
        private void OnExecuteMeasurePolarEvent(object p_Event)
        {
            ISensorEvent myEvent = (ISensorEvent)p_Event;
            SensorInterface iSensor = (SensorInterface)GetInterface();
            iSensor.NotifyMeasurePolarEvent(myEvent);
        }

        /// <summary>
        /// Method processed by worker thread.
        /// </summary>
        /// <param name="p_Event">Measured data event</param>
        private void OnExecuteMeasurePolarWithImageEvent(object p_Event)
        {
            // Both measurement kinds end up in the same notification, and the event object tells
            // them apart.
            ISensorEvent myEvent = (ISensorEvent)p_Event;
            SensorInterface iSensor = (SensorInterface)GetInterface();
            iSensor.NotifyMeasurePolarEvent(myEvent);
        }

        /// <summary>
        /// Method processed by worker thread.
        /// </summary>
        /// <param name="p_Event">Inclination plane event</param>
        private void OnExecuteInclinationPlaneChangedEvent(object p_Event)
        {
            ISensorEvent myEvent = (ISensorEvent)p_Event;
            SensorInterface iSensor = (SensorInterface)GetInterface();
            iSensor.NotifyInclinationPlaneChanged(myEvent);
        }

        /// <summary>
        /// Method processed by worker thread.
        /// </summary>
        /// <param name="p_Event">System message event</param>
        private void OnExecuteSystemMessageEvent(object p_Event)
        {
            ISensorEvent myEvent = (ISensorEvent)p_Event;
            SensorInterface iSensor = (SensorInterface)GetInterface();
            iSensor.NotifySystemMessageReceived(myEvent);
        }

        /// <summary>
        /// Error handler of _EventQueue
        /// </summary>
        /// <param name="p_Name">Method processed by worker thread.</param>
        /// <param name="p_Exception">The exception which occured</param>
        private void OnEventExecutionError(String p_Name, Exception p_Exception)
        {
            // Errors are only logged. The queue continues with the next item and the client gets
            // no notice.
            _Logger.Error("failed to execute event " + p_Name, p_Exception);
        }

        /// <summary>
        /// Measured errors will be saved for retrieving it later
        /// </summary>
        /// <param name="p_Error">Error from sensor</param>
        internal void SaveLastError(int p_Error)
        {
            // A 0 never overwrites a stored error, so a later successful reply cannot hide an
            // earlier failure before GetLastError collects it.
            if (p_Error != 0)
            {
                _LastError = p_Error;
            }
        }

        /// <summary>
        /// Retrieving last saved error and clear it for next usage.
        /// </summary>
        /// <returns></returns>
        internal int GetLastError()
        {
            // This read also clears the value. A second call with no new error in between returns
            // 0, which means no error.
            int lastError = _LastError;
            _LastError = 0;
            return lastError;
        }

        internal EBrand SupportedBrand
        {
            get
            {
                return EBrand.Alrinor;
            }
        }
    }     
}
