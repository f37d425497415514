using System;
using Alrinor.Disto.Api.GeoMath;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class GeoMathTests
  {
    private const double Eps = 1e-9;

    [Fact]
    public void AngleNormalisesAndFindsTheShortestWay()
    {
      Assert.Equal(1.5 * Math.PI, Angle.NormalAbsolute(-0.5 * Math.PI), 9);
      Assert.Equal(-0.5 * Math.PI, Angle.NormalRelative(1.5 * Math.PI), 9);
      Assert.Equal(-Math.PI, Angle.NormalRelative(Math.PI), 9);
      // From 350 to 10 degrees the shortest way is +20 degrees, over zero.
      Assert.Equal(20.0 / 180.0 * Math.PI, Angle.GetShortest(350.0 / 180.0 * Math.PI, 10.0 / 180.0 * Math.PI), 9);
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
      Assert.False(Vector.AreParallel(east, -1.0 * east, Eps, true));
      // A zero-length vector has no angle.
      Assert.True(double.IsNaN(east.GetAngle(new Vector(0, 0, 0))));
    }
  }
}
