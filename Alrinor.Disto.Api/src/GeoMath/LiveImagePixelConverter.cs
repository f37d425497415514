using System;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.GeoMath
{
  /// <summary>
  /// Converts sensor values to pixel coordinates of a live image
  /// </summary>
  public class LiveImagePixelConverter
  {
    /// <summary>
    /// Focal constants per device type; the negative value flips the sign of every projected
    /// offset.
    /// </summary>
    private const double F03DDisto = 1800;
    private const double F0S910 = -800;
    private readonly Size _imageSize;
    private Point _crosshairPosition;
    private int _orientationX;
    private int _orientationY;
    private Vector _snsOpticalAxis;

    private readonly double _F0;
    private double _Fh;
    private double _Fv;
    private Vector _H;
    private Vector _V;

    /// <summary>
    /// Returns the optics constant for the deivce type.
    /// </summary>
    /// <param name="deviceType">Type of Disto</param>
    /// <returns>The optic constant</returns>
    /// <exception cref="ArgumentOutOfRangeException">Unknown deivce type.</exception>
    public static double GetOpticsConstant(EDeviceType deviceType)
    {
      switch (deviceType)
      {
        case EDeviceType.Disto3D:
          return F03DDisto;
        case EDeviceType.DistoLd5Plus:
          return F0S910;
        default:
          // Unlisted device types fail here, so the constructor also throws for them.
          throw new ArgumentOutOfRangeException("deviceType");
      }
    }

    public LiveImagePixelConverter(EDeviceType deviceType, Size imageSize)
    {
      _imageSize = imageSize;
      _F0 = GetOpticsConstant(deviceType);
    }

    /// <summary>
    /// The size of the image.
    /// </summary>
    public Size ImageSize
    {
      get { return _imageSize; }
    }

    /// <summary>
    /// Must be called before every set of conversions to set the current values
    /// </summary>
    /// <param name="sensorDirection">The current sensor direction</param>
    /// <param name="imageOrientation">The vertical axis orientation</param>
    /// <param name="zoomFactor">The current zoom factor</param>
    /// <param name="crosshair">Crosshair point in image</param>
    public void UpdateValues(SensorDirection sensorDirection, VerticalAxisFace imageOrientation, ImageZoom zoomFactor, Point crosshair)
    {
      int zoom;

      // An unknown zoom leaves zoom at 0, which makes both focal lengths 0 and later divisions in
      // ToPolarCoordinates give infinities or NaN.
      switch (zoomFactor)
      {
        case ImageZoom.Wide:
          zoom = 1;
          break;
        case ImageZoom.Normal:
          zoom = 2;
          break;
        case ImageZoom.Tele:
          zoom = 4;
          break;
        case ImageZoom.Super:
          zoom = 8;
          break;
        default:
          zoom = 0;
          break;
      }

      // Focal lengths scale with image width relative to 640 pixels, e.g. F0 1800, zoom 2 and
      // width 1280 give 1800 * 2 * 2 = 7200.
      var widthScale = ImageSize.Width / (double) ResolutionVGA.Width;
      _Fh = _F0 * zoom * widthScale;
      _Fv = _F0 * zoom * widthScale;
      _crosshairPosition = crosshair;

      double sv = Math.Sin(sensorDirection.NiV);
      double cv = Math.Cos(sensorDirection.NiV);
      double sh = Math.Sin(sensorDirection.NiHz);
      double ch = Math.Cos(sensorDirection.NiHz);

      // Optical axis plus horizontal and vertical image axes form an orthonormal frame built from
      // the inline angles.
      _snsOpticalAxis = new Vector(sv*sh, sv*ch, cv);
      _H = new Vector(ch, -sh, 0.0);
      _V = new Vector(-cv*sh, -cv*ch, sv);

      // Face two mirrors the image relative to face one, so both pixel axis signs are swapped.
      if (imageOrientation == VerticalAxisFace.Two)
      {
        _orientationX = 1;
        _orientationY = -1;
      }
      else
      {
        _orientationX = -1;
        _orientationY = 1;
      }
    }

    public Point ToImagePoint(SensorPoint sensorPoint)
    {
      // Undefined angles cannot be projected and yield Point.Empty, which is (0, 0) and not
      // distinguishable from a real pixel at the origin.
      if (Double.IsNaN(sensorPoint.NiHz) || Double.IsNaN(sensorPoint.NiV))
      {
        return Point.Empty;
      }

      Vector directionVector = DirectionVector(sensorPoint.NiHz, sensorPoint.NiV);
      // Points behind the camera (non-positive dot product with the optical axis) are not
      // projected.
      if (Vector.ScalarProduct(_snsOpticalAxis, directionVector) > 0.0)
      {
        double imgX = _crosshairPosition.X + _orientationX*(_Fh*Vector.ScalarProduct(_H, directionVector));
        double imgY = _crosshairPosition.Y + _orientationY*(_Fv*Vector.ScalarProduct(_V, directionVector));
        return new Point(imgX, imgY);
      }

      return Point.Empty;
    }

    public SensorDirection ToPolarCoordinates(Point imagePoint)
    {
      double dx = _orientationX*(imagePoint.X - _crosshairPosition.X);
      double dy = _orientationY*(imagePoint.Y - _crosshairPosition.Y);
      double alpha = dx/_Fh;
      double beta = dy/_Fv;
      // The square root is NaN when alpha squared plus beta squared exceeds 1, i.e. for pixels far
      // outside the field of view.
      Vector vec = alpha*_H + beta*_V + Math.Sqrt(1.0 - alpha*alpha - beta*beta)*_snsOpticalAxis;
      double v = Math.Atan2(Math.Sqrt(vec.V1*vec.V1 + vec.V2*vec.V2), vec.V3);
      double hz = Math.Atan2(vec.V1, vec.V2);
      // Only the inline angles are filled; Hz and V stay NaN.
      return new SensorDirection(Double.NaN, Double.NaN, hz, v, (int) InclinationPlaneState.UpToDate);
    }

    private Vector DirectionVector(double p_Hz, double p_V)
    {
      double sv = Math.Sin(p_V);
      double cv = Math.Cos(p_V);
      double sh = Math.Sin(p_Hz);
      double ch = Math.Cos(p_Hz);

      Vector reVal = new Vector(sv*sh, sv*ch, cv);
      return reVal;
    }
  }

  /// <summary>
  /// A point in the image
  /// </summary>
  public struct Point
  {
    private static readonly Point _Empty = new Point();
    private double _X;
    private double _Y;

    public Point(double p_X, double p_Y)
    {
      _X = p_X;
      _Y = p_Y;
    }

    /// <summary>
    /// The X value
    /// </summary>
    public double X
    {
      get { return _X; }
      set { _X = value; }
    }

    /// <summary>
    /// The Y value
    /// </summary>
    public double Y
    {
      get { return _Y; }
      set { _Y = value; }
    }

    public static Point Empty
    {
      get { return _Empty; }
    }
  }

  /// <summary>
  /// The size of an image
  /// </summary>
  public struct Size
  {
    private int _Width;
    private int _Height;

    public Size(int p_Width, int p_Height)
    {
      _Width = p_Width;
      _Height = p_Height;
    }

    /// <summary>
    /// The width of an image
    /// </summary>
    public int Width
    {
      get { return _Width; }
      set { _Width = value; }
    }

    /// <summary>
    /// The height of an image
    /// </summary>
    public int Height
    {
      get { return _Height; }
      set { _Height = value; }
    }
  }
}
