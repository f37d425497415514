using System.Collections.Generic;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// Holds the states, the actions and the waiters of a state machine. BuildStateMachine
    /// returns the start state, CreateActions the actions, each looked up by its id.
    /// </summary>
    internal abstract class StateMachineEngine
    {
        #region members
        protected StateMachineContext _Context;

        /// <summary>
        /// Signalled and awaited when the machine is deleted.
        /// </summary>
        protected SyncObject _StepSyncObj = new SyncObject();

        private readonly Dictionary<uint, Action> _Actions = new Dictionary<uint, Action>();
        private State _CurrentState;
        private State _History;

        /// <summary>
        /// The caller of an open move, completed once both axes have stopped.
        /// </summary>
        private SyncObject _ClientSyncObj;
        #endregion

        protected StateMachineEngine(StateMachineContext p_Context)
        {
            _Context = p_Context;
        }

        #region state machine
        protected abstract State BuildStateMachine();

        protected abstract Action[] CreateActions();

        public virtual void DeleteStateMachine()
        {
        }

        /// <summary>
        /// Called on every transition, before the new state's Do.
        /// </summary>
        protected virtual void OnStateChange(State p_State, object[] p_Parameters)
        {
        }

        /// <summary>
        /// Cancels the actions that were not released and hands the exception to the waiting
        /// caller of a move.
        /// </summary>
        public virtual void Cleanup(ExceptionCleanup p_Exception)
        {
            foreach (Action action in _Actions.Values)
            {
                if (action.IsPending)
                {
                    action.Cancel(p_Exception);
                    action.Done();
                }
            }
            lock (this)
            {
                AttachException(ref _ClientSyncObj, p_Exception);
            }
        }

        /// <summary>
        /// Hands the exception to the sync object in the slot, if any, and empties the slot.
        /// </summary>
        protected static void AttachException(ref SyncObject p_SyncObj, ExceptionCleanup p_Exception)
        {
            if (p_SyncObj != null)
            {
                p_SyncObj.AttachException(p_Exception);
                p_SyncObj = null;
            }
        }

        public State GetCurrentState()
        {
            return _CurrentState;
        }

        internal State Build()
        {
            State start = BuildStateMachine();
            foreach (Action action in CreateActions())
            {
                _Actions.Add(action.ActionID, action);
            }
            return start;
        }

        internal Action GetAction(uint p_ActionID)
        {
            return _Actions[p_ActionID];
        }

        internal void SetState(State p_State, object[] p_Parameters)
        {
            _CurrentState = p_State;
            OnStateChange(p_State, p_Parameters);
        }

        internal void SaveHistory()
        {
            State history = (_CurrentState == null) ? null : _CurrentState.SaveHistory(_Context);
            if (history != null)
            {
                _History = history;
            }
        }

        internal State GetHistory()
        {
            return _History;
        }
        #endregion

        #region client sync object
        internal void RetainClientSyncObj(SyncObject p_SyncObj)
        {
            lock (this)
            {
                _ClientSyncObj = p_SyncObj;
            }
        }

        /// <summary>
        /// Adds the waiting caller of a move, if any.
        /// </summary>
        internal void AddClientSyncObjToSignal(ref SyncObjArray p_SyncObjArray)
        {
            lock (this)
            {
                if (null != _ClientSyncObj) p_SyncObjArray.Add(_ClientSyncObj);
            }
        }

        /// <summary>
        /// Drops the retained caller if it is in the array that is being completed.
        /// </summary>
        internal void ClearClientSyncObj(SyncObjArray p_SyncObjArray)
        {
            lock (this)
            {
                foreach (SyncObject syncObj in p_SyncObjArray)
                {
                    if (syncObj == _ClientSyncObj) _ClientSyncObj = null;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// The masks WaitOnActionDone takes.
    /// </summary>
    internal static class WaitMask
    {
        /// <summary>
        /// The wait ends when the awaited sync object completes with a reply (3) or an
        /// exception (64).
        /// </summary>
        public const uint ReplyOrException = 67;
    }
}
