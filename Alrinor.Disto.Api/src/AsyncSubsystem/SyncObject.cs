using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// Completion of an asynchronous request: pending until it is signalled, with or without a
    /// result, or given an exception. The first completion counts; later ones change nothing.
    /// Waiters are woken on completion, and an attached exception is rethrown to them.
    /// </summary>
    public class SyncObject
    {
        #region members
        private readonly ManualResetEvent _Event;
        private object _Result;
        private Exception _Exception;
        #endregion

        #region construction
        /// <summary>
        /// Creates a pending sync object.
        /// </summary>
        public SyncObject()
            : this(false)
        {
        }

        /// <summary>
        /// Creates a sync object that is pending (false) or already completed (true).
        /// </summary>
        public SyncObject(bool p_Signaled)
        {
            _Event = new ManualResetEvent(p_Signaled);
        }
        #endregion

        #region properties
        /// <summary>
        /// True once the object was signalled or given an exception.
        /// </summary>
        public bool IsCompleted
        {
            get { return _Event.WaitOne(0); }
        }

        /// <summary>
        /// The exception attached to this object, or null.
        /// </summary>
        public Exception Exception
        {
            get { return _Exception; }
        }

        /// <summary>
        /// The object given to SignalCompletion, or null. Rethrows an attached exception.
        /// </summary>
        public object ResultObject
        {
            get
            {
                ThrowIfFailed();
                return _Result;
            }
        }

        /// <summary>
        /// Set when the object completes.
        /// </summary>
        public WaitHandle WaitHandle
        {
            get { return _Event; }
        }
        #endregion

        #region methods
        /// <summary>
        /// Completes the object without a result.
        /// </summary>
        public void SignalCompletion()
        {
            Complete(null, null);
        }

        /// <summary>
        /// Completes the object with a result; the waiting threads are woken.
        /// </summary>
        public void SignalCompletion(object p_Result)
        {
            Complete(p_Result, null);
        }

        /// <summary>
        /// Completes the object with an exception, which every waiter gets.
        /// </summary>
        public void AttachException(Exception p_Exception)
        {
            Complete(null, p_Exception);
        }

        /// <summary>
        /// Waits until the object completes; rethrows an attached exception.
        /// </summary>
        public void Synchronize()
        {
            _Event.WaitOne();
            ThrowIfFailed();
        }

        /// <summary>
        /// Waits at most p_TimeoutMs milliseconds; throws ExceptionTimeout when the time runs out
        /// and rethrows an attached exception.
        /// </summary>
        public void Synchronize(int p_TimeoutMs)
        {
            if (!_Event.WaitOne(p_TimeoutMs))
            {
                throw new ExceptionTimeout();
            }
            ThrowIfFailed();
        }

        private void Complete(object p_Result, Exception p_Exception)
        {
            lock (_Event)
            {
                if (_Event.WaitOne(0))
                {
                    return;
                }
                _Result = p_Result;
                _Exception = p_Exception;
                _Event.Set();
            }
        }

        internal void ThrowIfFailed()
        {
            if (_Exception != null)
            {
                ExceptionDispatchInfo.Capture(_Exception).Throw();
            }
        }
        #endregion
    }

    /// <summary>
    /// A sync object whose result has the type T.
    /// </summary>
    public class SyncObject<T> : SyncObject
    {
        /// <summary>
        /// Creates a pending sync object.
        /// </summary>
        public SyncObject()
        {
        }

        /// <summary>
        /// Creates a sync object that is pending (false) or already completed (true).
        /// </summary>
        public SyncObject(bool p_Signaled)
            : base(p_Signaled)
        {
        }

        /// <summary>
        /// The result given to SignalCompletion; rethrows an attached exception.
        /// </summary>
        public T Result
        {
            get { return (T)ResultObject; }
        }
    }

    /// <summary>
    /// A list of sync objects that are completed and awaited together.
    /// </summary>
    internal class SyncObjArray : IEnumerable<SyncObject>
    {
        private readonly List<SyncObject> _SyncObjs = new List<SyncObject>();

        public void Add(SyncObject p_SyncObj)
        {
            lock (_SyncObjs)
            {
                _SyncObjs.Add(p_SyncObj);
            }
        }

        public void Clear()
        {
            lock (_SyncObjs)
            {
                _SyncObjs.Clear();
            }
        }

        /// <summary>
        /// Completes every object that is still pending.
        /// </summary>
        public void SignalCompletion()
        {
            foreach (SyncObject syncObj in this)
            {
                syncObj.SignalCompletion();
            }
        }

        /// <summary>
        /// Waits for every object; rethrows the first attached exception.
        /// </summary>
        public void Synchronize()
        {
            Synchronize(null, Timeout.Infinite);
        }

        /// <summary>
        /// Waits for every object, or until p_Abort is set.
        /// </summary>
        public void Synchronize(WaitHandle p_Abort)
        {
            Synchronize(p_Abort, Timeout.Infinite);
        }

        /// <summary>
        /// Returns when every object completed or p_Abort is set; throws ExceptionTimeout once
        /// p_TimeoutMs has elapsed and rethrows the first attached exception.
        /// </summary>
        public void Synchronize(WaitHandle p_Abort, int p_TimeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(p_TimeoutMs);
            foreach (SyncObject syncObj in this)
            {
                int remaining = Timeout.Infinite;
                if (p_TimeoutMs != Timeout.Infinite)
                {
                    remaining = Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
                }
                WaitHandle[] handles = (p_Abort == null) ? new WaitHandle[] { syncObj.WaitHandle } : new WaitHandle[] { syncObj.WaitHandle, p_Abort };
                int index = WaitHandle.WaitAny(handles, remaining);
                if (index == WaitHandle.WaitTimeout)
                {
                    throw new ExceptionTimeout();
                }
                if (index == 1)
                {
                    return;
                }
                syncObj.ThrowIfFailed();
            }
        }

        public IEnumerator<SyncObject> GetEnumerator()
        {
            lock (_SyncObjs)
            {
                return new List<SyncObject>(_SyncObjs).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
