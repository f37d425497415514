using System.Threading;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// A worker that runs ThreadMain on its own named thread until it is told to terminate.
    /// </summary>
    internal abstract class ThreadWork
    {
        private readonly string _ThreadName;
        private Thread _Thread;

        /// <summary>
        /// Set by Terminate; ThreadMain polls it and ends its loop.
        /// </summary>
        protected ManualResetEvent _TerminationEvent = new ManualResetEvent(false);

        protected ThreadWork(string p_ThreadName)
        {
            _ThreadName = p_ThreadName;
        }

        /// <summary>
        /// Starts ThreadMain on a new background thread.
        /// </summary>
        public void Start()
        {
            _TerminationEvent.Reset();
            _Thread = new Thread(ThreadMain);
            _Thread.Name = _ThreadName;
            _Thread.IsBackground = true;
            _Thread.Start();
        }

        protected abstract void ThreadMain();

        /// <summary>
        /// Sets the termination event and waits for the thread to end (unless called from it).
        /// </summary>
        public virtual void Terminate()
        {
            _TerminationEvent.Set();
            if (_Thread != null && _Thread != Thread.CurrentThread)
            {
                _Thread.Join();
            }
        }
    }
}
