/*
 * Turns typed device requests into short text commands, sends each one through a TCP forwarder and
 * hands back the receiver's pending reply, so a call is marshal, then send, then receive. Every
 * outgoing message carries the connection name, and a shared parser turns reply payloads into
 * Response objects and incoming payloads into CCmd objects. The two public constructors differ in
 * how far they are wired up. Only the listener-based one subscribes to MessageReceived, so only
 * those instances answer incoming commands by executing them and sending the result back on the
 * same connection.
 */
using System.Text;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Logging;
using System;
namespace Alrinor.Disto.Api.CommandInterface
{
	internal class CCommandInterpreter
	{
		private readonly ILog _Logger;

		/// <summary>
		/// Channel name stamped on every message built here, including the responses sent from
		/// OnMessageReceived.
		/// </summary>
		private string _ConnectionName;
		public string ConnectionName {
			get { return _ConnectionName; }
		}

		private IForwarder _Forwarder;

		private IReceiver _Receiver;

		/// <summary>
		/// Built from the command factory; both Translate overloads use it and only differ in the
		/// type they cast its result to.
		/// </summary>
		private CParser _Parser;

		#region Constructors

		/// <summary>
		/// Shared setup for the public constructors, which add the forwarder and receiver for their
		/// transport.
		/// </summary>
		private CCommandInterpreter (ILog p_Logger, string p_ConnectionName, ICommandFactory p_CommandFactory)
		{
			_ConnectionName = p_ConnectionName;
			_Parser = new CParser (p_CommandFactory);
			_Logger = p_Logger;
		}

		/// <summary>
		/// Wires forwarder and receiver to a connector but does not subscribe to MessageReceived,
		/// so incoming commands are not answered automatically on such an instance.
		/// </summary>
		public CCommandInterpreter (ILog p_Logger, string p_ConnectionName, CConnector p_Connector, ICommandFactory p_CommandFactory)
			:
				this (p_Logger, p_ConnectionName, p_CommandFactory)
		{
			_Forwarder = new CTcpForwarder (p_Logger, p_Connector);
			_Receiver = new CTcpReceiver (p_Logger, p_ConnectionName, p_Connector);
		}

		public CCommandInterpreter (ILog p_Logger, string p_ConnectionName, CTcpListener p_Listener, ICommandFactory p_CommandFactory)
			:
				this (p_Logger, p_ConnectionName, p_CommandFactory)
		{
			_Forwarder = new CTcpForwarder (p_Logger, p_Listener);
			_Receiver = new CTcpReceiver (p_Logger, p_ConnectionName, p_Listener);
			// This subscription is what makes incoming commands run through OnMessageReceived.
			_Receiver.MessageReceived += OnMessageReceived;
		}

		#endregion Constructors

		#region Dispose
		/// <summary>
		/// Disposes the receiver and then detaches the handler.
		/// </summary>
		public void Dispose ()
		{
			_Receiver.Dispose ();
			_Receiver.MessageReceived -= OnMessageReceived;
		}
		#endregion

		#region Properties

		#endregion Properties

		#region Methods to Marshal the Command into the Message

		#region Basic Methods
		/// <summary>
		/// Each setter follows one pattern: a Marshal overload builds the text "&lt;prefix&gt;
		/// &lt;enum value as one character&gt;", here "lm ", and Exec sends it and returns the
		/// pending reply.
		/// </summary>
		public SyncObject<Message> SetLevelMode (LevelMode p_LevelMode)
		{
			var l_Msg = Marshal (p_LevelMode);
			return Exec (l_Msg);
		}
		public SyncObject<Message> SetLaserMode (LaserMode p_LaserMode)
		{
			var l_Msg = Marshal (p_LaserMode);
			return Exec (l_Msg);
		}

