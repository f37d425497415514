using System;
using System.Collections.Generic;
using System.Threading;
using Alrinor.Disto.Api.Logging;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// Runs a state machine on one worker thread. Commands wait in three queues
    /// (High &gt; AboveNormal &gt; Normal) and are handed to the current state one at a time;
    /// a state change runs the new state's Do after the current step has returned.
    /// </summary>
    internal abstract class StateMachineContext
    {
        #region members
        private static readonly ILog _FrameworkLogger = LogManager.GetLogger("AsyncSubsystem");

        protected StateMachineEngine _StateMachineEngine;

        private readonly Queue<Command>[] _Queues = new Queue<Command>[(int)EAsyncCallQueue.QueueLastItem];
        private readonly AutoResetEvent _QueueEvent = new AutoResetEvent(false);
        private readonly ManualResetEvent _TerminateEvent = new ManualResetEvent(false);
        private Thread _Worker;
        private bool _Terminated;

        private Command _CurrentCommand;
        private EAsyncCallQueue _CurrentQueue = EAsyncCallQueue.QueueLastItem;

        private State _PendingState;
        private object[] _PendingParameters;

        private double _TimerInterval;
        private DateTime _TimerDeadline = DateTime.MaxValue;
        #endregion

        protected StateMachineContext()
        {
            for (int i = 0; i < _Queues.Length; i++)
            {
                _Queues[i] = new Queue<Command>();
            }
        }

        #region commands
        /// <summary>
        /// Queues a command; the worker runs it after the commands of higher or equal priority
        /// that are already waiting.
        /// </summary>
        internal void AddCommand(Command p_Command, EAsyncCallQueue p_Queue)
        {
            lock (_Queues)
            {
                if (!_Terminated)
                {
                    _Queues[(int)p_Queue].Enqueue(p_Command);
                    _QueueEvent.Set();
                    return;
                }
            }
            p_Command.AttachException(new ExceptionInvalidState());
        }

        public Command GetCurrentCommandContext()
        {
            return _CurrentCommand;
        }

        private Command Dequeue(out EAsyncCallQueue p_Queue)
        {
            lock (_Queues)
            {
                for (int i = 0; i < _Queues.Length; i++)
                {
                    if (_Queues[i].Count > 0)
                    {
                        p_Queue = (EAsyncCallQueue)i;
                        return _Queues[i].Dequeue();
                    }
                }
            }
            p_Queue = EAsyncCallQueue.QueueLastItem;
            return null;
        }
        #endregion

        #region worker
        /// <summary>
        /// Builds the machine, runs Startup on the start state and starts the worker thread.
        /// </summary>
        internal void StartStateMachine(string p_ThreadName)
        {
            State start = _StateMachineEngine.Build();
            Step(delegate { start.Startup(this); });
            _Worker = new Thread(WorkerMain);
            _Worker.Name = p_ThreadName;
            _Worker.IsBackground = true;
            _Worker.Start();
        }

        /// <summary>
        /// Stops the worker after the step it runs and fails the commands still queued.
        /// </summary>
        internal void StopStateMachine()
        {
            List<Command> dropped = new List<Command>();
            lock (_Queues)
            {
                if (_Terminated)
                {
                    return;
                }
                _Terminated = true;
                foreach (Queue<Command> queue in _Queues)
                {
                    dropped.AddRange(queue);
                    queue.Clear();
                }
            }
            _TerminateEvent.Set();
            if (_Worker != null && _Worker != Thread.CurrentThread)
            {
                _Worker.Join();
            }
            foreach (Command command in dropped)
            {
                command.AttachException(new ExceptionInvalidState());
            }
        }

        /// <summary>
        /// Runs the current state's Shutdown, then deletes the machine.
        /// </summary>
        internal void DeleteStateMachine()
        {
            SubsystemState state = _StateMachineEngine.GetCurrentState() as SubsystemState;
            if (state != null)
            {
                Step(delegate { state.Shutdown(this); });
            }
            _StateMachineEngine.DeleteStateMachine();
        }

        private void WorkerMain()
        {
            WaitHandle[] handles = new WaitHandle[] { _TerminateEvent, _QueueEvent };
            while (!_TerminateEvent.WaitOne(0))
            {
                EAsyncCallQueue queue;
                Command command = Dequeue(out queue);
                if (command != null)
                {
                    RunCommand(command, queue);
                    continue;
                }
                int wait = Timeout.Infinite;
                if (_TimerDeadline != DateTime.MaxValue)
                {
                    wait = Math.Max(0, (int)Math.Ceiling((_TimerDeadline - DateTime.UtcNow).TotalMilliseconds));
                }
                if (WaitHandle.WaitAny(handles, wait) == WaitHandle.WaitTimeout)
                {
                    _TimerDeadline = DateTime.MaxValue;
                    SubsystemState state = (SubsystemState)_StateMachineEngine.GetCurrentState();
                    Step(delegate { state.ProcessTimer(this); });
                }
            }
        }

        private void RunCommand(Command p_Command, EAsyncCallQueue p_Queue)
        {
            _CurrentCommand = p_Command;
            _CurrentQueue = p_Queue;
            try
            {
                bool complete = false;
                Exception error = Step(delegate { complete = p_Command.Execute((SubsystemState)_StateMachineEngine.GetCurrentState()); });
                if (error != null)
                {
                    p_Command.AttachException(error);
                }
                else if (complete)
                {
                    p_Command.SignalCompletion();
                }
            }
            finally
            {
                _CurrentCommand = null;
                _CurrentQueue = EAsyncCallQueue.QueueLastItem;
            }
        }

        /// <summary>
        /// Runs one step and the Do of every state it enters. A cleanup exception runs the
        /// engine's Cleanup and the current state's CleanupStop or CleanupInitialize. Returns
        /// the exception the step ended with, or null.
        /// </summary>
        private Exception Step(ThreadStart p_Step)
        {
            Exception error = null;
            ThreadStart step = p_Step;
            // A cleanup that fails again is retried a few times at most.
            for (int attempt = 0; step != null && attempt < 4; attempt++)
            {
                try
                {
                    step();
                    step = null;
                    while (_PendingState != null)
                    {
                        State state = _PendingState;
                        object[] parameters = _PendingParameters;
                        _PendingState = null;
                        _PendingParameters = null;
                        state.Do(this, parameters);
                    }
                }
                catch (Exception ex)
                {
                    _PendingState = null;
                    _PendingParameters = null;
                    step = null;
                    if (error == null)
                    {
                        error = ex;
                    }
                    _FrameworkLogger.Warn("state machine step failed in state " + _StateMachineEngine.GetCurrentState(), ex);
                    ExceptionCleanup cleanup = ex as ExceptionCleanup;
                    if (cleanup != null)
                    {
                        SubsystemState state = (SubsystemState)_StateMachineEngine.GetCurrentState();
                        _StateMachineEngine.Cleanup(cleanup);
                        if (cleanup is ExceptionCleanupStop)
                        {
                            step = delegate { state.CleanupStop(this, cleanup); };
                        }
                        else
                        {
                            step = delegate { state.CleanupInitialize(this, cleanup); };
                        }
                    }
                }
            }
            return error;
        }
        #endregion

        #region states and actions
        public Action GetAction(uint p_ActionID)
        {
            return _StateMachineEngine.GetAction(p_ActionID);
        }

        public StateMachineEngine GetStateMachineEngine()
        {
            return _StateMachineEngine;
        }

        public State GetCurrentState()
        {
            return _StateMachineEngine.GetCurrentState();
        }

        /// <summary>
        /// Enters p_State; its Do gets p_Parameters, or null when none are given.
        /// </summary>
        public void ChangeState(State p_State, params object[] p_Parameters)
        {
            ChangeState(p_State, null, p_Parameters);
        }

        /// <summary>
        /// Runs the action's request, then enters p_State; its Do runs once the current step
        /// has returned and reads the request's sync object through GetServerSyncObj.
        /// </summary>
        public void ChangeState(State p_State, Action p_Action, params object[] p_Parameters)
        {
            _StateMachineEngine.SaveHistory();
            EnterState(p_State, p_Action, p_Parameters);
        }

        /// <summary>
        /// Returns to the state saved as history.
        /// </summary>
        public void RestoreHistory()
        {
            EnterState(_StateMachineEngine.GetHistory(), null, null);
        }

        private void EnterState(State p_State, Action p_Action, object[] p_Parameters)
        {
            if (p_Action != null)
            {
                p_Action.Execute();
            }
            object[] parameters = (p_Parameters == null || p_Parameters.Length == 0) ? null : p_Parameters;
            _StateMachineEngine.SetState(p_State, parameters);
            _PendingState = p_State;
            _PendingParameters = parameters;
        }

        /// <summary>
        /// Waits without a time limit for the sync object.
        /// </summary>
        public EInterruptReason WaitOnActionDone(SyncObject p_SyncObj)
        {
            return WaitOnActionDone(p_SyncObj, WaitMask.ReplyOrException, Timeout.Infinite);
        }

        /// <summary>
        /// Waits for the sync object (when p_Mask holds WaitMask.ReplyOrException), a command of
        /// higher priority than the running one, the end of the subsystem (CommandHigh) or
        /// p_TimeoutMs milliseconds, and says which came first.
        /// </summary>
        public EInterruptReason WaitOnActionDone(SyncObject p_SyncObj, uint p_Mask, int p_TimeoutMs)
        {
            bool waitOnSyncObj = (p_Mask & WaitMask.ReplyOrException) != 0;
            if (waitOnSyncObj && (p_SyncObj == null || p_SyncObj.IsCompleted))
            {
                return EInterruptReason.ActionsDone;
            }
            List<WaitHandle> handles = new List<WaitHandle>();
            handles.Add(_TerminateEvent);
            handles.Add(_QueueEvent);
            if (waitOnSyncObj)
            {
                handles.Add(p_SyncObj.WaitHandle);
            }
            DateTime deadline = (p_TimeoutMs == Timeout.Infinite) ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(p_TimeoutMs);
            while (true)
            {
                int wait = Timeout.Infinite;
                if (deadline != DateTime.MaxValue)
                {
                    wait = Math.Max(0, (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds));
                }
                int index = WaitHandle.WaitAny(handles.ToArray(), wait);
                if (index == WaitHandle.WaitTimeout)
                {
                    return EInterruptReason.Timeout;
                }
                if (index == 0)
                {
                    return EInterruptReason.CommandHigh;
                }
                if (index == 2)
                {
                    return EInterruptReason.ActionsDone;
                }
                lock (_Queues)
                {
                    if (_CurrentQueue > EAsyncCallQueue.QueueHigh && _Queues[(int)EAsyncCallQueue.QueueHigh].Count > 0)
                    {
                        return EInterruptReason.CommandHigh;
                    }
                    if (_CurrentQueue > EAsyncCallQueue.QueueAboveNormal && _Queues[(int)EAsyncCallQueue.QueueAboveNormal].Count > 0)
                    {
                        return EInterruptReason.CommandAboveNormal;
                    }
                }
            }
        }
        #endregion

        #region timer
        /// <summary>
        /// Arms the timer; when it expires, the worker runs the current state's ProcessTimer.
        /// </summary>
        public void StartTimer(double p_Ms)
        {
            _TimerInterval = p_Ms;
            _TimerDeadline = DateTime.UtcNow.AddMilliseconds(p_Ms);
        }

        public void StopTimer()
        {
            _TimerDeadline = DateTime.MaxValue;
        }

        /// <summary>
        /// The interval the timer was armed with last, in milliseconds.
        /// </summary>
        public double TimerInterval
        {
            get { return _TimerInterval; }
        }
        #endregion
    }
}
