// Connects to a device (or the stand-in), prints a few values and disconnects.
// Usage: dotnet run --project example -- [device address, default 127.0.0.1]
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.SystemInterface;

public static class Program
{
    private const int WaitMs = 20000;

    public static int Main(string[] p_Args)
    {
        string address = p_Args.Length > 0 ? p_Args[0] : "127.0.0.1";
        SensorInterface sensor = new SensorInterface();
        sensor.InitInstance();
        try
        {
            Wait(sensor.Connect(address));
            Console.WriteLine("state:            " + sensor.SensorData.State);
            Console.WriteLine("device type:      " + sensor.SensorData.DeviceType);
            Console.WriteLine("serial number:    " + Wait(sensor.GetSerialNumber()).Result);
            Console.WriteLine("software version: " + Wait(sensor.GetSoftwareVersion()).Result);
            SensorBatteryState battery = (SensorBatteryState)Wait(sensor.GetBatteryState()).Result;
            Console.WriteLine("battery:          " + battery.Voltage + " V, level " + battery.ChargingLevel);
            SensorPoint point = (SensorPoint)Wait(sensor.MeasurePolar()).Result;
            Console.WriteLine("measured:         Hz={0:F4} V={1:F4} Dist={2:F3} m", point.Hz, point.V, point.Dist);
            // Angles in radians; the call returns when both axes have stopped.
            SensorDirection direction = (SensorDirection)Wait(sensor.PositionAbsolute(1.0, 1.2)).Result;
            Console.WriteLine("moved to:         Hz={0:F4} V={1:F4}", direction.Hz, direction.V);
            Wait(sensor.Disconnect());
            Console.WriteLine("state:            " + sensor.SensorData.State);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("failed: " + e.Message);
            return 1;
        }
        finally
        {
            sensor.ExitInstance();
        }
    }

    /// <summary>
    /// Waits for a call to finish and returns the device's response (null for Connect on some
    /// devices and for Disconnect); an exception of the call is thrown here.
    /// </summary>
    private static Response Wait(SyncObject<Response> p_Call)
    {
        p_Call.Synchronize(WaitMs);
        Response response = p_Call.Result;
        if (response != null && response.IsError)
        {
            throw new Exception("device error @E" + response.ErrorCode);
        }
        return response;
    }
}
