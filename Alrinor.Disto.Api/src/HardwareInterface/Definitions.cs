using Alrinor.Disto.Api.GeoMath;

namespace Alrinor.Disto.Api.HardwareInterface
{
  /// <summary>
  /// Internal definitions
  /// </summary>
  internal class Definitions
  {
    /// <summary>
    /// Size of the UDP header
    /// </summary>
    public const int UDP_HEADER_SIZE = 64;

    /// <summary>
    /// Min. value for the velocity parameter (turning tilting axis)
    /// </summary>
    public const int MIN_VELOCITY = 0;

    /// <summary>
    /// Max. value for the velocity parameter (turning tilting axis)
    /// </summary>
    public const int MAX_VELOCITY = 100;

    /// <summary>
    /// Max. time for moving the instrument (turning tilting axis) in ms
    /// </summary>
    public const int MAX_TIME_MOVING = 20000;

    /// <summary>
    /// Max. time until the instrument stops after moving (turning tilting axis) in ms
    /// </summary>
    public const int MAX_TIME_STOPPING = 2000;

    /// <summary>
    /// Returns the face degending on the angle for the horizontal axis
    /// </summary>
    /// <param name="p_Phi">Horizontal angle in rad</param>
    /// <returns>Face</returns>
    public static VerticalAxisFace GetFace(double p_Phi)
    {
      p_Phi = Angle.NormalAbsolute(p_Phi);

      VerticalAxisFace reVal;

      // NormalAbsolute returns values in [0, 2*PI), so the final else branch is reached only for
      // NaN or infinite input.
      if ((p_Phi >= 0.0) && (p_Phi < System.Math.PI))
      {
        reVal = VerticalAxisFace.One;
      }
      else if ((p_Phi >= System.Math.PI) && (p_Phi < 2.0 * System.Math.PI))
      {
        reVal = VerticalAxisFace.Two;
      }
      else
      {
        reVal = VerticalAxisFace.One;
      }

      return reVal;
    }

    /// <summary>
    /// Checks if the angle is valid for the axis
    /// </summary>
    /// <param name="axis">The axis</param>
    /// <param name="angle">The angle in rad</param>
    /// <returns><code>0</code> if the angle is valid, otherwise the error code</returns>
    public static int IsValidAngle(PositioningAxis axis, double angle)
    {
      int iRetVal = 0;

      // Normalize the angle (0 <= angle < 2*PI)
      angle = Angle.NormalAbsolute(angle);
      switch (axis)
      {
        case PositioningAxis.Horizontal:
          // After normalisation this condition is always true for finite angles; NaN fails it and
          // yields HzOutOfRange.
          iRetVal = ((angle >= 0.0) && (angle <= 2.0 * System.Math.PI)) ? 0 : SensorError.HzOutOfRange;
          break;
        case PositioningAxis.Vertical:
          // Vertical angles strictly between 0.75*PI and 1.25*PI are rejected, a 90 degree band
          // centred on PI.
          iRetVal = ((angle > 0.75 * System.Math.PI) && (angle < 1.25 * System.Math.PI)) ? SensorError.VOutOfRange : 0;
          break;
        default:
          break;
      }

      return iRetVal;
    }

    /// <summary>
    /// Gets a timeout multiplicator for the used resolution
    /// </summary>
    /// <param name="p_Resolution">A resolution</param>
    /// <returns>multiplication factor</returns>
    public static int GetTimeoutFactor(ImageResolution p_Resolution)
    {
      // Resolutions not listed keep factor 1.
      int factor = 1;

      switch (p_Resolution)
      {
        case ImageResolution.Mega:
          factor = 50;
          break;
        case ImageResolution.High:
          factor = 12;
          break;
        case ImageResolution.Normal:
          factor = 6;
          break;
        case ImageResolution.ViewFinder:
          factor = 3;
          break;
      }

      return factor;
    }
  }

  /// <summary>
  /// Constants for size 2752x2004
  /// </summary>
  public class Resolution5Mpix
  {
    /// <summary>
    /// Image width
    /// </summary>
    public const int Width = 2752;

    /// <summary>
    /// Image height
    /// </summary>
    public const int Height = 2004;
  }

  /// <summary>
  /// Constants for size 1280x960
  /// </summary>
  public class ResolutionDVGA
  {
    /// <summary>
    /// Image width
    /// </summary>
    public const int Width = 1280;

    /// <summary>
    /// Image height
    /// </summary>
    public const int Height = 960;
  }

  /// <summary>
  /// Constants for size 640x480
  /// </summary>
  public class ResolutionVGA
  {
    /// <summary>
    /// Image width
    /// </summary>
    public const int Width = 640;

    /// <summary>
    /// Image height
    /// </summary>
    public const int Height = 480;
  }

