using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.EventInterface
{
  /// <summary>
  /// This event class represents a battery state changed event
  /// </summary>
  public class SensorEventBatteryStateChanged : SensorEvent
  {
    //*****************************************************************************
    // Members
    //*****************************************************************************
    #region CLASS Members

    //=============================================================================
    /// <summary>
    /// Battery level
    /// </summary>
    private int _Level;

    #endregion

    //*****************************************************************************
    // Properties
    //*****************************************************************************

    #region CLASS Properties
    //=============================================================================
    /// <summary>
    /// Get property for the battery level
    /// </summary>
    public int Level
    {
      get
      {
        return _Level;
      }
    }
    //=============================================================================
    #endregion

    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventBatteryStateChanged"/> class.
    /// </summary>
    /// <param name="p_Level">Battery level</param>
    internal SensorEventBatteryStateChanged(int p_Level)
      : base(EEvent.BatteryStateChanged, 0, SensorState.Undefined)
    {
      // The level is stored as given, with no range check or unit conversion; the base event
      // carries error code 0 and an undefined sensor state.
      _Level = p_Level;
    }
  }
}
