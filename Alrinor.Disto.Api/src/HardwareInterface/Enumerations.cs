using System;
using Alrinor.Disto.Api.GeoMath;

namespace Alrinor.Disto.Api.HardwareInterface
{
    #region enums
    /// <summary>
    /// Motor axis states
    /// </summary>
    public enum AxisState
    {
        /// <summary>
        /// Default is Stopped (0).
        /// </summary>
        Stopped,
        Moving,
        Stopping
    }

    /// <summary>
    /// Sensor brands
    /// </summary>
    public enum EBrand
    {
        Alrinor,
        LaserTech,
        GeoMax
    }

    /// <summary>
    /// Sensor commands
    /// </summary>
    public enum ECommand
    {
        /// <summary>
        /// Invalid is 0, so an uninitialized ECommand reads as Invalid.
        /// </summary>
        Invalid,
        Ping,
        Pin,
        Puk,
        PowerOff,
        LaserMode,
        LevelMode,
        MeasureIncline,
        MeasureAngle,
        MeasurePolar,
        MeasurePolarSpeed,
        PositionVelocity,
        PositionDirection,
        PositionGo,
        PositionStop,
        PositionAbsolute,
        PositionRelative,
        GetFace,
        GetMotorStatus,
        ImageMode,
        ImageZoom,
        ImageBrightness,
        ImageSnap,
        GetValue,
        SetValue,
        SaveUserCalibration,
        ResetUserCalibration,
        GetTemperature,
        GetBattery
    }

    /// <summary>
    /// Data identifiers
    /// </summary>
    internal enum EDataIdentifier
    {
        /// <summary>
        /// Values are fixed only where given explicitly; in between, each member is one above the
        /// previous. For example, IpAddr = 1 gives TcpCmdPort = 2, UdpCmdPort = 4 and SetIp = 5.
        /// Adding a member inside an implicit run renumbers all the members that follow it.
        /// </summary>
        Invalid,

        IpAddr = 1,
        TcpCmdPort,
        TcpEvtPort,
        UdpCmdPort,
        SetIp,

        /// <summary>
        /// HTime = 8 runs through Equipment = 19. Values 6, 7 and 20 are not used.
        /// </summary>
        HTime = 8,
        RTime,
        Text1,
        Text2,
        SN,
        Device,
        PcbNr,
        Rev,
        SwName,
        SwVers,
        PDate,
        Equipment,

        /// <summary>
        /// Hz = 21 runs through VRaw = 26.
        /// </summary>
        Hz = 21,
        V,
        NiHz,
        NiV,
        HzRaw,
        VRaw,

        Dist = 31,
        /// <summary>
        /// Face = 40 gives MotWhile = 41 and AutoHalt = 42.
        /// </summary>
        Face = 40,
        MotWhile,
        AutoHalt,

        HzTemp = 51,
        VTemp,
        EdmTemp,
        /// <summary>
        /// BatV = 55 and BatS = 56. Value 54 is not used.
        /// </summary>
        BatV = 55,
        BatS,
        LedSe = 60,
        LedW,

        IHz = 70,
        ILen,
        ICross,
        ILRaw,
        ICRaw,
        IState,

        UblVers = 90,
        UbootVers,
        KernelVers,
        EdmVersion,

        WlanCard = 100,
        WlanChn,
        WlanChannel,
        WlanFreq,
        /// <summary>
        /// Set explicitly to 105 because WlanFreq is 103, which leaves 104 unused.
        /// </summary>
        WlanEssid = 105,

        UblVersion = 110,
        UbootVersion,
        KernelVersion,

        /// <summary>
        /// UsbKpIdle = 120 runs through UsbKpAct = 123, so WlanKpIdle = 124 follows with no gap.
        /// </summary>
        UsbKpIdle = 120,
        UsbKpInt,
        UsbKpCnt,
        UsbKpAct,

        WlanKpIdle = 124,
        WlanKpInt,
        WlanKpCnt,
        WlanKpAct,

