using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.EventInterface
{
  /// <summary>
  /// This event class represents a calibration event
  /// </summary>
  public class SensorEventCalibration : SensorEvent
  {
    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventCalibration"/> class for a calibration event. 
    /// On success the parameter <c>p_ErrorCode</c> is 0.
    /// </summary>
    /// <param name="p_ErrorCode">Error code</param>
    internal SensorEventCalibration(int p_ErrorCode)
      : base(EEvent.Calibration, p_ErrorCode, SensorState.Undefined)
    {
    }
  }
}