  /// <summary>
  /// Constants for size 320x240
  /// </summary>
  public class ResolutionQVGA
  {
    /// <summary>
    /// Image width
    /// </summary>
    public const int Width = 320;

    /// <summary>
    /// Image height
    /// </summary>
    public const int Height = 240;
  }

  /// <summary>
  /// Constants for size 800x600
  /// </summary>
  public class ResolutionSVGA
  {
    /// <summary>
    /// Image width
    /// </summary>
    public const int Width = 800;

    /// <summary>
    /// Image height
    /// </summary>
    public const int Height = 600;
  }

  /// <summary>
  /// Constants for size 1600x1200
  /// </summary>
  public class ResolutionUXGA
  {
    /// <summary>
    /// Image width
    /// </summary>
    public const int Width = 1600;

    /// <summary>
    /// Image height
    /// </summary>
    public const int Height = 1200;
  }

  /// <summary>
  /// This class represents a collection of all success and error codes of the Disto software
  /// </summary>
  public class SensorError
  {
    public const int EdmWorkingRange = 214;
    public const int LevelSensorInitializing = 700;
    public const int LevOutOfWorkingRange = 701;
    public const int LevCalibrationChanged = 771;
    public const int LevCalibrationCancelled = 773;
    public const int HzMotorBlocked = 2152;
    public const int HzOutOfRange = 2153; 
    public const int VMotorBlocked = 3152;
    public const int VOutOfRange = 3153;
  }

  //=============================================================================
  /// <summary>
  /// This class represents a group of the differnet temperatures of the sensor
  /// </summary>
  public class SensorTemperatures
  {
    //*****************************************************************************
    // Members
    //*****************************************************************************
    #region CLASS Members

    //=============================================================================
    /// <summary>
    /// EDM sensor temperature in degree celsius
    /// </summary>
    private double _EdmSensor;
    /// <summary>
    /// Horizontal axis sensor temperature in degree celsius
    /// </summary>
    private double _HzSensor;

    /// <summary>
    /// Vertical axis sensor temperature in degree celsius
    /// </summary>
    private double _VSensor;

    #endregion

    //*****************************************************************************
    // Properties
    //*****************************************************************************
    #region CLASS Properties
    //=============================================================================
    /// <summary>
    /// Return the EDM sensor temperature in degree celsius
    /// </summary>
    public double EdmSensor
    {
      get
      {
        return _EdmSensor;
      }
      set
      {
        _EdmSensor = value;
      }
    }

    //=============================================================================
    /// <summary>
    /// Return the horizontal axis sensor temperature in degree celsius
    /// </summary>
    public double HzSensor
    {
      get
      {
        return _HzSensor;
      }
      set
      {
        _HzSensor = value;
      }
    }

    //=============================================================================
    /// <summary>
    /// Return the vertical axis sensor temperature in degree celsius
    /// </summary>
    public double VSensor
    {
      get
      {
        return _VSensor;
      }
      set
      {
        _VSensor = value;
      }
    }

    #endregion

    //*****************************************************************************
    // Methods
    //*****************************************************************************
    #region CLASS Methods
    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorTemperatures"/> class
    /// </summary>
    public SensorTemperatures()
    {
      _EdmSensor = System.Double.NaN;
      _HzSensor = System.Double.NaN;
      _VSensor = System.Double.NaN;
    }
    #endregion

  }

  //=============================================================================
  /// <summary>
  /// This class represents the current battery state
  /// </summary>
  public class SensorBatteryState
  {
    //*****************************************************************************
    // Members
    //*****************************************************************************
    #region CLASS Members

    //=============================================================================
    /// <summary>
    /// Battery voltage
    /// </summary>
    private double _Voltage;

    /// <summary>
    /// Battery charging level
    /// </summary>
    private int _ChargingLevel = int.MinValue;

    #endregion

    //*****************************************************************************
    // Properties
    //*****************************************************************************
      #region CLASS Properties
    //=============================================================================
    /// <summary>
    /// Return the battery charging level
    /// </summary>
    public int ChargingLevel
    {
      get
      {
        return _ChargingLevel;
      }
      set
      {
        _ChargingLevel = value;
      }
    }

    //=============================================================================
    /// <summary>
    /// Return the battery voltage
    /// </summary>
    public double Voltage
    {
      get
      {
        return _Voltage;
      }
      set
      {
        _Voltage = value;
      }
    }
    #endregion
    
