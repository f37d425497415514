/*
 * Declares the logging contract used across the API: each level takes a message object, and every
 * level but Debug also accepts an exception.
 */
using log4net.Appender;
using log4net.Layout;
using System;

namespace Alrinor.Disto.Api.Logging
{
    public interface ILog
    {
        void Debug(object message);

        void Info(object message);

        void Info(object message, Exception exception);

        void Warn(object message);

        void Warn(object message, Exception exception);

        void Error(object message);

        void Error(object message, Exception exception);
    }
}
