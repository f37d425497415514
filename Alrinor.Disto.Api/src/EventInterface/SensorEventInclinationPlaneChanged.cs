using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.EventInterface
{
  /// <summary>
  /// This event class represents a change of the sensor inclination plane state
  /// </summary>
  public class SensorEventInclinationPlaneChanged : SensorEvent
  {
    //*****************************************************************************
    // Members
    //*****************************************************************************
    #region CLASS Members

    //=============================================================================
    /// <summary>
    /// Inclination plane state
    /// </summary>
    private InclinationPlaneState _State;

    #endregion

    //*****************************************************************************
    // Properties
    //*****************************************************************************
      #region CLASS Properties
    //=============================================================================
    /// <summary>
    /// Returns the <c>InclinationPlaneState</c>
    /// </summary>
    public InclinationPlaneState State
    {
      get
      {
        return _State;
      }
    }
    #endregion

    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventInclinationPlaneChanged"/> class.
    /// </summary>
    /// <param name="p_State">Inclination plane state</param>
    internal SensorEventInclinationPlaneChanged(InclinationPlaneState p_State)
      : base(EEvent.InclinationPlaneChanged, 0, SensorState.Undefined)
    {
      // The state is stored unchanged; the base event always reports error code 0 and an undefined
      // sensor state.
      _State = p_State;
    }
  }
}
