/*
 * Implements ILog with every method left empty, so all messages and exceptions are discarded;
 * LogManager returns it when log4net is not among the referenced assemblies.
 */
using System;

namespace Alrinor.Disto.Api.Logging
{
    public class DummyLogger : ILog
    {
        public void Debug(Object message)
        {
        }
 
        public void Info(Object message)
        {
        }
 
        public void Info(Object message, Exception exception)
        {
        }
 
        public void Warn(Object message)
        {
        }
 
        public void Warn(Object message, Exception exception)
        {
        }
 
        public void Error(Object message)
        {
        }
 
        public void Error(Object message, Exception exception)
        {
        }
    }
}