    //*****************************************************************************
    // Methods
    //*****************************************************************************
    #region CLASS Methods
    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorBatteryState"/> class
    /// </summary>
    public SensorBatteryState()
      : this(double.NaN, int.MinValue)
    {
    }

    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorBatteryState"/> class
    /// </summary>
    /// <param name="p_Voltage">Battery voltage in volt</param>
    /// <param name="p_ChargingLevel">Battery charing level in percent [%]</param>
    public SensorBatteryState(double p_Voltage, int p_ChargingLevel)
    {
      _Voltage = p_Voltage;
      _ChargingLevel = p_ChargingLevel;
    }
    #endregion
  }

  /// <summary>
  /// Remote control key
  /// </summary>
  public class RemoteControlKey
  {
    #region Static members and methods

    /// <summary>
    /// Lazily filled on first key access; there is no locking, so concurrent first calls may both
    /// run the mapping loop.
    /// </summary>
    private static bool _Initialized = false;
    private static int _Up;
    private static int _Down;
    private static int _Left;
    private static int _Right;
    private static int _Dist;

    /// <summary>
    /// Gets the <see cref="RemoteControlKey"/> representing up
    /// </summary>
    public static int Up
    {
      get
      {
        _Init();
        return _Up;
      }
    }

    /// <summary>
    /// Gets the <see cref="RemoteControlKey"/> representing down
    /// </summary>
    public static int Down
    {
      get
      {
        _Init();
        return _Down;
      }
    }

    /// <summary>
    /// Gets the <see cref="RemoteControlKey"/> representing left
    /// </summary>
    public static int Left
    {
      get
      {
        _Init();
        return _Left;
      }
    }

    /// <summary>
    /// Gets the <see cref="RemoteControlKey"/> representing right
    /// </summary>
    public static int Right
    {
      get
      {
        _Init();
        return _Right;
      }
    }

    /// <summary>
    /// Gets the <see cref="RemoteControlKey"/> representing distance
    /// </summary>
    public static int Dist
    {
      get
      {
        _Init();
        return _Dist;
      }
    }

    #endregion

    private int _Code;

    /// <summary>
    /// The key code
    /// </summary>
    public int Code
    {
      get { return _Code; }
    }

    /// <summary>
    /// Returns if the key code represents the up key
    /// </summary>
    /// <returns>True if it is the up key</returns>
    public bool IsUp()
    {
      return _Code == Up;
    }

    /// <summary>
    /// Returns if the key code represents the down key
    /// </summary>
    /// <returns>True if it is the down key</returns>
    public bool IsDown()
    {
      return _Code == Down;
    }

    /// <summary>
    /// Returns if the key code represents the left key
    /// </summary>
    /// <returns>True if it is the left key</returns>
    public bool IsLeft()
    {
      return _Code == Left;
    }

    /// <summary>
    /// Returns if the key code represents the right key
    /// </summary>
    /// <returns>True if it is the right key</returns>
    public bool IsRight()
    {
      return _Code == Right;
    }

    /// <summary>
    /// Returns if the key code represents the distance key
    /// </summary>
    /// <returns>True if it is the distance key</returns>
    public bool IsDist()
    {
      return _Code == Dist;
    }

    public RemoteControlKey(int p_Code)
    {
      _Code = p_Code;
    }

    private static void _Init()
    {
      if (!_Initialized)
      {
        var enumerator = Configuration.SystemSettings.RemoteControlKeyMapping.GetEnumerator();
        // The counter is incremented but never checked, so keys missing from the mapping stay 0.
        var i = 0;
        while (enumerator.MoveNext())
        {
          if (enumerator.Current.Key.Equals("Up"))
          {
            _Up = enumerator.Current.Value;
            i++;
          }
          else if (enumerator.Current.Key.Equals("Down"))
          {
            _Down = enumerator.Current.Value;
            i++;
          }
          else if (enumerator.Current.Key.Equals("Left"))
          {
            _Left = enumerator.Current.Value;
            i++;
          }
          else if (enumerator.Current.Key.Equals("Right"))
          {
            _Right = enumerator.Current.Value;
            i++;
          }
          else if (enumerator.Current.Key.Equals("Dist"))
          {
            _Dist = enumerator.Current.Value;
            i++;
          }
          else
          {
            // An unknown name in the mapping aborts initialisation, so every later access retries
            // and throws again.
            throw new System.NotSupportedException(
                    "unknown key found in key mapping: " + enumerator.Current.Key);
          }
        }

        _Initialized = true;
      }
    }

    public override string ToString()
    {
      _Init();
      string keyName = string.Empty;

      if (_Code == _Dist)
      {
        keyName = " Dist";
      }
      else if (_Code == _Up)
      {
        keyName = " Up";       
      } 
      else if (_Code == _Down)
      {
        keyName = " Down";        
      } 
      else if (_Code == _Left)
      {
        keyName = " Left";       
      } 
      else if (_Code == _Right)
      {
        keyName = " Right";       
      }
      return base.ToString() + keyName;
    }
  }
}