		#region Image Commands
		public SyncObject<Message> SetImageMode (ImageMode p_LiveImageMode)
		{
			var l_Msg = Marshal (p_LiveImageMode);
			return Exec (l_Msg);
		}
		public SyncObject<Message> SetImageBrightness (ImageBrightness p_ImageBrightness)
		{
			var l_Msg = Marshal (p_ImageBrightness);
			return Exec (l_Msg);
		}
		public SyncObject<Message> SetImageZoom (ImageZoom p_ImageZoom)
		{
			var l_Msg = Marshal (p_ImageZoom);
			return Exec (l_Msg);
		}
		/// <summary>
		/// Sends "is " followed by the resolution enum's value cast to a character.
		/// </summary>
		public SyncObject<Message> ImageSnap (ImageResolution p_Resolution)
		{
			var l_Msg = Marshal ("is", p_Resolution);
			return Exec (l_Msg);
		}
		#endregion

		#region Data Commands
		/// <summary>
		/// The identifier is sent as its integer value, so an identifier whose value is 12 gives
		/// "get 12".
		/// </summary>
		public SyncObject<Message> GetValue (EDataIdentifier p_Id)
		{
			var sb = new StringBuilder ("get ");
			var l_Msg = Marshal (sb, p_Id);
			return Exec (l_Msg);
		}

		/// <summary>
		/// Fixed commands like this one send a bare code with no arguments.
		/// </summary>
		public SyncObject<Message> GetFace ()
		{
			var l_Msg = new Message ("gf", _ConnectionName);
			return Exec (l_Msg);
		}

		public SyncObject<Message> MeasureIncline ()
		{
			var l_Msg = new Message ("mi", _ConnectionName);
			return Exec (l_Msg);
		}

		public SyncObject<Message> MeasureAngle ()
		{
			var l_Msg = new Message ("ma", _ConnectionName);
			return Exec (l_Msg);
		}
		public SyncObject<Message> MeasurePolar ()
		{
			var l_Msg = new Message ("mp", _ConnectionName);
			return Exec (l_Msg);
		}
		public SyncObject<Message> MeasurePolarSpeed ()
		{
			var l_Msg = new Message ("mps", _ConnectionName);
			return Exec (l_Msg);
		}
		#endregion

		#region Motor Commands
		/// <summary>
		/// The pin number goes along only for Set and Check, zero-padded to four digits; for
		/// example, Set with 42 gives "pin " + the action character + " 0042". Other actions send
		/// only the action character.
		/// </summary>
		public SyncObject<Message> Pin (EPinAction p_Action, int p_Pin)
		{
			var l_Msg = Marshal (p_Action, p_Pin);
			return Exec (l_Msg);
		}
		/// <summary>
		/// Same rule as Pin, but the number is padded to eight digits, so 1234 becomes "00001234".
		/// </summary>
		public SyncObject<Message> Puk (EPukAction p_Action, int p_Puk)
		{
			var l_Msg = Marshal (p_Action, p_Puk);
			return Exec (l_Msg);
		}
		/// <summary>
		/// Produces "pd &lt;axis char&gt; &lt;direction char&gt;".
		/// </summary>
		public SyncObject<Message> SetPositionDirection (PositioningAxis p_Axis, PositioningDirection p_Direction)
		{
			var l_Msg = Marshal (p_Axis, p_Direction);
			return Exec (l_Msg);
		}
		/// <summary>
		/// Produces "pv &lt;axis char&gt; &lt;velocity&gt;", with the velocity written through
		/// string concatenation.
		/// </summary>
		public SyncObject<Message> SetPositionVelocity (PositioningAxis p_Axis, int p_Velocity)
		{
			var l_Msg = Marshal (p_Axis, p_Velocity);
			return Exec (l_Msg);
		}
		/// <summary>
		/// The axis enum is cast to a character, giving "pg " plus one letter; PositionStop does
		/// the same with "ps ".
		/// </summary>
		public SyncObject<Message> PositionGo (PositioningAxis p_Axis)
		{
			var l_Msg = new Message ("pg " + (char)p_Axis, _ConnectionName);
			return Exec (l_Msg);
		}
		public SyncObject<Message> PositionStop (PositioningAxis p_Axis)
		{
			var l_Msg = new Message ("ps " + (char)p_Axis, _ConnectionName);
			return Exec (l_Msg);
		}
		/// <summary>
		/// Appends the axis character to "gms ".
		/// </summary>
		public SyncObject<Message> GetMotorStatus (PositioningAxis p_Axis)
		{
			var sb = new StringBuilder ("gms ");
			var l_Msg = Marshal (sb, p_Axis);
			return Exec (l_Msg);
		}

