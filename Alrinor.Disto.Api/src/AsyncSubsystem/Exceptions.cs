using System;
using Alrinor.Disto.Api.Logging;

namespace Alrinor.Disto.Api.AsyncSubsystem
{
    /// <summary>
    /// Base of the library's public exceptions.
    /// </summary>
    public class ExceptionError : Exception
    {
        private static readonly ILog _Logger = LogManager.GetLogger("Exception");

        /// <summary>
        /// The log that derived exceptions write to.
        /// </summary>
        protected static ILog Logger
        {
            get { return _Logger; }
        }

        public ExceptionError()
        {
        }
    }

    /// <summary>
    /// Base of the exceptions that make the state machine run a cleanup; the error that started
    /// the cleanup, if any, is the inner exception.
    /// </summary>
    public class ExceptionCleanup : Exception
    {
        public ExceptionCleanup()
        {
        }

        public ExceptionCleanup(Exception p_Inner)
            : base(p_Inner.Message, p_Inner)
        {
        }
    }

    /// <summary>
    /// Non-fatal cleanup: the current state's CleanupStop runs and the connection is kept.
    /// </summary>
    public class ExceptionCleanupStop : ExceptionCleanup
    {
        public ExceptionCleanupStop()
        {
        }

        public ExceptionCleanupStop(Exception p_Inner)
            : base(p_Inner)
        {
        }
    }

    /// <summary>
    /// Fatal cleanup: the current state's CleanupInitialize runs, which disconnects.
    /// </summary>
    public class ExceptionCleanupInitialize : ExceptionCleanup
    {
        public ExceptionCleanupInitialize()
        {
        }

        public ExceptionCleanupInitialize(Exception p_Inner)
            : base(p_Inner)
        {
        }
    }

    /// <summary>
    /// The current state does not accept the command.
    /// </summary>
    public class ExceptionInvalidState : Exception
    {
    }

    /// <summary>
    /// A wait ran out of time.
    /// </summary>
    public class ExceptionTimeout : Exception
    {
    }

    /// <summary>
    /// A call was made in a way the object does not support.
    /// </summary>
    public class ExceptionInvalidUsage : Exception
    {
    }

    /// <summary>
    /// A parameter is out of the accepted range.
    /// </summary>
    public class ExceptionInvalidParameter : Exception
    {
    }

    /// <summary>
    /// A communication channel could not be set up.
    /// </summary>
    internal class CExceptionCommunication : Exception
    {
    }
}
