/*
 * Feeds raw reply strings to CParser.Translate and checks the Response it builds: the error flag,
 * the error code and the typed Result. The prefix before the colon selects the result type, and
 * the numbered key:value pairs fill it. A malformed reply must throw ExceptionCommandInterface.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Xunit;

namespace Alrinor.Disto.Tests
{
  public class ParserTests
  {
    private static Response Parse(string p_Reply)
    {
      // A new CParser is built for each reply, so nothing carries over from one parsed reply to
      // the next.
      return (Response)new CParser(null).Translate(p_Reply);
    }

    [Fact]
    public void AcknowledgementIsSuccess()
    {
      // "!" is the acknowledgement: no error and error code 0.
      Response response = Parse("im: !\r");
      Assert.False(response.IsError);
      Assert.Equal(0, response.ErrorCode);
    }

    [Fact]
    public void ErrorReplyCarriesItsCode()
    {
      // "@E" followed by digits marks an error; leading zeros drop, so "0996" gives 996, and
      // Result stays null.
      Response response = Parse("get: @E0996");
      Assert.True(response.IsError);
      Assert.Equal(996, response.ErrorCode);
      Assert.Null(response.Result);

      // Trailing whitespace of any kind ends the reply, and the code ends at its last digit.
      Assert.Equal(996, Parse("get: @E0996\n").ErrorCode);
      // Parsing runs on a task with a 5 s limit, so a lexer that never stops at the "!" after the
      // code fails the test instead of hanging it.
      Task<Response> parsing = Task.Run(() => Parse("get: @E0996!"));
      Assert.True(parsing.Wait(5000), "the lexer did not stop after the error code");
      Assert.Equal(996, parsing.Result.ErrorCode);
    }

    [Fact]
    public void AngleReplyGivesASensorDirection()
    {
      // Keys 21 and 22 fill Hz and V, 23 and 24 fill NiHz and NiV, and 75 fills the compensator
      // state.
      SensorDirection direction = (SensorDirection)Parse("ma: 21:0.5 22:1.5707963 23:0.25 24:1.5 75:1").Result;
      Assert.Equal(0.5, direction.Hz, 9);
      Assert.Equal(1.5707963, direction.V, 9);
      Assert.Equal(0.25, direction.NiHz, 9);
      Assert.Equal(1.5, direction.NiV, 9);
      Assert.Equal(1, direction.CompensatorState);
    }

    [Fact]
    public void StringPairTakesTheRestOfTheReply()
    {
      // A value after "#" is a string that runs to the end of the reply, spaces included, as "Lab
      // net 2" shows.
      Assert.Equal("3DDisto", (string)Parse("get: 16:#3DDisto").Result);
      Assert.Equal("Lab net 2", (string)Parse("get: 105:#Lab net 2").Result);

      // In an image reply, 210 and 211 are the crosshair X and Y, and 204 carries the image data
      // after "#".
      SnapshotImage image = (SnapshotImage)Parse("is: 210:400 211:300 204:#AQID").Result;
      Assert.Equal(new byte[] { 1, 2, 3 }, image.Data);
      Assert.Equal(400, image.Crosshair.X);
      Assert.Equal(300, image.Crosshair.Y);
    }

    [Fact]
    public void GetRepliesHaveTheTypesTheirReadersUnbox()
    {
      // The key decides the boxed type: 12 is int, 8 is double even for "123", 60 and 61 are
      // ushort, and 602 is int; casting any of them to another type would throw.
      Assert.Equal(1760123, (int)Parse("get: 12:1760123").Result);
      Assert.Equal(123.5, (double)Parse("get: 8:123.5").Result);
      Assert.Equal(123.0, (double)Parse("get: 8:123").Result);
      Assert.Equal((ushort)6, (ushort)Parse("get: 61:6").Result);
      Assert.Equal((ushort)0, (ushort)Parse("get: 60:0").Result);
      Assert.Equal(0, (int)Parse("pin: 602:0").Result);
    }

    [Fact]
    public void StatusRepliesFillTheirResultTypes()
    {
      SensorBatteryState battery = (SensorBatteryState)Parse("gb: 55:7.4 56:5").Result;
      Assert.Equal(7.4, battery.Voltage, 9);
      Assert.Equal(5, battery.ChargingLevel);

      SensorTemperatures temperatures = (SensorTemperatures)Parse("gt: 51:21.5 52:21.7 53:23").Result;
      Assert.Equal(21.5, temperatures.HzSensor, 9);
      Assert.Equal(21.7, temperatures.VSensor, 9);
      Assert.Equal(23.0, temperatures.EdmSensor, 9);

      // Motor status comes back as a dictionary from axis to value, with 521 for horizontal and
      // 522 for vertical.
      Dictionary<PositioningAxis, int> motors = (Dictionary<PositioningAxis, int>)Parse("gms: 521:1 522:0").Result;
      Assert.Equal(1, motors[PositioningAxis.Horizontal]);
      Assert.Equal(0, motors[PositioningAxis.Vertical]);
    }

    [Theory]
    [InlineData("@E0999")]
    [InlineData("get:")]
    [InlineData("mp: 21:0.5:22:1.5")]
    [InlineData("ma: 21:0.5 31:12.345")]
    [InlineData("gb: 55:7.4 51:20.0")]
    public void MalformedReplyFails(string p_Reply)
    {
      Assert.Throws<ExceptionCommandInterface>(() => Parse(p_Reply));
    }
  }
}