		public SyncObject<Message> GetBatteryState ()
		{
			var l_Msg = new Message ("gb", _ConnectionName);
			return Exec (l_Msg);
		}

		public SyncObject<Message> GetTemperatures ()
		{
			var l_Msg = new Message ("gt", _ConnectionName);
			return Exec (l_Msg);
		}

		/// <summary>
		/// Produces "pa &lt;angle id&gt;:&lt;angle&gt;". The angle id comes from _AppendAngleId,
		/// and the angle is written in "e" format, so 1.5 becomes "1.500000e+000". A NaN angle
		/// throws ExceptionCommandInterface before anything is sent.
		/// </summary>
		public SyncObject<Message> PositionAbsolute (PositioningAxis p_Axis, double p_Angle, PositioningAngle p_AngleType)
		{
			var l_Msg = Marshal ("pa", p_Axis, p_Angle, p_AngleType);
			return Exec (l_Msg);
		}
		/// <summary>
		/// Sends both axes in one command: "pa &lt;Hz id&gt;:&lt;Hz angle&gt; &lt;V id&gt;:&lt;V
		/// angle&gt;".
		/// </summary>
		public SyncObject<Message> PositionAbsolute (double p_HzAngle, double p_VAngle, PositioningAngle p_AngleType)
		{
			var l_Msg = Marshal ("pa", p_HzAngle, p_VAngle, p_AngleType);
			return Exec (l_Msg);
		}
		public SyncObject<Message> PositionRelative (PositioningAxis p_Axis, double p_Angle, PositioningAngle p_AngleType)
		{
			var l_Msg = Marshal ("pr", p_Axis, p_Angle, p_AngleType);
			return Exec (l_Msg);
		}
		public SyncObject<Message> PositionRelative (double p_HzAngle, double p_VAngle, PositioningAngle p_AngleType)
		{
			var l_Msg = Marshal ("pr", p_HzAngle, p_VAngle, p_AngleType);
			return Exec (l_Msg);
		}
		#endregion
		#endregion

		#region Asynchronous Methods
		/// <summary>
		/// Aborts the forwarder first and then the receiver, then logs a warning.
		/// </summary>
		public void Abort ()
		{
			_Forwarder.Abort ();
			_Receiver.Abort ();
			_Logger.Warn ("command interpreter aborted");
		}
		#endregion

		#region 1.5.0.0 Methods

		/// <summary>
		/// Ping sends "a" and PowerOff sends "b", with no arguments.
		/// </summary>
		public SyncObject<Message> Ping ()
		{
			var l_Msg = new Message ("a", _ConnectionName);
			return Exec (l_Msg);
		}
		public SyncObject<Message> PowerOff ()
		{
			var l_Msg = new Message ("b", _ConnectionName);
			return Exec (l_Msg);
		}
		/// <summary>
		/// Produces "set &lt;id&gt;:&lt;data&gt;". An int is written as is, a double in "e" format,
		/// and a string with a leading '#'. Any other type throws NotSupportedException.
		/// </summary>
		public SyncObject<Message> SetValue<T> (EDataIdentifier p_Id, T p_Data)
		{
			var sb = new StringBuilder ("set ");
			var l_Msg = Marshal (sb, p_Id, p_Data);
			return Exec (l_Msg);
		}

