/*
 * Hands out ILog instances by name and keeps one per name in a static dictionary. On a cache miss
 * it looks for log4net among the executing assembly's references. If log4net is found, it
 * configures log4net once, gets a log4net logger through reflection and wraps it in Log4NetLogger;
 * otherwise it returns a DummyLogger. Configuration reads logging-config.xml from the current
 * directory when that file exists, and otherwise uses the default XmlConfigurator setup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

using log4net;
using log4net.Config;

namespace Alrinor.Disto.Api.Logging
{
    internal class LogManager
	{
		#region Private attributes
		/// <summary>
		/// Set after the first configuration attempt. It is read and written only on the path from
		/// GetLogger, inside that method's lock, so Configure does not run twice.
		/// </summary>
		private static bool _configured = false;
		private static readonly Dictionary<string, ILog> _logRepository = new Dictionary<string, ILog>();
		#endregion

		#region Public methods
		public static ILog GetLogger(string name)
		{
		    ILog logger;
		    // A repeated name returns the cached instance, so each name is resolved only once.
		    // Loggers are asked for from several threads, so the cache is used under its lock.
		    lock (_logRepository)
		    {
		        if (_logRepository.TryGetValue(name, out logger))
		        {
		            return logger;
		        }
		        logger = CreateLogger(name);
		        _logRepository.Add(name, logger);
		        return logger;
		    }
		}

		/// <summary>
		/// Keys the cache by the type's full name, namespace included.
		/// </summary>
		public static ILog GetLogger(Type type)
		{
		    return GetLogger(type.FullName);
		}
		#endregion

		#region Private methods
		private static ILog CreateLogger(string name)
		{
		    Assembly log4NetAssembly;

		    if (TryGetAssembly("log4net", out log4NetAssembly))
		    {
		        return CreateLog4NetLogger(log4NetAssembly, name);
		    }

		    return new DummyLogger();
		}

		private static bool TryGetAssembly(string assemblyName, out Assembly assembly)
		{
			// Looks only at the references of this library's own assembly and matches each by
			// exact simple name. The first match is loaded.
			AssemblyName[] AssemblyList = Assembly.GetExecutingAssembly().GetReferencedAssemblies();

			foreach (AssemblyName AssemblyInstance in AssemblyList)
			{
				if (AssemblyInstance.Name == assemblyName)
				{
					assembly = Assembly.Load(AssemblyInstance);
					return true;
				}
			}

			assembly = null;
			return false;
		}

		private static ILog CreateLog4NetLogger(Assembly log4NetAssembly, String loggerName)
		{
		    Configure();

		    // create log4net logger
		    Type logManagerType = log4NetAssembly.GetType("log4net.LogManager");
			MethodInfo method = logManagerType.GetMethod("GetLogger", new[] { typeof (string) });
		    object log4NetLogger = method.Invoke(null, new object[] {loggerName});

		    // create the wrapper instance
		    Type wrapperType = Assembly.GetExecutingAssembly().GetType("Alrinor.Disto.Api.Logging.Log4NetLogger");
		    ILog logger = (ILog)Activator.CreateInstance(wrapperType, new[]{log4NetLogger});

		    return logger;
		}

        private static void Configure()
        {
            if (!_configured)
            {
                try
                {
                    FileInfo file = new FileInfo("logging-config.xml");
                    if (file.Exists)
                        log4net.Config.XmlConfigurator.Configure(file);
                    else
                        log4net.Config.XmlConfigurator.Configure();
                }
                catch (Exception)
                {
                    // If configuring from the file throws, falls back to the default
                    // configuration. The flag below is set on either path, so a failing file is
                    // not read again.
                    log4net.Config.XmlConfigurator.Configure();
                }
                _configured = true;
            }
        }
        #endregion
    }
}
