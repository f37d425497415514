using System;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
	/// <summary>
	/// Exception class for unsupported command actions.
	/// </summary>
	public class ExceptionUnsupportedCommand : ExceptionError
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public ExceptionUnsupportedCommand() : base()
		{
		}
	}
}
