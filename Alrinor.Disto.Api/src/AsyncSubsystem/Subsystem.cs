namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// Public face of a subsystem; its work is done by the implementation that InitInstance
    /// starts.
    /// </summary>
    public abstract class Subsystem
    {
        private readonly string _SubsystemID;
        private readonly string _InstanceInfo;

        /// <summary>
        /// Set by the derived class before base.InitInstance runs.
        /// </summary>
        internal SubsystemImplementation _Implementation;

        protected Subsystem(string p_SubsystemID, string p_InstanceInfo)
        {
            _SubsystemID = p_SubsystemID;
            _InstanceInfo = p_InstanceInfo;
        }

        internal string SubsystemID
        {
            get { return string.IsNullOrEmpty(_InstanceInfo) ? _SubsystemID : _SubsystemID + "." + _InstanceInfo; }
        }

        /// <summary>
        /// Starts the implementation: builds its state machine and starts its worker.
        /// </summary>
        public virtual void InitInstance()
        {
            _Implementation.InitInstance();
        }

        /// <summary>
        /// Stops the worker first, so no queued command still runs, then lets the
        /// implementation tear down.
        /// </summary>
        public virtual void ExitInstance()
        {
            _Implementation.StopStateMachine();
            _Implementation.ExitInstance();
        }
    }

    /// <summary>
    /// The implementation behind a subsystem: a state machine context bound to its interface.
    /// </summary>
    internal abstract class SubsystemImplementation : StateMachineContext
    {
        private readonly Subsystem _Interface;

        protected SubsystemImplementation(Subsystem p_Interface)
        {
            _Interface = p_Interface;
        }

        public Subsystem GetInterface()
        {
            return _Interface;
        }

        public string GetContextID()
        {
            return _Interface.SubsystemID;
        }

        /// <summary>
        /// Builds the state machine the derived class assigned and starts the worker.
        /// </summary>
        public virtual void InitInstance()
        {
            StartStateMachine(GetContextID() + ".Worker");
        }

        /// <summary>
        /// Shuts the current state down and deletes the machine; the subsystem has stopped the
        /// worker before.
        /// </summary>
        public virtual void ExitInstance()
        {
            DeleteStateMachine();
        }

        /// <summary>
        /// Keeps the command's caller waiting until a later event completes it (a move ends when
        /// both axes have stopped).
        /// </summary>
        internal void RetainClientSyncObj(Command p_Command)
        {
            _StateMachineEngine.RetainClientSyncObj(p_Command.GetClientSyncObj());
        }
    }
}
