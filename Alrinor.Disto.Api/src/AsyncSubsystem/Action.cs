global using Action = Alrinor.Disto.Api.AsyncSubsystem.Action;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// A request that a state sends when it is entered. Each action is created once, registered
    /// under its id and shared; ExecuteAction sends the request and returns the sync object of
    /// its reply. Done releases the action, so it can be reused.
    /// </summary>
    internal abstract class Action
    {
        #region members
        private readonly uint _ActionID;
        private bool _Pending;

        /// <summary>
        /// The context the action was created for.
        /// </summary>
        protected StateMachineContext _Context;

        /// <summary>
        /// The sync object of the request sent last.
        /// </summary>
        protected SyncObject _ServerSyncObj;
        #endregion

        protected Action(uint p_ActionID, StateMachineContext p_Context)
        {
            _ActionID = p_ActionID;
            _Context = p_Context;
        }

        /// <summary>
        /// The id the action is registered under.
        /// </summary>
        public uint ActionID
        {
            get { return _ActionID; }
        }

        /// <summary>
        /// True from ExecuteAction until Done.
        /// </summary>
        internal bool IsPending
        {
            get { return _Pending; }
        }

        /// <summary>
        /// Sends the request and returns the sync object of its reply.
        /// </summary>
        protected abstract SyncObject ExecuteAction();

        /// <summary>
        /// Called during a cleanup for an action that has not been released.
        /// </summary>
        public virtual void Cancel(ExceptionCleanup p_Exception)
        {
        }

        public SyncObject GetServerSyncObj()
        {
            return _ServerSyncObj;
        }

        /// <summary>
        /// Releases the action after its reply was handled.
        /// </summary>
        public void Done()
        {
            _Pending = false;
        }

        internal void Execute()
        {
            _Pending = true;
            _ServerSyncObj = ExecuteAction();
        }
    }
}