		/// <summary>
		/// The subsystem is sent as its integer value, so a subsystem with value 2 gives "suc 2";
		/// ResetUserCalibration does the same with "ruc ".
		/// </summary>
		public SyncObject<Message> SaveUserCalibration (SensorSubsystem p_Subsystem)
		{
			var sb = new StringBuilder ("suc ");
			var l_Msg = Marshal (sb, p_Subsystem);
			return Exec (l_Msg);
		}

		public SyncObject<Message> ResetUserCalibration (SensorSubsystem p_Subsystem)
		{
			var sb = new StringBuilder ("ruc ");
			var l_Msg = Marshal (sb, p_Subsystem);
			return Exec (l_Msg);
		}
		#endregion


		#endregion

		#region Translate
		/// <summary>
		/// Reads Result from the pending receive and parses its payload. The cast throws
		/// InvalidCastException if the parser returns something other than a Response.
		/// </summary>
		public Response Translate (SyncObject<Message> p_Response)
		{
			var l_Msg = p_Response.Result;
			return (Response)_Parser.Translate (l_Msg.Payload);
		}
		public CCmd Translate(Message p_Command)
		{
			return (CCmd)_Parser.Translate(p_Command.Payload);
		}
		/// <summary>
		/// Parses the incoming payload as a command and executes it with a null context, so every
		/// command reached here must tolerate that. The response is then stamped with this
		/// connection's name and sent back.
		/// </summary>
		public void OnMessageReceived(object p_Sender, Message p_Message) {
			var cmd = Translate(p_Message);
			var response = cmd.Execute(null);
			response.ChannelName = _ConnectionName;
			_Forwarder.SendMsg(_ConnectionName, response);
		}
		#endregion

		#region Basic Methods
		/// <summary>
		/// Sends on the channel the message itself names, then asks the receiver for the reply and
		/// returns it as a SyncObject.
		/// </summary>
		private SyncObject<Message> Exec (Message p_Command)
		{
			_Forwarder.SendMsg (p_Command.ChannelName, p_Command);
			return _Receiver.AsyncReceiveMsg ();
		}

		private Message Marshal (EPinAction p_Action, int p_Pin)
		{
			StringBuilder l_StringBuilder = new StringBuilder ("pin ");

			l_StringBuilder.Append ((char)p_Action);
			if ((p_Action == EPinAction.Set) || (p_Action == EPinAction.Check))
			{
				l_StringBuilder.Append (" ");
				l_StringBuilder.Append (string.Format ("{0:0000}", p_Pin));
			}

			return new Message (l_StringBuilder.ToString (), _ConnectionName);
		}

		private Message Marshal (EPukAction p_Action, int p_Puk)
		{
			StringBuilder l_StringBuilder = new StringBuilder ("puk ");

			l_StringBuilder.Append ((char)p_Action);
			if ((p_Action == EPukAction.Set) || (p_Action == EPukAction.Check))
			{
				l_StringBuilder.Append (" ");
				l_StringBuilder.Append (string.Format ("{0:00000000}", p_Puk));
			}

			return new Message (l_StringBuilder.ToString (), _ConnectionName);
		}
		#endregion Basic Methods

		#region Import
		/// <summary>
		/// Appends to the caller's builder, so the builder passed in is changed as well as used for
		/// the message text.
		/// </summary>
		private Message Marshal (StringBuilder p_sb, PositioningAxis p_Axis)
		{
			char l_AxisChar = (char)p_Axis;
			p_sb.Append (l_AxisChar);
			return new Message (p_sb.ToString (), _ConnectionName);
		}

		/// <summary>
		/// Writes the subsystem's integer value in decimal.
		/// </summary>
		private Message Marshal (StringBuilder p_sb, SensorSubsystem p_Subsystem)
		{
			string l_SubsystemNrString = ((int)p_Subsystem).ToString ();
			p_sb.Append (l_SubsystemNrString);
			return new Message (p_sb.ToString (), _ConnectionName);
		}

