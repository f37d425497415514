using System.Text;

namespace Alrinor.Disto.Api.GeoMath
{
  /// <summary>
  /// This class represents an inclination sensor value
  /// </summary>
  public class SensorIncline
  {
    //*****************************************************************************
    // Members
    //*****************************************************************************
    #region CLASS Members

    //=============================================================================
    /// <summary>
    /// Indicates if it is a raw value
    /// </summary>
    private bool _Raw;

    /// <summary>
    /// The horizontal inclination angle
    /// </summary>
    private double _IHz;

    /// <summary>
    /// The longitudinal inclination angle or raw value
    /// </summary>
    private double _ILen;

    /// <summary>
    /// The cross inclination angle or raw value
    /// </summary>
    private double _ICross;

    /// <summary>
    /// Indicates if the inclination plane is valid
    /// </summary>
    private int _CompensatorState;

    #endregion

    //*****************************************************************************
    // Properties
    //*****************************************************************************
    #region CLASS Properties

    //=============================================================================
    /// <summary>
    /// Returns the value indicating whether this instance is a raw value.
    /// </summary>
    /// <returns><c>true</c> if this instance is a raw value, <c>false</c> otherwise</returns>
    public bool Raw
    {
      get
      {
        return _Raw;
      }
    }

    //=============================================================================
    /// <summary>
    /// Get property for the horizontal inclination angle
    /// </summary>
    public virtual double IHz
    {
      get
      {
        return _IHz;
      }
      set
      {
        _IHz = value;
      }
    }

    //=============================================================================
    /// <summary>
    /// Get property for the longitudinal inclination angle
    /// </summary>
    public virtual double ILen
    {
      get
      {
        return _ILen;
      }
      set
      {
        _ILen = value;
      }
    }

    //=============================================================================
    /// <summary>
    /// Get property for the cross inclination angle
    /// </summary>
    public virtual double ICross
    {
      get
      {
        return _ICross;
      }
      set
      {
        _ICross = value;
      }
    }

    //=============================================================================
    /// <summary>
    /// Get property for the inclination plane state
    /// </summary>
    public virtual int CompensatorState
    {
      get
      {
        return _CompensatorState;
      }
      set
      {
        _CompensatorState = value;
      }
    }

    #endregion

    //*****************************************************************************
    // Methods
    //*****************************************************************************
    #region CLASS Methods
    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorIncline"/> class.
    /// </summary>
    /// <param name="p_RawValues">Sets the <see cref="Raw"/> state</param>
    public SensorIncline(bool p_RawValues)
      : this(double.NaN, double.NaN, double.NaN, (int)InclinationPlaneState.UpToDate, p_RawValues)
    {
    }

    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorIncline"/> class
    /// </summary>
    /// <param name="p_IHz">Horizontal inclination angle</param>
    /// <param name="p_ILen">Longitudinal inclination angle</param>
    /// <param name="p_ICross">Cross inclination angle</param>
    /// <param name="p_CompensatorState">Inclination plane state</param>
    /// <param name="p_RawValues">Sets the <see cref="Raw"/> state</param>
    public SensorIncline(double p_IHz, double p_ILen, double p_ICross, int p_CompensatorState, bool p_RawValues)
    {
      // Raw only changes how ToString labels the values; the stored values are the same fields
      // either way.
      this._Raw = p_RawValues;
      _IHz = p_IHz;
      _ILen = p_ILen;
      _ICross = p_ICross;
      _CompensatorState = p_CompensatorState;
    }

    //=============================================================================
		/// <summary>
		/// Returns a string representing this sensor incline.
		/// </summary>
		/// <returns>Sensor incline information</returns>
    public override string ToString()
    {
      StringBuilder strRetVal = new StringBuilder("IHz=");

      // F3 formatting uses the current culture, so the decimal separator depends on thread
      // settings.
      strRetVal.Append(_IHz.ToString("F3"));
      // For raw values the compensator state is left out of the text.
      if (_Raw)
      {
        strRetVal.Append(" ILRaw=");
        strRetVal.Append(_ILen.ToString("F3"));
        strRetVal.Append(" ICRaw=");
        strRetVal.Append(_ICross.ToString("F3"));
      }
      else
      {
        strRetVal.Append(" ILen=");
        strRetVal.Append(_ILen.ToString("F3"));
        strRetVal.Append(" ICross=");
        strRetVal.Append(_ICross.ToString("F3"));
        strRetVal.Append(" IState=");
        strRetVal.Append(_CompensatorState.ToString());
      }

      return strRetVal.ToString();
    }
    #endregion
  }
}
