/*
 * Exercises the command worker of a SensorInterface with no device. WorkCommand wraps a lambda as
 * a queued Command. WithWorker passes the sensor's _Implementation between InitInstance and
 * ExitInstance. Each test queues commands with AddCommand and waits on their client sync objects
 * to check queue priority, how exceptions reach retained waiters, and WaitOnActionDone results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.SystemInterface;
using Xunit;

namespace Alrinor.Disto.Tests
{
  /// <summary>
  /// The rules of the command worker that every job rests on, on a SensorInterface with no device.
  /// </summary>
  public class FrameworkTests
  {
    /// <summary>
    /// Runs a piece of work on the worker thread as a queued command.
    /// </summary>
    private class WorkCommand : Command
    {
      private readonly Func<StateMachineContext, Command, bool> _Work;

      public WorkCommand(StateMachineContext p_Context, Func<StateMachineContext, Command, bool> p_Work)
        : base(p_Context)
      {
        _Work = p_Work;
      }

      public override bool Execute(SubsystemState p_CurrentState)
      {
        // The lambda's return value becomes Execute's result; the open-command test returns false
        // after retaining its sync object.
        return _Work(_Context, this);
      }
    }

    private static void WithWorker(Action<SubsystemImplementation> p_Test)
    {
      SensorInterface sensor = new SensorInterface();
      sensor.InitInstance();
      try
      {
        p_Test(sensor._Implementation);
      }
      finally
      {
        sensor.ExitInstance();
      }
    }

    [Fact]
    public void HigherQueuesRunFirst()
    {
      WithWorker(impl =>
      {
        ManualResetEventSlim release = new ManualResetEventSlim();
        List<string> order = new List<string>();
        // This command holds the worker until release is set, so the next three are all queued
        // before any of them runs.
        impl.AddCommand(new WorkCommand(impl, (c, cmd) => release.Wait(5000)), EAsyncCallQueue.QueueNormal);
        Command last = new WorkCommand(impl, (c, cmd) => { order.Add("normal"); return true; });
        impl.AddCommand(last, EAsyncCallQueue.QueueNormal);
        impl.AddCommand(new WorkCommand(impl, (c, cmd) => { order.Add("above"); return true; }), EAsyncCallQueue.QueueAboveNormal);
        impl.AddCommand(new WorkCommand(impl, (c, cmd) => { order.Add("high"); return true; }), EAsyncCallQueue.QueueHigh);
        release.Set();
        // The normal command runs last, so once its sync object completes the order list is final.
        last.GetClientSyncObj().Synchronize(5000);
        Assert.Equal(new[] { "high", "above", "normal" }, order);
      });
    }

    [Fact]
    public void CleanupExceptionReleasesTheCallerAndTheRetainedWaiter()
    {
      WithWorker(impl =>
      {
        // An open command, as a move is while the axes turn.
        Command open = new WorkCommand(impl, (c, cmd) => { impl.RetainClientSyncObj(cmd); return false; });
        impl.AddCommand(open, EAsyncCallQueue.QueueNormal);
        // The exception from this command must reach both its own caller and the sync object
        // retained by the open command queued ahead of it.
        Command failing = new WorkCommand(impl, (c, cmd) => { throw new ExceptionCleanupStop(new InvalidOperationException()); });
        impl.AddCommand(failing, EAsyncCallQueue.QueueNormal);
        Assert.Throws<ExceptionCleanupStop>(() => failing.GetClientSyncObj().Synchronize(5000));
        Assert.Throws<ExceptionCleanupStop>(() => open.GetClientSyncObj().Synchronize(5000));
      });
    }

    [Fact]
    public void WaitOnActionDoneTellsTimeoutFromCompletion()
    {
      WithWorker(impl =>
      {
        // Each variable starts at the opposite of its expected value, so a wait that never assigns
        // it fails the test.
        EInterruptReason timedOut = EInterruptReason.ActionsDone, done = EInterruptReason.Timeout;
        Command wait = new WorkCommand(impl, (c, cmd) =>
        {
          // This SyncObject is never signalled, so the 50 limit expires and the wait returns
          // Timeout.
          timedOut = c.WaitOnActionDone(new SyncObject(), WaitMask.ReplyOrException, 50);
          SyncObject late = new SyncObject();
          ThreadPool.QueueUserWorkItem(_ => late.SignalCompletion("reply"));
          // The second object is signalled from the thread pool, so this wait ends with
          // ActionsDone before its limit.
          done = c.WaitOnActionDone(late, WaitMask.ReplyOrException, 5000);
          return true;
        });
        impl.AddCommand(wait, EAsyncCallQueue.QueueNormal);
        wait.GetClientSyncObj().Synchronize(10000);
        Assert.Equal(EInterruptReason.Timeout, timedOut);
        Assert.Equal(EInterruptReason.ActionsDone, done);
      });
    }
  }
}
