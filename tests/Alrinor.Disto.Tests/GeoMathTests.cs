/*
 * Checks GeoMath results by worked examples, with all angles in radians. It covers angle
 * normalisation and shortest turns, vector products and angles, and SensorPoint distances and face
 * conversion. It also checks the starting state of SensorDirection and SensorIncline and a
 * LiveImagePixelConverter round trip between image pixels and directions.
 */
using System;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class GeoMathTests
  {
    private const double Eps = 1e-9;

    [Fact]
    public void AngleNormalisesAndFindsTheShortestWay()
    {
      // NormalAbsolute maps into one turn starting at zero: -0.5π plus 2π gives 1.5π.
      Assert.Equal(1.5 * Math.PI, Angle.NormalAbsolute(-0.5 * Math.PI), 9);
      Assert.Equal(-0.5 * Math.PI, Angle.NormalRelative(1.5 * Math.PI), 9);
      // NormalRelative keeps the range that starts at -π, so π itself comes out as -π.
      Assert.Equal(-Math.PI, Angle.NormalRelative(Math.PI), 9);
      // From 350 to 10 degrees the shortest way is +20 degrees, over zero.
      Assert.Equal(20.0 / 180.0 * Math.PI, Angle.GetShortest(350.0 / 180.0 * Math.PI, 10.0 / 180.0 * Math.PI), 9);
      // The result is signed: going from 0.5π back to 0.25π is -0.25π.
      Assert.Equal(-0.25 * Math.PI, Angle.GetShortest(0.5 * Math.PI, 0.25 * Math.PI), 9);
    }

    [Fact]
    public void VectorProductsAndAngles()
    {
      Vector east = new Vector(1, 0, 0);
      Vector north = new Vector(0, 1, 0);
      Vector up = Vector.CrossProduct(east, north);
      Assert.Equal(1.0, up.DeltaH, 9);
      Assert.Equal(0.0, Vector.ScalarProduct(east, north), 9);
      Assert.Equal(0.5 * Math.PI, east.GetAngle(north), 9);
      Assert.True(Vector.AreParallel(east, -1.0 * east, Eps, false));
      // With the last argument true, vectors pointing in opposite directions no longer count as
      // parallel.
      Assert.False(Vector.AreParallel(east, -1.0 * east, Eps, true));
      // A zero-length vector has no angle.
      Assert.True(double.IsNaN(east.GetAngle(new Vector(0, 0, 0))));
    }

    [Fact]
    public void SensorPointDistancesAndFaceOne()
    {
      SensorPoint a = new SensorPoint(0.0, 0.5 * Math.PI, 3.0, 0.0, 0.5 * Math.PI, InclinationPlaneState.Identical, 1);
      SensorPoint b = new SensorPoint(0.5 * Math.PI, 0.5 * Math.PI, 4.0, 0.5 * Math.PI, 0.5 * Math.PI, InclinationPlaneState.Identical, 1);
      // Point a has V 0.5π, so its whole distance 3 is horizontal and its vertical distance is 0.
      // Point b lies 4 away a quarter turn further in Hz, so the two horizontal legs form a 3-4-5
      // triangle.
      Assert.Equal(3.0, a.GetHorDist(), 9);
      Assert.Equal(0.0, a.GetVertDist(), 9);
      Assert.Equal(5.0, a.GetHorDist(b), 9);
      Assert.Equal(0.0, a.GetHorDist(a));
      // Face two (V beyond PI) turns Hz by PI and mirrors V; the distance is kept.
      SensorPoint one = new SensorPoint(0.25 * Math.PI, 1.5 * Math.PI, 2.0, 0.25 * Math.PI, 1.5 * Math.PI, InclinationPlaneState.Identical, 1).GetInFaceOne();
      Assert.Equal(1.25 * Math.PI, one.Hz, 9);
      Assert.Equal(0.5 * Math.PI, one.V, 9);
      Assert.Equal(2.0, one.Dist, 9);
      Assert.Contains(" NiHz=", one.ToString());
    }

    [Fact]
    public void DirectionAndInclineStartUndefinedAndUpToDate()
    {
      SensorDirection direction = new SensorDirection();
      Assert.True(double.IsNaN(direction.Hz));
      Assert.Equal((int)InclinationPlaneState.UpToDate, direction.CompensatorState);
      // Worked: V 1.75π becomes 2π minus 1.75π, which is 0.25π, and Hz 0 becomes π.
      SensorDirection faceOne = new SensorDirection(0.0, 1.75 * Math.PI, 0.0, 0.25 * Math.PI, 1).GetInFaceOne();
      Assert.Equal(Math.PI, faceOne.Hz, 9);
      Assert.Equal(0.25 * Math.PI, faceOne.V, 9);
      Assert.Equal(0.0, faceOne.NiHz, 9);
      Assert.Equal((int)InclinationPlaneState.UpToDate, new SensorIncline(false).CompensatorState);
    }

    [Fact]
    public void PixelConverterRoundTripsAnImagePoint()
    {
      LiveImagePixelConverter converter = new LiveImagePixelConverter(EDeviceType.Disto3D, new Size(640, 480));
      converter.UpdateValues(new SensorDirection(0.3, 1.4, 0.3, 1.4, 1), VerticalAxisFace.One, ImageZoom.Normal, new Point(320, 240));
      SensorDirection polar = converter.ToPolarCoordinates(new Point(400, 200));
      // Hz and V are NaN here, so only NiHz, NiV and the distance carry the direction back to the
      // image.
      Point back = converter.ToImagePoint(new SensorPoint(double.NaN, double.NaN, 1.0, polar.NiHz, polar.NiV, InclinationPlaneState.UpToDate, 0));
      Assert.Equal(400.0, back.X, 6);
      Assert.Equal(200.0, back.Y, 6);
      // The crosshair is the optical axis itself.
      Assert.Equal(0.3, converter.ToPolarCoordinates(new Point(320, 240)).NiHz, 9);
      // GetOpticsConstant has no value for UnknownDevice and throws ArgumentOutOfRangeException.
      Assert.Throws<ArgumentOutOfRangeException>(() => LiveImagePixelConverter.GetOpticsConstant(EDeviceType.UnknownDevice));
    }
  }
}
