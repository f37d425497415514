// Stand-in for the motorised laser measuring device (not the device's firmware), used to run the
// client library on loopback: the console program. It starts a StandInDevice and sends every line
// typed on stdin as an event (e.g. "EvKey: 5 d", "EvBat", "EvMsg: sW 1", "EvLev: 3").
using System;
using System.Threading;

namespace Alrinor.Disto.DeviceStandIn
{
    public static class Program
    {
        public static int Main(string[] p_Args)
        {
            StandInOptions options;
            try
            {
                options = StandInOptions.Parse(p_Args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(StandInOptions.Usage);
                return 2;
            }
            options.Log = Console.Out;

            using (StandInDevice device = new StandInDevice(options))
            using (ManualResetEvent exit = new ManualResetEvent(false))
            {
                device.Start();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; exit.Set(); };
                // At the end of stdin (e.g. under CI) the device keeps running until it is killed.
                Thread input = new Thread(() =>
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        if (line.Length > 0 && !device.SendEvent(line))
                        {
                            Console.Error.WriteLine("no session with an event channel: not sent: " + line);
                        }
                    }
                }) { IsBackground = true };
                input.Start();
                exit.WaitOne();
            }
            return 0;
        }
    }
}