		private Message Marshal (StringBuilder p_sb, int p_Mode)
		{
			string l_ModeNrString = p_Mode.ToString ();
			p_sb.Append (l_ModeNrString);
			return new Message (p_sb.ToString (), _ConnectionName);
		}

		private Message Marshal (LevelMode p_LevelMode)
		{
			string l_StringSend = "lm ";
			l_StringSend += (char)p_LevelMode;
			return new Message (l_StringSend, _ConnectionName);
		}
		private Message Marshal (string p_CommandPrefix, ImageResolution p_Resolution)
		{
			string l_StringSend = p_CommandPrefix + " ";
			l_StringSend += (char)p_Resolution;
			return new Message (l_StringSend, _ConnectionName);
		}
		private Message Marshal (LaserMode p_LaserMode)
		{
			string l_StringSend = "la ";
			l_StringSend += (char)p_LaserMode;
			return new Message (l_StringSend, _ConnectionName);
		}

		private Message Marshal (ImageMode p_LiveImageMode)
		{
			string l_StringSend = "im ";
			l_StringSend += (char)p_LiveImageMode;
			return new Message (l_StringSend, _ConnectionName);
		}
		private Message Marshal (ImageZoom p_ImageZoom)
		{
			string l_StringSend = "iz ";
			l_StringSend += (char)p_ImageZoom;
			return new Message (l_StringSend, _ConnectionName);
		}
		private Message Marshal (ImageBrightness p_ImageBrightness)
		{
			string l_StringSend = "ib ";
			l_StringSend += (char)p_ImageBrightness;
			return new Message (l_StringSend, _ConnectionName);
		}

		private Message Marshal (PositioningAxis p_Axis, PositioningDirection p_Direction)
		{
			var l_CommandString = "pd ";
			l_CommandString += (char)p_Axis + " " + (char)p_Direction;
			return new Message (l_CommandString, _ConnectionName);
		}

		private Message Marshal (PositioningAxis p_Axis, int p_Velocity)
		{
			var l_CommandString = "pv ";
			l_CommandString += (char)p_Axis + " " + p_Velocity;
			return new Message (l_CommandString, _ConnectionName);
		}

		/// <summary>
		/// On NaN, "NaN" is appended to the text so the exception's Input shows it. Location is set
		/// to the text's full length, which puts the logged caret just after it.
		/// </summary>
		private Message Marshal (string p_CmdPrefix, PositioningAxis p_Axis, double p_Angle, PositioningAngle p_AngleType)
		{
			var l_Cmd = new StringBuilder (p_CmdPrefix);
			l_Cmd.Append (" ");
			_AppendAngleId (p_Axis, p_AngleType, l_Cmd);

			l_Cmd.Append (":");
			if (double.IsNaN (p_Angle))
			{
				l_Cmd.Append ("NaN");
				var l_Input = l_Cmd.ToString();
				throw new ExceptionCommandInterface(l_Input,l_Input.Length);
			}

			// The "e" format uses the invariant culture, so the decimal separator is '.' whatever
			// the thread culture.
			l_Cmd.Append (p_Angle.ToString ("e", System.Globalization.CultureInfo.InvariantCulture));
			return new Message (l_Cmd.ToString (), _ConnectionName);
		}

