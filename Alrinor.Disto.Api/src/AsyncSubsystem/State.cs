using System;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// A state of a state machine. Do runs on entry, on the worker thread.
    /// </summary>
    internal abstract class State
    {
        /// <summary>
        /// Runs when the state is entered; p_Parameters holds the extra arguments of
        /// ChangeState, or null when there are none.
        /// </summary>
        internal virtual void Do(StateMachineContext p_Context, object[] p_Parameters)
        {
        }

        /// <summary>
        /// Runs on the start state once the machine is built.
        /// </summary>
        internal virtual void Startup(StateMachineContext p_Context)
        {
        }

        /// <summary>
        /// Runs on the current state when the subsystem exits.
        /// </summary>
        internal virtual void Shutdown(StateMachineContext p_Context)
        {
        }

        /// <summary>
        /// The history entry this state leaves when another state is entered; null leaves the
        /// history as it is.
        /// </summary>
        internal virtual State SaveHistory(StateMachineContext p_Context)
        {
            return null;
        }
    }

    /// <summary>
    /// A state with the cleanup and timer handlers the subsystem calls.
    /// </summary>
    internal abstract class SubsystemState : State
    {
        /// <summary>
        /// Non-fatal cleanup after an ExceptionCleanupStop.
        /// </summary>
        public virtual void CleanupStop(StateMachineContext p_Context, Exception p_ExceptionContext)
        {
        }

        /// <summary>
        /// Fatal cleanup after an ExceptionCleanupInitialize.
        /// </summary>
        internal virtual void CleanupInitialize(StateMachineContext p_Context, Exception p_ExceptionContext)
        {
        }

        internal virtual void DeviceConnectionLost(StateMachineContext p_Context)
        {
        }

        /// <summary>
        /// Runs when the timer armed by StartTimer expires.
        /// </summary>
        internal virtual void ProcessTimer(StateMachineContext p_Context)
        {
        }
    }
}
