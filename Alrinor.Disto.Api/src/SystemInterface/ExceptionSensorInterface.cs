using System;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
	/// <summary>
	/// Exception class for SensorInterface.
	/// </summary>
	public class ExceptionSensorInterface : ExceptionError
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public ExceptionSensorInterface() : base()
		{
		}
	}
}
