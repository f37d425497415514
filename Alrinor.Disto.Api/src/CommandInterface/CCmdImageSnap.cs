using System;
using System.Collections.Generic;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.CommandInterface
{
	/// <summary>
	/// Represents the %ImageSnap command.
	/// </summary>
	internal abstract class CCmdImageSnap : CCmd
	{
		#region Properties
		private ImageResolution _ImageResolution;
		public ImageResolution ImageResolution
		{
			get { return _ImageResolution; }
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Accepts only ImageSnap with exactly one cmd token; any other identifier, count, kind or
		/// letter throws ExceptionCommandInterface with location 0.
		/// </summary>
		public CCmdImageSnap (string p_CommandStr, ECommand p_Command, List<CToken> p_Params)
			:
				base (p_CommandStr, p_Command, p_Params)
		{
			// check command identifier
			if (ECommand.ImageSnap != p_Command )
			{
				throw new ExceptionCommandInterface (p_CommandStr, 0);
			}

			// check number of parameters
			if (p_Params.Count != 1)
			{
				throw new ExceptionCommandInterface (p_Params.ToString (), 0);
			}

			// check parameters - token kinds
			CToken l_Param1 = p_Params [0];
			if (l_Param1.Kind != ETokenKind.cmd)
			{
				throw new ExceptionCommandInterface (p_Params.ToString (), 0);
			}

			// check parameters - values
			if (l_Param1.GetStringValue ().Equals ("V"))
			{
				_ImageResolution = ImageResolution.ViewFinder;
			}
			else if (l_Param1.GetStringValue ().Equals ("L"))
			{
				_ImageResolution = ImageResolution.Low;
			}
			else if (l_Param1.GetStringValue ().Equals ("N"))
			{
				_ImageResolution = ImageResolution.Normal;
			}
			else if (l_Param1.GetStringValue ().Equals ("H"))
			{
				_ImageResolution = ImageResolution.High;
			}
			else if (l_Param1.GetStringValue ().Equals ("M"))
			{
				_ImageResolution = ImageResolution.Mega;
			}
			else
			{
				throw new ExceptionCommandInterface (p_Params.ToString (), 0);
			}
		}
		#endregion
	};
}