		/// <summary>
		/// NotCorrected selects NiHz or NiV, and any other angle type selects Hz or V. An axis
		/// matching neither case appends nothing, leaving "pa :&lt;angle&gt;".
		/// </summary>
		private void _AppendAngleId (PositioningAxis p_Axis, PositioningAngle p_AngleType, StringBuilder p_StringBuilder)
		{
			switch (p_Axis)
			{
				case PositioningAxis.Horizontal:
					if (p_AngleType == PositioningAngle.NotCorrected)
					{
						p_StringBuilder.Append (((int)EDataIdentifier.NiHz).ToString ());
					}
					else
					{
						p_StringBuilder.Append (((int)EDataIdentifier.Hz).ToString ());
					}
					break;
				case PositioningAxis.Vertical:
					if (p_AngleType == PositioningAngle.NotCorrected)
					{
						p_StringBuilder.Append (((int)EDataIdentifier.NiV).ToString ());
					}
					else
					{
						p_StringBuilder.Append (((int)EDataIdentifier.V).ToString ());
					}
					break;
			}
		}
		/// <summary>
		/// The horizontal part is checked and written before the vertical one, so a NaN vertical
		/// angle throws with the full horizontal part already in Input.
		/// </summary>
		private Message Marshal (string p_CmdPrefix, double p_HzAngle, double p_VAngle, PositioningAngle p_AngleType)
		{

			var oCmd = new StringBuilder (p_CmdPrefix);
			oCmd.Append (" ");
			_AppendAngleId (PositioningAxis.Horizontal, p_AngleType, oCmd);
			oCmd.Append (":");
			if (double.IsNaN (p_HzAngle))
			{
				oCmd.Append ("NaN");
				var l_Input = oCmd.ToString ();
				throw new ExceptionCommandInterface (l_Input, l_Input.Length);
			}
			oCmd.Append (p_HzAngle.ToString ("e", System.Globalization.CultureInfo.InvariantCulture));
			oCmd.Append (" ");
			_AppendAngleId (PositioningAxis.Vertical, p_AngleType, oCmd);
			oCmd.Append (":");
			if (double.IsNaN (p_VAngle))
			{
				oCmd.Append ("NaN");
				var l_Input = oCmd.ToString ();
				throw new ExceptionCommandInterface (l_Input, l_Input.Length);
			}
			oCmd.Append (p_VAngle.ToString ("e", System.Globalization.CultureInfo.InvariantCulture));


			var l_Msg = new Message (oCmd.ToString (), _ConnectionName);

			return l_Msg;
		}

		private Message Marshal (StringBuilder p_Builder, EDataIdentifier p_Id)
		{
			string l_IdNrString = ((int)p_Id).ToString ();
			p_Builder.Append (l_IdNrString);
			return new Message (p_Builder.ToString (), _ConnectionName);
		}

		/// <summary>
		/// For a double, the value goes through ToString and double.Parse in the current culture
		/// and is then rewritten in invariant "e" format; id 7 with 0.25 gives "7:2.500000e-001".
		/// Unlike the angle overloads, a NaN throws with Input ending at the colon, without "NaN"
		/// appended.
		/// </summary>
		private Message Marshal<T> (StringBuilder p_Builder, EDataIdentifier p_Id, T p_Data)
		{
			string l_IdNrString = ((int)p_Id).ToString ();
			p_Builder.Append (l_IdNrString);

			p_Builder.Append (":");
			if (p_Data is int)
			{
				p_Builder.Append (p_Data.ToString ());
			}
			else if (p_Data is double)
			{
				var l_asString = p_Data.ToString ();
				var d = double.Parse (l_asString);
				if (double.IsNaN (d))
				{
					var l_Input = p_Builder.ToString ();
					throw new ExceptionCommandInterface (l_Input, l_Input.Length);
				}

				p_Builder.Append (d.ToString ("e", System.Globalization.CultureInfo.InvariantCulture));
			}
			else if (p_Data is string)
			{
				var l_asString = p_Data as string;
				p_Builder.Append ("#");
				p_Builder.Append (l_asString);
			}
			else
			{
				throw new NotSupportedException ("invalid data type for " + Enum.GetName (typeof (EDataIdentifier), p_Id));
			}

			return new Message (p_Builder.ToString (), _ConnectionName);
		}

		#endregion Export

		/// <summary>
		/// Sends the given text unchanged as a message on this connection, then calls ReceiveMsg on
		/// the receiver.
		/// </summary>
		public void SetResponse(string p_Response) {
			_Forwarder.SendMsg (_ConnectionName, new Message(p_Response,_ConnectionName));
			_Receiver.ReceiveMsg ();
		}
	}
}
