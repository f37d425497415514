using System;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.SystemInterface
{
	/// <summary>
	/// Exception class for "empty image buffer".
	/// </summary>
	public class ExceptionEmptyImageBuffer : ExceptionError
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public ExceptionEmptyImageBuffer() : base()
		{
		}
	}
}
