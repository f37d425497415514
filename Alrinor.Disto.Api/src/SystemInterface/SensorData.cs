/*
 * Keeps the last known state of one sensor device (image, laser and level settings, identity,
 * battery, IP, axis readings, and bit sets of system errors and warnings) and raises
 * SensorDataChanged when a settable value is written. Most setters store the value and call
 * Notify() every time, which fires the event with SensorState.Undefined. Only State compares first
 * and passes the new state along, so subscribers can tell a connection-state change from other
 * updates. Reset restores defaults by writing the backing fields directly. The two AxisData
 * objects it creates hold a reference back to this instance.
 */
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Configuration;


namespace Alrinor.Disto.Api.SystemInterface {
public class SensorData : ISensorData {
    /// <summary>
    /// The second handler argument is the new SensorState for a State change, or
    /// SensorState.Undefined for any other update.
    /// </summary>
    public event SensorDataChangedHandler SensorDataChanged;

    private ImageZoom _ImageZoom;
    public ImageZoom ImageZoom {
        get                 { return this._ImageZoom; }
        set {
                            this._ImageZoom = value;
                            // Notifies even when the new value equals the old one, like the other
                            // plain setters here.
                            this.Notify( );
        }
    }

    private ImageBrightness _ImageBrightness;
    public ImageBrightness ImageBrightness {
        get                 { return this._ImageBrightness; }
        set {
                            this._ImageBrightness = value;
                            this.Notify( );
        }
    }

    private ImageMode _ImageMode;
    public ImageMode ImageMode {
        get                 { return this._ImageMode; }
        set {
                            this._ImageMode = value;
                            this.Notify( );
        }
    }


    private LaserMode _LaserMode;
    public LaserMode LaserMode {
        get                 { return this._LaserMode; }
        set {
                            this._LaserMode = value;
                            this.Notify( );
        }
    }

    private LevelMode _LevelMode;
    public LevelMode LevelMode {
        get                 { return this._LevelMode; }
        set {
                            this._LevelMode = value;
                            this.Notify( );
        }
    }

    private TiltSensorMode _LevelSensitivity;
    public TiltSensorMode LevelSensitivity {
        get                 { return this._LevelSensitivity; }
        set {
                            this._LevelSensitivity = value;
                            this.Notify( );
        }
    }

    private GeoMath.InclinationPlaneState _InclinationPlaneState;
    public GeoMath.InclinationPlaneState InclinationPlaneState {
        get                 { return this._InclinationPlaneState; }
        set {
                            this._InclinationPlaneState = value;
                            this.Notify( );
        }
    }

    /// <summary>
    /// Computed on each read from the vertical axis angle and never stored, so it raises no event
    /// of its own; after Reset that angle is NaN.
    /// </summary>
    public VerticalAxisFace Face {
        get                 { return Definitions.GetFace( this.AxisData( PositioningAxis.Vertical).Angle); }
    }


    private string      _sensorIp;
    public string SensorIp {
        get                 { return this._sensorIp; }
        set {
                            this._sensorIp = value;
                            this.Notify( );
        }
    }

    private SensorBatteryState _BatteryState;
    public SensorBatteryState BatteryState {
        get                 { return this._BatteryState; }
        set {
                            this._BatteryState = value;
                            this.Notify( );
        }
    }

    private EDeviceType _DeviceType;
    public EDeviceType DeviceType {
        get                 { return this._DeviceType; }
        set {
                            this._DeviceType = value;
                            this.Notify( );
        }
    }

    private int _SerialNumber;
    public int SerialNumber {
        get                 { return this._SerialNumber; }
        set {
                            this._SerialNumber = value;
                            this.Notify( );
        }
    }

    private int _EquipmentNumber;
    public int EquipmentNumber {
        get                 { return this._EquipmentNumber; }
        set {
                            this._EquipmentNumber = value;
                            this.Notify( );
        }
    }

    private double _OperatingHours;
    public double OperatingHours {
        get                 { return this._OperatingHours; }
        set {
                            this._OperatingHours = value;
                            this.Notify( );
        }
    }

    private SensorState _State;
    public SensorState State {
        get                 { return this._State; }
        set {
            // Unlike the other setters, writing the current value again raises no event.
            if ( value != this._State) {
                this._State  = value;
                this.Notify( this._State);
            }
        }
    }

    /// <summary>
    /// Any nonzero PinState counts as enabled, for example 1 or -1.
    /// </summary>
    public bool SecurityEnabled {
        get                 { return _PinState != 0;  }
    }

    private int _PinState;
    /// <summary>
    /// Write-only and never calls Notify, so a change here, and thus in SecurityEnabled, raises no
    /// event.
    /// </summary>
    public int PinState {
        set {
            if ( value != this._PinState) {
                this._PinState = value;
            }
        }
    }

    private AxisData _HAxisData;
    private AxisData _VAxisData;
    
    /// <summary>
    /// Builds a new value on every read from both axes' Angle and NiAngle; the last argument is 5
    /// when LevelMode is Disabled and 1 otherwise. Relies on the axis fields that Reset creates in
    /// the constructor.
    /// </summary>
    public GeoMath.SensorDirection SensorDirection {
        get {
            return new GeoMath.SensorDirection( this._HAxisData.Angle, this._VAxisData.Angle,
                                                this._HAxisData.NiAngle, this._VAxisData.NiAngle,
                                                this._LevelMode == LevelMode.Disabled ? 5 : 1);
        }
    }