        ImgLow = 200,
        ImgNorm,
        ImgHigh,
        ImgMega,
        ImgSvga,
        ImgUxga,

        XCh = 210,
        YCh,
        XSpot,
        YSpot,

        /// <summary>
        /// XSpot = 212 and YSpot = 213. 214 is skipped, and YICenter = 216.
        /// </summary>
        XICenter = 215,
        YICenter,

        /// <summary>
        /// HzMotStat = 521 runs through VMotRc = 524.
        /// </summary>
        HzMotStat = 521,
        VMotStat,
        HzMotRc,
        VMotRc,

        /// <summary>
        /// Puk = 600, Pin = 601, PinState = 602.
        /// </summary>
        Puk = 600,
        Pin,
        PinState,

        VIndTk = 1000,
        CollTk,
        RefT,
        VInd,
        /// <summary>
        /// VInd is 1003, which leaves 1004 unused. VRange = 1005 runs through HzOffset = 1008, and
        /// AddConst reaches 1014.
        /// </summary>
        VRange = 1005,
        Coll20,
        TiltAxis,
        HzOffset,
        PpmA = 1010,
        PpmU,
        AOffset,
        DOffset,
        AddConst,

        SwIncl = 1020,
        SwTemp,
        SwColl,
        SwTiltAxis,
        SwOffset,

        /// <summary>
        /// UsrVInd = 1033 and UsrColl = 1036. UsrTiltAxis follows implicitly as 1037.
        /// </summary>
        UsrVInd = 1033,
        UsrColl = 1036,
        UsrTiltAxis,

        /// <summary>
        /// From here on every value is explicit, so reordering these members does not change their
        /// numbers.
        /// </summary>
        TiltLTempSlope = 2002,
        TiltQTempSlope = 2004,
        TiltRefTemp = 2005,
        TiltTempCompEnabled = 2006,
        TiltXBubZero = 2007,
        TiltYBubZero = 2008,
        TiltXBigZero = 2009,
        TiltYBigZero = 2010,
        TiltHCenter = 2011,
        TiltHCenterSet = 2012,
        TiltBubExposure = 2013,
        TiltPlaneThresh = 2014,
        TiltTNormal = 2016,
        TiltTFast = 2017,
        TiltQ00 = 2020,
        TiltQ01 = 2021,
        TiltQ02 = 2022,
        TiltQ10 = 2023,
        TiltQ11 = 2024,
        TiltQ12 = 2025,
        TiltQ20 = 2026,
        TiltQ21 = 2027,
        TiltQ22 = 2028,
        TiltLightX = 2029,
        TiltLightY = 2030,
        TiltMu00 = 2031,
        TiltMu01 = 2032,
        TiltRho = 2033,

        TiltK01 = 2054,
        TiltK02 = 2055,
        TiltK03 = 2056,
        TiltK04 = 2057,
        TiltK05 = 2058,
        TiltK06 = 2059,
        TiltK07 = 2060,
        TiltK08 = 2061,
        TiltK09 = 2062,
        TiltK10 = 2063,
        TiltK11 = 2064,
        TiltK12 = 2065,
        TiltK13 = 2066,
        TiltK14 = 2067,
        TiltK15 = 2068,
        TiltK16 = 2069,
        TiltK17 = 2070,
        TiltK18 = 2071,
        TiltK19 = 2072,
        TiltK20 = 2073,
        TiltSkal = 2074,

        TiltBlockBigC = 2080,
        TiltBigCTol = 2081,
        TiltUpExposure = 2082,
        TiltBubSize20 = 2083,
        TiltBubSIzeAct = 2084,
        TiltNCal = 2085,
        TiltNDamage = 2086,
        TiltRcCounter = 2087,
        TiltBlockStart = 2088,
        TiltFQ00 = 2089,
        TiltFQ01 = 2090,
        TiltFQ02 = 2091,
        TiltFQ10 = 2092,
        TiltFQ11 = 2093,
        TiltFQ12 = 2094,
        TiltFQ20 = 2095,
        TiltFQ21 = 2096,
        TiltFQ22 = 2097,
        TiltSelfCalTol = 2098,
        TiltSelfCalMax = 2099,
        TiltSensitivityMode = 2100,

