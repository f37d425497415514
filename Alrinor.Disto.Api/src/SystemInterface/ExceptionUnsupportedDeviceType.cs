using System;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
	/// <summary>
	/// Exception class for unsupported device types.
	/// </summary>
	public class ExceptionUnsupportedDeviceType : ExceptionError
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public ExceptionUnsupportedDeviceType() : base()
		{
		}
	}
}
