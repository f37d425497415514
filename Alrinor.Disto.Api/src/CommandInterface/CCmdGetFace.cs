/*
 * Base for the get face command: it takes no parameter tokens and answers every execution with the
 * fixed reply "gf: !", ignoring the context passed in.
 */
using System.Collections.Generic;

using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using System;

namespace Alrinor.Disto.Api.CommandInterface {
	/// <summary>
	/// Represents the get face command.
	/// </summary>
	internal abstract class CCmdGetFace : CCmd {
		#region "Constructors"
		public CCmdGetFace ( string p_CommandStr, ECommand p_Command )
			:
		base ( p_CommandStr, p_Command, new List<CToken> ()) {
			// nothing to do!
		}
		#endregion

		/// <summary>
		/// The reply's channel name is left empty; CCommandInterpreter.OnMessageReceived sets it
		/// before sending the reply back.
		/// </summary>
		public override Message Execute ( StateMachineContext p_Context ) {
			return new Message("gf: !",String.Empty);
		}
	}
}