        CamGain = 3000,
        CamExp = 3001,
        CamRelR = 3002,
        CamRelG1 = 3003,
        CamRelG2 = 3004,
        CamRelB = 3005,
        CamLasXTk = 3006,
        CamLasYTk = 3007,
        CamRefTemp = 3008,
        CamLasX = 3010,
        CamLasY = 3011,
        UsrCamLasX = 3012,
        UsrCamLasY = 3013,

        LevExp = 3101,
        LevLibX = 3110,
        LevLibY = 3111,
        LevRoi = 3112
    }

    /// <summary>
    /// Device types
    /// </summary>
    public enum EDeviceType
    {
        /// <summary>
        /// The trailing comma after DistoLd5Plus is allowed and has no effect.
        /// </summary>
        UnknownDevice = 0,
        Disto3D = 1,
        DistoLd5Plus = 2,
    }
   
    /// <summary>
    /// Sensor event ids
    /// </summary>
    public enum EEvent
    {
        MotorStopped,
        RemoteControlKeyPressed,
        BatteryStateChanged,
        InclinationPlaneChanged,
        Calibration,
        SystemMessage,
        MeasurePolar,
        MeasurePolarWithImage
    }

    /// <summary>
    /// Available network accesses
    /// </summary>
    public enum ENetworkAccess
    {
        NoAccess,
        Wlan,
        Usb
    }

    /// <summary>
    /// Pin actions
    /// </summary>
    internal enum EPinAction : byte
    {
        /// <summary>
        /// Values are ASCII character codes, so the underlying byte is the letter itself, for
        /// example Set = 115 ('s').
        /// </summary>
        Set = (byte)'s',
        Check = (byte)'c',
        Status = (byte)'x',
        Get = (byte)'g'
    }

    /// <summary>
    /// Puk actions
    /// </summary>
    internal enum EPukAction : byte
    {
        Set = (byte)'s',
        Check = (byte)'c',
        Get = (byte)'g'
    }
 
    /// <summary>
    /// Remote control key action ids
    /// </summary>
    public enum ERemoteControlKeyAction
    {
        Down,
        Up
    }

    /// <summary>
    /// System error ids
    /// </summary>
    public enum ESystemError
    {
        /// <summary>
        /// A bit field stored as UInt16 by ISensorData.SetErrors and GetErrors. Errors combine by
        /// OR, so UART | EDM = 1 + 4 = 5.
        /// </summary>
        UART = (1 << 0),
        LevelSensor = (1 << 1),
        EDM = (1 << 2),
        CAM = (1 << 3),
        /// <summary>
        /// 1 &lt;&lt; 15 = 32768 is the highest bit a UInt16 can hold. A shift of 16 or more would
        /// not fit the field.
        /// </summary>
        Last = (1 << 15)
    }

    /// <summary>
    /// System warning ids
    /// </summary>
    public enum ESystemWarning
    {
        /// <summary>
        /// Bit flags held in a UInt16 through SetWarnings and GetWarnings. PinRequired |
        /// PukRequired = 16 + 32 = 48.
        /// </summary>
        TemperatureOutOfRange = (1 << 0),
        OffLevel = (1 << 1),
        LevelSensorInitializing = (1 << 2),
        DeviceLocked = (1 << 3),
        PinRequired = (1 << 4),
        PukRequired = (1 << 5),
        EventChannelBroken = (1 << 6),
        /// <summary>
        /// 1 &lt;&lt; 7 = 128, so bits 8 to 15 of the warning field are still free.
        /// </summary>
        LevelSensorCalibrating = (1 << 7),
    }
    #endregion enums

    #region interface declarations
    /// <summary>
    /// Provides motor axis data
    /// </summary>
    public interface IAxisData
    {
        /// <summary>
        /// Axis which this data is valid for (either horizontal, vertical or both)
        /// </summary>
        PositioningAxis Axis
        {
            get;
        }

