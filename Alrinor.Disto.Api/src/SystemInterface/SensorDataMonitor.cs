/*
 * Runs a background polling loop for a sensor implementation. After each update interval it
 * requests the battery state and the HTime value, then waits for both results. The loop stops when
 * the termination event is signalled or when a poll throws.
 */
using System;
using System.Threading;

using Alrinor.Disto.Api;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
  internal class SensorDataMonitor : ThreadWork
  {
    CSensorImplementation _Context;
    int _UpdateInterval;
    public SensorDataMonitor(string p_ThreadName, CSensorImplementation p_Context, int p_UpdateInterval)
      : base(p_ThreadName)
    {
      _Context = p_Context;
      _UpdateInterval = p_UpdateInterval;
    }

    protected override void ThreadMain()
    {
      bool _KeepGoing = true;
      _Context.Logger.Debug("data monitor started");
      do
      {
        WaitHandle[] __WaitArray = new WaitHandle[] { _TerminationEvent };
        // WaitAny returns 0 when the termination event fires and WaitHandle.WaitTimeout when the
        // interval passes. For example, with an interval of 1000 the next poll starts about one
        // second after the previous one finished.
        int __WaitResult = WaitHandle.WaitAny(__WaitArray, _UpdateInterval);

        // check if we've received a signal to terminate
        if (__WaitResult == 0)
        {
          _KeepGoing = false;
          _Context.Logger.Info("data monitor terminates upon request");
        }
        else
        {
          // no signal from the main thread; means that the timeout occured
          try
          {
            _UpdateData();
          }
          catch (Exception __Error)
          {
            // Any exception from a poll ends the loop for good, and the monitor does not restart
            // itself.
            _KeepGoing = false;
            _Context.Logger.Error("data monitor terminates with error!", __Error);
          }
        }

      } while (_KeepGoing);
      _Context.Logger.Debug("data monitor exited");
    }

    private void _UpdateData()
    {
      SensorInterface __Interface = (SensorInterface)_Context.GetInterface();
      SyncObjArray __WaitArray = new SyncObjArray();
      __WaitArray.Add(__Interface.GetBatteryState());
      __WaitArray.Add(__Interface.GetValue(EDataIdentifier.HTime));
      // Passing the termination event lets this wait end early when shutdown is requested.
      __WaitArray.Synchronize(_TerminationEvent);
    }

  }
}
