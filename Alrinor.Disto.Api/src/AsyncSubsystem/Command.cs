using System;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// A queued request to the subsystem. Execute hands it to the current state; true completes
    /// it at once, false leaves it open until something signals it.
    /// </summary>
    internal abstract class Command
    {
        protected StateMachineContext _Context;

        /// <summary>
        /// The sync objects completed with the command; the first is the caller's.
        /// </summary>
        protected SyncObjArray _SyncObjArray;

        private readonly SyncObject _ClientSyncObj;

        protected Command(StateMachineContext p_Context)
        {
            _Context = p_Context;
            _SyncObjArray = new SyncObjArray();
            CreateCommandSyncObjects();
            foreach (SyncObject syncObj in _SyncObjArray)
            {
                _ClientSyncObj = syncObj;
                break;
            }
        }

        /// <summary>
        /// Adds the command's sync objects to the array; the first is the caller's.
        /// </summary>
        protected virtual void CreateCommandSyncObjects()
        {
            _SyncObjArray.Add(new SyncObject());
        }

        public abstract bool Execute(SubsystemState p_CurrentState);

        public virtual void SignalCompletion()
        {
            _SyncObjArray.SignalCompletion();
        }

        public SyncObject GetClientSyncObj()
        {
            return _ClientSyncObj;
        }

        /// <summary>
        /// Completes every sync object of the command with the exception.
        /// </summary>
        internal void AttachException(Exception p_Exception)
        {
            foreach (SyncObject syncObj in _SyncObjArray)
            {
                syncObj.AttachException(p_Exception);
            }
        }
    }
}