        /// <summary>
        /// Corrected axis angle value in radians
        /// </summary>
        double Angle
        {
            // A full turn is MathConstants.Pi2.
            get;
        }

        /// <summary>
        /// Uncorrected axis angle value in radians
        /// </summary>
        double NiAngle
        {
            get;
        }

        /// <summary>
        /// Motor direction
        /// </summary>
        PositioningDirection Direction
        {
            get;
        }

        /// <summary>
        /// Motor velocity
        /// </summary>
        int Velocity
        {
            get;
        }

        /// <summary>
        /// Motor state
        /// </summary>
        AxisState State
        {
            get;
        }
    }

    /// <summary>
    /// Provides camera image data
    /// </summary>
    public interface ILiveImage
    {
        /// <summary>
        /// Raised if new camera data are available
        /// </summary>
        event LiveImageChangedHandler LiveImageChanged;
 
        /// <summary>
        /// Gets current live image data properties
        /// </summary>
        /// <param name="direction">Direction of camera</param>
        /// <param name="crosshair">Position of camera crosshair in camera image</param>
        /// <param name="orientation">Face of vertical axis</param>
        /// <param name="buffer">Cached live image</param>
        /// <param name="bufferSize">Cache size</param>
        void Get(out SensorDirection direction,
                 out Point crosshair,
                 out VerticalAxisFace orientation,
                 out byte[] buffer,
                 out int bufferSize);

        /// <summary>
        /// Sets new image data properties
        /// </summary>
        /// <param name="p_RawData">New image data</param>
        /// <param name="p_Size">Data size</param>
        void Set(byte[] p_RawData, int p_Size);
    }

    /// <summary>
    /// Provides sensor data
    /// </summary>
    public interface ISensorData
    {
        /// <summary>
        /// Raised when new sensor data is available
        /// </summary>
        event SensorDataChangedHandler SensorDataChanged;
        /// <summary>
        /// Current sensor state
        /// </summary>
        SensorState State
        {
            get;
        }

        bool SecurityEnabled
        {
            get;
        }

        /// <summary>
        /// Camera zoom
        /// </summary>
        ImageZoom ImageZoom
        {
            get;
        }

        /// <summary>
        /// Camera brightness
        /// </summary>
        ImageBrightness ImageBrightness
        {
            get;
        }

        /// <summary>
        /// Live image state
        /// </summary>
        ImageMode ImageMode
        {
            get;
        }

        /// <summary>
        /// Laser mode
        /// </summary>
        LaserMode LaserMode
        {
            get;
        }

        /// <summary>
        /// Level sensor mode
        /// </summary>
        LevelMode LevelMode
        {
            get;
        }

        /// <summary>
        /// Level sensor sensitivity
        /// </summary>
        TiltSensorMode LevelSensitivity
        {
            get;
        }

        /// <summary>
        /// Inclination plane state
        /// </summary>
        InclinationPlaneState InclinationPlaneState
        {
            get;
        }

        /// <summary>
        /// Current face. One or two.
        /// </summary>
        VerticalAxisFace Face
        {
            get;
        }

        /// <summary>
        /// Sensor ip address
        /// </summary>
        string SensorIp
        {
            get;
        }

        /// <summary>
        /// Sensor battery information
        /// </summary>
        SensorBatteryState BatteryState
        {
            get;
        }

        /// <summary>
        /// Sensor direction
        /// </summary>
        SensorDirection SensorDirection
        {
            get;
        }

        /// <summary>
        /// Sensor device type
        /// </summary>
        EDeviceType DeviceType
        {
            get;
        }

        /// <summary>
        /// Sensor SerialNumber
        /// </summary>
        int SerialNumber
        {
            get;
        }

        /// <summary>
        /// Sensor Equipment number
        /// </summary>
        int EquipmentNumber
        {
            get;
        }

        double OperatingHours
        {
            get;
        }

        /// <summary>
        /// Returns data of specified axis
        /// </summary>
        /// <param name="p_Axis">Axis the data belongs to</param>
        /// <returns>Axis data, null if the axis is not available</returns>
        IAxisData AxisData(PositioningAxis p_Axis);

