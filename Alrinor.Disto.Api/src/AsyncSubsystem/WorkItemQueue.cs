/*
 * Runs named callbacks in queued order on one dedicated background thread. The queue object serves
 * as the lock and monitor for every shared field. The worker loop dequeues an item, publishes its
 * name as the running item, and runs the callback outside the lock. Flush blocks until the queue
 * is empty and idle, woken by the pulse the worker sends after each item. Shutdown closes the
 * queue, discards pending items and joins the thread.
 */
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Logging;
using System;
using System.Threading;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    #region delegates
    /// <summary>
    /// Handler for errors
    /// </summary>
    public delegate void ErrorCallbackDelegate(string p_Name, Exception p_Exception);
    #endregion delegates

    #region enums
    public enum EAsyncThreadWakeUpReason
    {
        /// <summary>
        /// Pinned to zero, so the following members count up from one and WakeUpLastItem comes out
        /// as 6.
        /// </summary>
        WakeUpTerminateThread = 0,
        WakeUpCommandNormal,
        WakeUpCommandAboveNormal,
        WakeUpCommandHigh,
        WakeUpImplEvent,
        WakeUpTimeout,
        WakeUpLastItem
    }

    public enum EInterruptReason
    {
        ActionsDone,
        CommandAboveNormal,
        CommandHigh,
        Timeout
    }
    #endregion enums


    internal interface IWorkItemQueue
    {
        bool IsWorkItemRunning
        {
            get;
        }

        string RunningItemName
        {
            get;
        }

        void QueueWorkItem(string p_Name, WaitCallback p_Callback, object p_Parameter);

        void Flush();

        void Shutdown();
    }
    /// <summary>
    /// Runs named work items one after another on its own thread. An exception from an item goes
    /// to the error callback and the queue goes on with the next item.
    /// </summary>
    internal class WorkItemQueue : IWorkItemQueue
    {
        private readonly string _Name;
        private readonly ErrorCallbackDelegate _OnError;
        private readonly ILog _Logger;
        /// <summary>
        /// Each entry holds the item name, the callback and its argument; this object is also the
        /// lock guarding _RunningItemName and _Shutdown.
        /// </summary>
        private readonly System.Collections.Generic.Queue<Tuple<string, WaitCallback, object>> _Items = new System.Collections.Generic.Queue<Tuple<string, WaitCallback, object>>();
        private readonly Thread _Thread;
        /// <summary>
        /// Null while the worker waits; holds the dequeued item's name only while its callback
        /// runs.
        /// </summary>
        private string _RunningItemName;
        private bool _Shutdown;

        public WorkItemQueue(string p_Name, ErrorCallbackDelegate p_OnError, ILog p_Logger)
        {
            _Name = p_Name;
            _OnError = p_OnError;
            _Logger = p_Logger;
            _Thread = new Thread(ThreadMain);
            _Thread.Name = p_Name;
            // A background thread, so a queue that is never shut down does not keep the process
            // alive.
            _Thread.IsBackground = true;
            _Thread.Start();
        }

        public bool IsWorkItemRunning
        {
            get { lock (_Items) { return _RunningItemName != null; } }
        }

        public string RunningItemName
        {
            get { lock (_Items) { return _RunningItemName; } }
        }

        public void QueueWorkItem(string p_Name, WaitCallback p_Callback, object p_Parameter)
        {
            lock (_Items)
            {
                // After Shutdown, new items are dropped without error.
                if (!_Shutdown)
                {
                    _Items.Enqueue(Tuple.Create(p_Name, p_Callback, p_Parameter));
                    Monitor.PulseAll(_Items);
                }
            }
        }

        /// <summary>
        /// Waits until every queued item has run.
        /// </summary>
        public void Flush()
        {
            lock (_Items)
            {
                // The thread check lets a work item call Flush without waiting on itself, which
                // would never end because the running name stays set until that item returns.
                while ((_Items.Count > 0 || _RunningItemName != null) && Thread.CurrentThread != _Thread)
                {
                    Monitor.Wait(_Items);
                }
            }
        }

        /// <summary>
        /// Drops the items not yet started and ends the thread after the running one.
        /// </summary>
        public void Shutdown()
        {
            lock (_Items)
            {
                _Shutdown = true;
                _Items.Clear();
                Monitor.PulseAll(_Items);
            }
            // Called from a work item, Join is skipped because the thread cannot wait for its own
            // end; the loop exits once that item returns.
            if (Thread.CurrentThread != _Thread)
            {
                _Thread.Join();
            }
        }

        private void ThreadMain()
        {
            while (true)
            {
                Tuple<string, WaitCallback, object> item;
                lock (_Items)
                {
                    // Clearing the name and pulsing before waiting is what wakes Flush callers
                    // after each finished item.
                    _RunningItemName = null;
                    Monitor.PulseAll(_Items);
                    while (_Items.Count == 0 && !_Shutdown)
                    {
                        Monitor.Wait(_Items);
                    }
                    if (_Shutdown)
                    {
                        return;
                    }
                    item = _Items.Dequeue();
                    _RunningItemName = item.Item1;
                }
                // The callback runs outside the lock, so queuing, Flush and the properties stay
                // usable while it runs.
                try
                {
                    item.Item2(item.Item3);
                }
                catch (Exception ex)
                {
                    _Logger.Warn(_Name + ": work item " + item.Item1 + " failed", ex);
                    // The error callback is optional; either way the loop goes on with the next
                    // item.
                    if (_OnError != null)
                    {
                        _OnError(item.Item1, ex);
                    }
                }
            }
        }
    }
}
