using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.SystemInterface
{
	/// <summary>
	/// Exception class for unsupported brand actions.
	/// </summary>
	public class ExceptionUnsupportedBrand : ExceptionError
	{
		#region Private attributes
		/// <summary>
		/// Tells callers which brand offers the requested function. It is fixed at construction and
		/// read-only afterwards.
		/// </summary>
		private readonly EBrand _supportedBrand;
		#endregion

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="supportedBrand">The device brands which support the desired functionality.</param>
		public ExceptionUnsupportedBrand(EBrand supportedBrand) : base()
		{
			_supportedBrand = supportedBrand;
		}

		/// <summary>
		/// Returns the device brand that would support the desired functionality.
		/// </summary>
		public EBrand SupportedBrand { get { return _supportedBrand; } }
	}
}