        /// <summary>
        /// Resets data
        /// </summary>
        void Reset();

        /// <summary>
        /// Sets system errors
        /// </summary>
        /// <param name="p_ErrorBits">System error bit field</param>
        void SetErrors(UInt16 p_ErrorBits);

        /// <summary>
        /// Gets system errors
        /// </summary>
        /// <returns>System error bit field</returns>
        UInt16 GetErrors();

        /// <summary>
        /// Sets specified system error
        /// </summary>
        /// <param name="p_Error">Error which shoud be set</param>
        void Set(ESystemError p_Error);

        /// <summary>
        /// Clears specified system error
        /// </summary>
        /// <param name="p_Error">Error which shoud be cleared</param>
        void Clear(ESystemError p_Error);

        /// <summary>
        /// Checks if a specific system error is set
        /// </summary>
        /// <param name="p_Error">System error which should be checked</param>
        /// <returns>True if error is set, otherwise false</returns>
        bool IsSet(ESystemError p_Error);

        /// <summary>
        /// Sets system warnings
        /// </summary>
        /// <param name="p_WarningBits">System warning bit field</param>
        void SetWarnings(UInt16 p_WarningBits);

        /// <summary>
        /// Gets system warnings
        /// </summary>
        /// <returns>System warning bit field</returns>
        UInt16 GetWarnings();

        /// <summary>
        /// Sets specified system warning
        /// </summary>
        /// <param name="p_Warning">System warning which should be set</param>
        void Set(ESystemWarning p_Warning);

        /// <summary>
        /// Clears specified system warning
        /// </summary>
        /// <param name="p_Warning">System warning wich should be cleared</param>
        void Clear(ESystemWarning p_Warning);

        /// <summary>
        /// Checks if sppecified system warning is set
        /// </summary>
        /// <param name="p_Warning">System warning which should be checked</param>
        /// <returns>True if system warning is set, otherwise false</returns>
        bool IsSet(ESystemWarning p_Warning);
    }

    /// <summary>
    /// Provides access to sensor event data
    /// </summary>
    public interface ISensorEvent
    {
        /// <summary>
        /// Indicates the type of provided event data
        /// </summary>
        EEvent EventType
        {
            get;
        }

        /// <summary>
        /// Checks if event is an error event
        /// </summary>
        /// <returns>True if event type is error type, otherwise false</returns>
        bool IsError();

        /// <summary>
        /// Error code if event is an error event. Other events return always 0
        /// </summary>
        int ErrorCode
        {
            // Non-error events always return 0 here.
            get;
        }
    }

    /// <summary>
    /// Provides sensor event related interface
    /// </summary>
    public interface ISensorEvents
    {
        /// <summary>
        /// Raised when event channel is connected with sensor and battery state changes
        /// </summary>
        event EventReceivedHandler BatteryStateChanged;

        /// <summary>
        /// Raised when event channel is connected with sensor and remote control key pressed
        /// </summary>
        event EventReceivedHandler RemoteControlKeyPressed;

        /// <summary>
        /// Raised when event channel is connected with sensor and inclination plane changes
        /// </summary>
        event EventReceivedHandler InclinationPlaneChanged;

        /// <summary>
        /// Raised when event channel is connected with sensor and a system message is available
        /// </summary>
        event EventReceivedHandler SystemMessageReceived;

        /// <summary>
        /// Raised when polar measurement results are available
        /// </summary>
        event EventReceivedHandler MeasurePolarEvent;
    }

    /// <summary>
    /// Provides image data
    /// </summary>
    public interface ISnapImage
    {
        byte[] Data
        {
            get;
        }

        SensorDirection Direction
        {
            get;
        }

        Point Crosshair
        {
            get;
        }
    }
  
    #endregion interface declarations

    #region more enums
  