    public SensorData( ) {
        this.Reset( );
    }

    /// <summary>
    /// Any PositioningAxis value other than Horizontal or Vertical yields null.
    /// </summary>
    public IAxisData AxisData( PositioningAxis p_Axis) {
        switch (p_Axis) {
            case PositioningAxis.Horizontal : return this._HAxisData;
            case PositioningAxis.Vertical   : return this._VAxisData;
        }
        return null;
    }


    /// <summary>
    /// Writing fields rather than properties avoids one event per field. The defaults act as "not
    /// yet known" markers: -1 for the numbers, NaN for hours and axis angles, int.MinValue in the
    /// battery state.
    /// </summary>
    public void Reset( ) {
        this._State                 = SensorState.Disconnected;
        this._PinState              = 0;
        this._ImageZoom             = ImageZoom.Normal;
        this._ImageBrightness       = ImageBrightness.Normal;
        this._ImageMode             = ImageMode.LiveImageDisabled;
        this._LaserMode             = LaserMode.Off;
        this._LevelMode             = LevelMode.Disabled;
        this._LevelSensitivity      = TiltSensorMode.Rugged;
        this._InclinationPlaneState = GeoMath.InclinationPlaneState.Undefined;
        this._sensorIp              = SystemSettings.IpAddressWlan;
         _BatteryState              = new SensorBatteryState( 0.0, int.MinValue);
        this._DeviceType            = EDeviceType.UnknownDevice;
        this._SerialNumber          = -1;
        this._EquipmentNumber       = -1;
        this._OperatingHours        = double.NaN;
        // Replaces both axis objects, so references taken earlier from AxisData no longer follow
        // this instance's current axes.
        this._HAxisData             = new AxisData( this, PositioningAxis.Horizontal, double.NaN,
                                                    PositioningDirection.Positive, -1);
        this._VAxisData             = new AxisData( this, PositioningAxis.Vertical, double.NaN,
                                                    PositioningDirection.Positive, -1);
        // These two calls each notify, so a Reset raises two events with SensorState.Undefined.
        this.SetErrors(0);
        this.SetWarnings(0);
    }

    private ushort _SystemErrors;

    /// <summary>
    /// Replaces the whole mask, whereas Set and Clear change only the bits of one flag.
    /// </summary>
    public void SetErrors( ushort p_ErrorBits) {
        this._SystemErrors = p_ErrorBits;
        this.Notify( );
    }

    public ushort GetErrors( ) {
        return this._SystemErrors;
    }

    public void Set( ESystemError p_Error) {
        // OR adds bits and keeps the others: a mask of 0x0005 with a flag of 0x0002 becomes
        // 0x0007.
        this._SystemErrors |= (ushort)p_Error;
        this.Notify( );
    }

    public void Clear( ESystemError p_Error) {
        var Value               = (ushort) p_Error;
        // The ushort cast is needed because ~ works on the value promoted to int and gives a
        // negative int; with a mask of 0x0005 and a flag of 0x0004, ~ gives 0xFFFB and AND leaves
        // 0x0001.
        this._SystemErrors     &= (ushort) ~Value;
        this.Notify( );
    }

    /// <summary>
    /// True if any bit of the flag is set, so a flag with several bits matches on a partial
    /// overlap.
    /// </summary>
    public bool IsSet( ESystemError p_Error) {
        var Anded               = (this._SystemErrors & (ushort)p_Error);
        return Anded > 0;
    }

    private ushort _SystemWarnings;

    /// <summary>
    /// Same OR logic as the error overload, applied to the separate warning mask.
    /// </summary>
    public void Set( ESystemWarning p_Warning) {
        this._SystemWarnings   |= (ushort)p_Warning;
        this.Notify( );
    }

    public void SetWarnings( ushort p_WarningBits) {
        this._SystemWarnings    = p_WarningBits;
        this.Notify( );
    }

    public ushort GetWarnings( ) {
        return this._SystemWarnings;
    }

    public void Clear( ESystemWarning p_Warning) {
        var Value               = (ushort) p_Warning;
        this._SystemWarnings   &= (ushort) ~Value;
        this.Notify( );
    }

    /// <summary>
    /// Any shared bit counts, as in the error overload.
    /// </summary>
    public bool IsSet( ESystemWarning p_Warning) {
        var Anded               = (this._SystemWarnings & (ushort)p_Warning);
        return Anded > 0;
    }


    /// <summary>
    /// Gives code in the same assembly the concrete AxisData; an unknown axis gives null, since
    /// casting null gives null.
    /// </summary>
    internal AxisData AccessibleAxisData( PositioningAxis p_Axis) {
        return (AxisData) this.AxisData( p_Axis);
    }

    /// <summary>
    /// The null check skips the call when there are no subscribers.
    /// </summary>
    internal void Notify( SensorState p_NewState) {
        if ( this.SensorDataChanged != null) {
            this.SensorDataChanged( this, p_NewState);
        }
    }

    /// <summary>
    /// Undefined marks an update in which the connection state itself did not change.
    /// </summary>
    internal void Notify( ) {
        this.Notify( SensorState.Undefined);
    }
}

}//end ns
