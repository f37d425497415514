/*
 * Adapts a log4net logger to this library's ILog interface: each method forwards its message, plus
 * the exception where one is given, unchanged to the log4net method of the same name.
 */
using System;

namespace Alrinor.Disto.Api.Logging
{
    internal class Log4NetLogger : ILog
    {
        private readonly log4net.ILog _logger;

        /// <summary>
        /// LogManager builds this class through reflection by its full type name and passes one
        /// argument, so the name, namespace and this single-parameter constructor must stay as they
        /// are.
        /// </summary>
        public Log4NetLogger(log4net.ILog logger)
        {
            _logger = logger;
        }

        public void Debug(Object message)
        {
            _logger.Debug(message);
        }

        public void Info(Object message)
        {
            _logger.Info(message);
        }

        public void Info(Object message, Exception exception)
        {
            _logger.Info(message, exception);
        }

        public void Warn(Object message)
        {
            _logger.Warn(message);
        }

        public void Warn(Object message, Exception exception)
        {
            _logger.Warn(message, exception);
        }

        public void Error(Object message)
        {
            _logger.Error(message);
        }

        public void Error(Object message, Exception exception)
        {
            _logger.Error(message, exception);
        }
    }
}