    /// <summary>
    /// Image brightness
    /// </summary>
    public enum ImageBrightness : byte
    {
        /// <summary>
        /// Each value is the ASCII code of the letter, for example High = 72 ('H'). Within one enum
        /// the letters must stay distinct; the same letter in different enums does not clash.
        /// </summary>
        High = (byte)'H',
        Middle = (byte)'M',
        Normal = (byte)'N',
        Low = (byte)'L',
        Dark = (byte)'D'
    }

    /// <summary>
    /// Camera on/off
    /// </summary>
    public enum ImageMode : byte
    {
        /// <summary>
        /// default(ImageMode) is 0, which matches neither member.
        /// </summary>
        LiveImageDisabled = (byte)'S',
        LiveImageEnabled = (byte)'R'
    }

    /// <summary>
    /// Camera snap resolution
    /// </summary>
    public enum ImageResolution : byte
    {
        /// <summary>
        /// Mega and High use 'M' and 'H', which ImageBrightness also uses. They are separate types,
        /// so this does not conflict.
        /// </summary>
        Mega = (byte)'M',
        High = (byte)'H',
        Normal = (byte)'N',
        Low = (byte)'L',
        ViewFinder = (byte)'V'
    }

    /// <summary>
    /// Camera zoom
    /// </summary>
    public enum ImageZoom : byte
    {
        Wide = (byte)'W',
        Normal = (byte)'N',
        Tele = (byte)'T',
        Super = (byte)'S'
    }

    /// <summary>
    /// Laser modes
    /// </summary>
    public enum LaserMode : byte
    {
        Blink = (byte)'B',
        Point = (byte)'P',
        Off = (byte)'O',
        Continuous = (byte)'C'
    }

    /// <summary>
    /// Inclination sensor modes
    /// </summary>
    public enum LevelMode : byte
    {
        /// <summary>
        /// Suspend is 'L' and Resume is 'U', not their initial letters. Keep the letters as they
        /// are, not the names.
        /// </summary>
        Disabled = (byte)'D',
        Enabled = (byte)'E',
        Immediate = (byte)'I',
        Suspend = (byte)'L',
        Resume = (byte)'U',
        Calibrate = (byte)'C'
    }

    /// <summary>
    /// Motor positioning angle type
    /// </summary>
    public enum PositioningAngle
    {
        Corrected,
        NotCorrected
    }

    /// <summary>
    /// Motor axis which positioning refers to
    /// </summary>
    public enum PositioningAxis : byte
    {
        /// <summary>
        /// Both = 'B' lets a single value select both axes, for example in IAxisData.Axis.
        /// </summary>
        Horizontal = (byte)'H',
        Vertical = (byte)'V',
        Both = (byte)'B'
    }

    /// <summary>
    /// Motor direction which positioning refers to
    /// </summary>
    public enum PositioningDirection : byte
    {
        Positive = (byte)'P',
        Negative = (byte)'N'
    }

    /// <summary>
    /// Provides sensor states
    /// </summary>
    public enum SensorState
    {
        /// <summary>
        /// Undefined is 0 and is the default value.
        /// </summary>
        Undefined,
        Disconnected,
        Connecting,
        Initializing,
        Ready,
        Busy,
        Moving,
        OffLevel,
        PinRequired,
        PukRequired,
        Locked
    }

    /// <summary>
    /// Sensor subsystems
    /// </summary>
    public enum SensorSubsystem
    {
        All,
        Edm,
        Hax,
        Vax,
        Cco,
        Lev,
        Mon,
        Cam,
        Cmd
    }

    /// <summary>
    /// Tilt sensor modes
    /// </summary>
    public enum TiltSensorMode
    {
        /// <summary>
        /// Values are implicit: Sensitive = 0, Rugged = 1, Disabled = 2.
        /// </summary>
        Sensitive,
        Rugged,
        Disabled,
    }


    /// <summary>
    /// Vertical axis faces
    /// </summary>
    public enum VerticalAxisFace
    {
        /// <summary>
        /// Numbering starts at 1 to match the face number. default(VerticalAxisFace) is 0, which is
        /// neither face.
        /// </summary>
        One = 1,
        Two = 2
    }
    #endregion more enums
}
