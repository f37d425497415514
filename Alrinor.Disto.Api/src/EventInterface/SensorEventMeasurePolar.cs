using System;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.EventInterface
{
  /// <summary>
  /// This event class represents a polar distance measurement result event
  /// </summary>
  public class SensorEventMeasurePolar : SensorEvent
  {
    //*****************************************************************************
    // Members
    //*****************************************************************************
    #region CLASS Members
    //=============================================================================
    /// <summary>
    /// A result value (distance and direction)
    /// </summary>
    private readonly SensorPoint _SensorPoint;

    /// <summary>
    /// Live picture image of the distance measurement.
    /// </summary>
    private readonly SnapshotImage _Image;
    //=============================================================================
    #endregion

    //*****************************************************************************
    // Properties
    //*****************************************************************************

    #region CLASS Properties

    //=============================================================================
    /// <summary>
    /// Get property for sensor point.
    /// </summary>
    public SensorPoint SensorPoint
    {
      get
      {
        return _SensorPoint;
      }
    }

    //=============================================================================
    /// <summary>
    /// Get property for the live picture image
    /// </summary>
    public SnapshotImage Image
    {
      get { return _Image;}
    }
    #endregion

    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventMeasurePolar"/> class with measurement result only
    /// </summary>
    /// <param name="p_SensorPoint">SensorPoint</param>
    internal SensorEventMeasurePolar(SensorPoint p_SensorPoint)
      : this(EEvent.MeasurePolar, p_SensorPoint, 0, 0, null)
    {
    }

    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventMeasurePolar"/> class 
    /// with measurement result and appropriate svga image.
    /// </summary>
    /// <param name="p_SensorPoint">SensorPoint</param>
    /// <param name="p_XCrosshair">x-coordinate of the crosshair centre in pixels.</param>
    /// <param name="p_YCrosshair">y-coordinate of the crosshair centre in pixels</param>
    /// <param name="p_ImageStream">shapshot image as base64 encoded svga image. The image could be an empty string.</param>
    internal SensorEventMeasurePolar(SensorPoint p_SensorPoint, double p_XCrosshair, double p_YCrosshair, string p_ImageStream)
      : this(EEvent.MeasurePolarWithImage, p_SensorPoint, p_XCrosshair, p_YCrosshair, p_ImageStream)
    {
    }

    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventMeasurePolar"/> class 
    /// with measurement result and optional svga image.
    /// </summary>
    /// <param name="p_EventType">type</param>
    /// <param name="p_SensorPoint">SensorPoint</param>
    /// <param name="p_XCrosshair">x-coordinate of the crosshair centre in pixels.</param>
    /// <param name="p_YCrosshair">y-coordinate of the crosshair centre in pixels</param>
    /// <param name="p_ImgSvga">shapshot image as base64 encoded svga image. The image could be an empty string.</param>
    private SensorEventMeasurePolar(EEvent p_EventType, SensorPoint p_SensorPoint, double p_XCrosshair, double p_YCrosshair, string p_ImgSvga)
      : base(p_EventType, 0, SensorState.Undefined)
    {
      // Without an image this stays null and Image returns null, so readers must check it before
      // use.
      _SensorPoint = p_SensorPoint;

      // Check if image with crosshair info is available
      if (p_EventType == EEvent.MeasurePolarWithImage)
      {
        // Only the image event type decodes the stream; Convert.FromBase64String throws on null or
        // malformed input, and an empty string yields an empty byte array.
        _Image = new SnapshotImage(Convert.FromBase64String(p_ImgSvga),new Point(p_XCrosshair,p_YCrosshair));
      }
    }
  }
}
