/*
 * Turns messages from the sensor's event channel into typed sensor events and tracks a single
 * outstanding command acknowledgement. The connector's DataReceived callback runs OnDataReceived,
 * which reads a batch of messages through a CTcpReceiver. Each payload is translated by its prefix
 * with regex or token parsers, and every non-null result goes to EventReceived. Ping goes through
 * Exec, which registers one pending SyncObject under _Guard and sends the message through the
 * forwarder; an "a" payload on the event channel, or Abort, signals that object and clears it.
 * Parse failures raise ExceptionEventInterface carrying the payload and a location.
 */
using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.EventInterface;
using Alrinor.Disto.Api.GeoMath;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Logging;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Alrinor.Disto.Api.EventInterface
{
	internal class CEventInterpreter
	{
		/// <summary>
		/// Invoked synchronously from _QueueEvent on the thread that delivers connector data; when
		/// it is null, translated events are logged and dropped.
		/// </summary>
		public EventReceivedHandler EventReceived;

		private readonly ILog _Logger;
		private readonly CConnector _Connector;
		/// <summary>
		/// Created with capacity 4, but _QueueEvent dequeues right after each enqueue, so at most
		/// one event sits here between those two calls.
		/// </summary>
		private Queue<ISensorEvent> _EventQueue;
		private readonly IForwarder _Forwarder;
		/// <summary>
		/// The one command awaiting its "a" acknowledgement, or null when none is pending; it is
		/// read and written only under _Guard, so Exec, Abort and Translate agree on it.
		/// </summary>
		private SyncObject<Message> _SyncObj;
		private readonly object _Guard = new object();

		/// <summary>
		/// Initializes a new instance of the <see cref="CEventInterpreter"/> class.
		/// </summary>
		/// <param name="p_Connector">The _p_Connector.</param>
		/// <param name="p_Logger">The _P_Logger.</param>
		public CEventInterpreter(IConnectionManager p_Connector, ILog p_Logger)
			: this(p_Logger)
		{
			// The cast requires the concrete CConnector, and any other IConnectionManager
			// implementation throws InvalidCastException here. Subscribing makes every data
			// arrival on the connector run OnDataReceived.
			_Connector = (CConnector) p_Connector;
			_Connector.DataReceived += OnDataReceived;
			_Forwarder = new CTcpForwarder(p_Logger, p_Connector);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CEventInterpreter"/> class.
		/// </summary>
		/// <param name="p_Logger">The _P_Logger.</param>
		public CEventInterpreter(ILog p_Logger)
		{
			// Used alone, this constructor leaves _Connector and _Forwarder unset, so Ping and
			// Abort need the connector overload; Translate works with either.
			_Logger = p_Logger;
			_EventQueue = new Queue<ISensorEvent>(4);
		}

		// ************************************** Public Interface ***********************************

		/// <summary>
		/// @a –
		///This process is used to check the communication with the instrument. If the communication is OK, the instrument acknowledges the command with @a –.
		/// </summary>
		public SyncObject<Message> Ping(string p_ConnectionName)
		{
			_Logger.Info("Pinging..." + p_ConnectionName);

			// The returned SyncObject completes when the instrument's "a" reply is translated on
			// the event channel, not when this call returns.
			var m = new Message("a", p_ConnectionName);
			return Exec(m);
		}

		/// <summary>
		/// Abort this instance.
		/// Aborts all waiting processes.
		/// </summary>
		public void Abort()
		{
			// Signalling releases whoever waits on the pending command without a reply, and
			// clearing it lets the next Exec proceed. Holding _Guard keeps this from racing with
			// an "a" reply in Translate, so only one of the two signals the object.
			lock (_Guard)
			{
				if (_SyncObj != null)
				{
					_SyncObj.SignalCompletion();
					_SyncObj = null;
				}
			}

			_Forwarder.Abort();

			_Logger.Warn("event interpreter aborted");
		}

		// ***************************** Private Interface *****************************************

		/// <summary>
		/// Exec the specified CMD.
		/// </summary>
		/// <param name="p_Command">The CMD.</param>
		private SyncObject<Message> Exec(Message p_Command)
		{
			var ret = new SyncObject<Message>();

			lock (_Guard)
			{
				// With a command already pending, the new SyncObject gets an invalid-usage
				// exception and the message is not sent.
				if (_SyncObj == null)
				{
					// Registered before sending, so an "a" reply that arrives quickly already
					// finds it.
					_SyncObj = ret;
				}
				else
				{
					ret.AttachException(new ExceptionInvalidUsage());
					return ret;
				}
			}

			var ch = p_Command.ChannelName;
			// The send happens outside the lock, so a reply can be processed on the receive path
			// while this call is still returning; the outcome is reported through the SyncObject.
			_Forwarder.SendMsg(ch, p_Command);
			_Connector.ReleaseConnection(ch);

			return ret;
		}

		/// <summary>
		/// Reads the events.
		/// </summary>
		/// <param name="p_Connection"></param>
		/// <param name="p_ConnectionManager"></param>
		private void ReadEvents(IConnectionManager p_ConnectionManager, string p_Connection)
		{
			// A fresh receiver is built for each data notification, and ReceiveMsgs yields the
			// whole batch as an array.
			var rx = new CTcpReceiver(_Logger, p_Connection, (CConnector)p_ConnectionManager);
			Message[] evs = rx.ReceiveMsgs();

			// Messages are translated and raised in order; null results ("a" replies, unsupported
			// and malformed payloads) are skipped.
			for (int i = 0; i < evs.Length; ++i)
			{
				ISensorEvent e = null;
				// The try covers only translation, so a failing payload is logged and the loop
				// moves on to the next message.
				try
				{
					e = Translate(evs[i]);
				}
				catch (Exception exc)
				{
					_Logger.Error("error interpreting event!", exc);
				}
				if (e != null)
				{
					_QueueEvent(e);
				}
			}
		}

		/// <summary>
		/// Translates the specified p_ message.
		/// </summary>
		/// <param name="p_Message">The msg.</param>
		/// <returns></returns>

		public ISensorEvent Translate(Message p_Message)
		{
			ISensorEvent ret = null;

			// A null Payload throws here, and the exception is caught and logged in
			// ReadEvents.
			_Logger.Debug("translating event: " + p_Message.Payload);

			// Dispatch goes by payload prefix, and the first match wins. Each branch parser throws
			// ExceptionEventInterface on a malformed payload, which ReadEvents catches and logs.
			if (p_Message.Payload.StartsWith("EvPos"))
			{
				int errcode;
				PositioningAxis axis;

				_GetPositionEventParams(p_Message.Payload, out axis, out errcode);
				ret = new SensorEventMotorStopped(errcode, axis);
			}
			else if (p_Message.Payload.StartsWith("EvLine"))
			{
				var level = _GetPowerLevel(p_Message.Payload);
				ret = new SensorEventBatteryStateChanged(level);
			}
			else if (p_Message.Payload.StartsWith("EvBat"))
			{
				// The EvBat payload is not read beyond its prefix; the event is raised with level
				// 0.
				var level = 0;
				ret = new SensorEventBatteryStateChanged(level);
			}
			else if (p_Message.Payload.StartsWith("EvKey"))
			{
				RemoteControlKey key;
				ERemoteControlKeyAction keyAction;

				_GetRemoteControlKeyActionArgs(p_Message.Payload, out key, out keyAction);
				ret = new SensorEventRemoteControlKeyPressed(key, keyAction);
			}
			else if (p_Message.Payload.StartsWith("EvLev"))
			{
				var inclinationState = _GetInclinationPlaneState(p_Message.Payload);
				ret = new SensorEventInclinationPlaneChanged(inclinationState);
			}
			else if (p_Message.Payload.StartsWith("EvMsg"))
			{
				ESystemMessage messageType;
				int messageNbr;
				bool isSet;

				_GetSystemMessageArgs(p_Message.Payload, out messageType, out messageNbr, out isSet);
				ret = new SensorEventSystemMessage(messageType, messageNbr, isSet);
			}
			else if (p_Message.Payload.StartsWith("EvCal"))
			{
				int errRet;
				_GetCalibrationEventArgs(p_Message.Payload, out errRet);
				ret = new SensorEventCalibration(errRet);
			}
			else if (p_Message.Payload.StartsWith("EvMpi"))
			{
				// The EvMpi test must come before the EvMp test, since every EvMpi payload also
				// starts with "EvMp". Swapped, image measurements would reach the plain parser,
				// whose token 0 check then fails.
				double xCh;
				double yCh;
				string imgSvga;
				SensorPoint sensorPoint;
				_GetMeasurePolarWithImageEventArgs(p_Message.Payload, out xCh, out yCh, out imgSvga, out sensorPoint);
				ret = new SensorEventMeasurePolar(sensorPoint, xCh, yCh, imgSvga);
			}
			else if (p_Message.Payload.StartsWith("EvMp"))
			{
				SensorPoint sensorPoint;
				_GetMeasurePolarEventArgs(p_Message.Payload, out sensorPoint);
				ret = new SensorEventMeasurePolar(sensorPoint);
			}
			else if (p_Message.Payload.Equals("a"))
			{
				// An exact "a" is the acknowledgement for Exec. It completes and clears the
				// pending command and leaves ret null, so no event is queued.
				lock (_Guard)
				{
					if (_SyncObj != null)
					{
						_SyncObj.SignalCompletion();
						_SyncObj = null;
					}
					else
					{
						_Logger.Warn(String.Format("unexpectedly received {0} on event channel", p_Message.Payload));
					}
				}
			}
			else
			{
				_Logger.Warn(String.Format("unsupported event received: {0}", p_Message.Payload));
			}

			return ret;
		}

		private InclinationPlaneState _GetInclinationPlaneState(string p_Event)
		{
			InclinationPlaneState p;

			// Regex.Split with capturing groups puts the captures into the result, so "EvLev: 3"
			// splits into "", "3", "" and tok[1] is the digit. Only 1 to 6 match, and the value is
			// cast directly to InclinationPlaneState.
			var r = new Regex("EvLev[:]\\s+([123456])$");

			if (r.IsMatch(p_Event))
			{
				var tok = r.Split(p_Event);

				int v = System.Convert.ToInt32(tok[1], 10);
				p = (InclinationPlaneState)v;
			}
			else
			{
				throw new ExceptionEventInterface(p_Event, p_Event.Length);
			}

			return p;
		}

		private void _GetSystemMessageArgs(string p_Event, out ESystemMessage p_MessageType, out int p_MessageNumber, out bool p_isSet)
		{
			// The pattern is not anchored at the start, but Translate calls this only for payloads
			// beginning with EvMsg. Trace: "EvMsg: sW 12" gives tok "", "s", "W", "12", "", so
			// isSet is true, the type is Warning and the number is 12; "c" clears and "F" maps to
			// Error.
			var r = new Regex("EvMsg[:]\\s+([sc])([FW])\\s+(\\d+)$");

			if (r.IsMatch(p_Event))
			{
				var tok = r.Split(p_Event);

				if (tok[1] == "s")
				{
					p_isSet = true;
				}
				else if (tok[1] == "c")
				{
					p_isSet = false;
				}
				else
				{
					throw new ExceptionEventInterface(p_Event, p_Event.Length);
				}

				if (tok[2] == "F")
				{
					p_MessageType = ESystemMessage.Error;
				}
				else if (tok[2] == "W")
				{
					p_MessageType = ESystemMessage.Warning;
				}
				else
				{
					throw new ExceptionEventInterface(p_Event, p_Event.Length);
				}

				p_MessageNumber = System.Convert.ToInt32(tok[3], 10);
			}
			else
			{
				throw new ExceptionEventInterface(p_Event, p_Event.Length);
			}
		}

		private void _GetRemoteControlKeyActionArgs(string p_Event, out RemoteControlKey p_Key,
			out ERemoteControlKeyAction p_KeyAction)
		{
			// The space before the action letter is optional: "EvKey: 5d" and "EvKey: 5 d" both
			// give key 5 with Down, while "u" gives Up. The number goes to RemoteControlKey as
			// parsed.
			var r = new Regex("EvKey[:]\\s+(\\d+)\\s*([ud])$");

			if (r.IsMatch(p_Event))
			{
				var tok = r.Split(p_Event);

				int numKey = System.Convert.ToInt32(tok[1], 10);
				p_Key = new RemoteControlKey(numKey);

				if (tok[2] == "u")
				{
					p_KeyAction = ERemoteControlKeyAction.Up;
				}
				else if (tok[2] == "d")
				{
					p_KeyAction = ERemoteControlKeyAction.Down;
				}
				else
				{
					throw new ExceptionEventInterface(p_Event, p_Event.Length - 1);
				}
			}
			else
			{
				throw new ExceptionEventInterface(p_Event, p_Event.Length);
			}
		}

		private int _GetPowerLevel(string p_Event)
		{
			int l;

			// The final dot matches any single character, so "con" plus one character at the end
			// gives 6 and "dis" plus one character gives 5. These numbers become the battery event
			// level, and anything else throws with a location four characters before the end.
			var r = new Regex("EvLine[:]\\s+con.$");
			var r2 = new Regex("EvLine[:]\\s+dis.$");

			if (r.IsMatch(p_Event))
			{
				l = 6;
			}
			else if (r2.IsMatch(p_Event))
			{
				l = 5;
			}
			else
			{
				throw new ExceptionEventInterface(p_Event, p_Event.Length - 4);
			}

			return l;
		}

		private void _GetPositionEventParams(string p_Event, out PositioningAxis p_Axis, out int p_ErrorCode)
		{
			// The first capture is the axis letter and the second is the return code, so "EvPos: H
			// !" gives Horizontal with code 0 and "EvPos: V @E252" gives Vertical with code 252.
			var r = new Regex("^EvPos:\\s+([HV])\\s+(\\S+)$");

			if (r.IsMatch(p_Event))
			{
				var tok = r.Split(p_Event);
				p_Axis = GetAxis(p_Event, tok[1]);
				p_ErrorCode = _GetReturnCode(tok[2]);
			}
			else
			{
				throw new ExceptionEventInterface(p_Event, 8);
			}
		}

		private void _GetCalibrationEventArgs(string p_Event, out int p_ErrorCode)
		{
			// The single token after "EvCal:" goes through _GetReturnCode, so "!" yields 0 and
			// "@E17" yields 17; the resulting event's IsError is true only for a nonzero code.
			var r = new Regex("^EvCal:\\s+(\\S+)$");

			if (r.IsMatch(p_Event))
			{
				var tok = r.Split(p_Event);
				p_ErrorCode = _GetReturnCode(tok[1]);
			}
			else
			{
				throw new ExceptionEventInterface(p_Event, 8);
			}
		}

		private void _GetMeasurePolarEventArgs(string eventMessage, out SensorPoint sensorPoint)
		{
			// Each index is a value slot, and the slot just before it must hold the label code.
			// Splitting "EvMp: 21 1.5 22 ..." on space and colon yields "EvMp", "", "21", "1.5",
			// and so on, because the colon and the following space leave an empty token at 1; Hz
			// is then token 3.
			const int HzIndex = 3;
			const int VIndex = 5;
			const int NiHzIndex = 7;
			const int NiVIndex = 9;
			const int DistIndex = 11;
			const int InclinationIndex = 13;

			var eventMessageTokens = eventMessage.Split(new char[] { ' ', ':' });
			bool ret = false;
			sensorPoint = new SensorPoint();

			// At least 14 tokens are required, and extra trailing tokens are ignored; a wrong
			// label leaves ret false.
			if (eventMessageTokens.Length >= (InclinationIndex + 1) &&
			    eventMessageTokens[0].Equals("EvMp") &&
			    eventMessageTokens[HzIndex - 1].Equals("21") &&
			    eventMessageTokens[VIndex - 1].Equals("22") &&
			    eventMessageTokens[NiHzIndex - 1].Equals("23") &&
			    eventMessageTokens[NiVIndex - 1].Equals("24") &&
			    eventMessageTokens[DistIndex - 1].Equals("31") &&
			    eventMessageTokens[InclinationIndex - 1].Equals("75"))
			{
				// A parse failure is swallowed here so that it ends in the same
				// ExceptionEventInterface as a label mismatch, not in a FormatException or
				// OverflowException.
				try
				{
					// Doubles use the invariant culture, so "1.5" parses the same whatever the
					// machine's locale.
					sensorPoint.Hz = double.Parse(eventMessageTokens[HzIndex], CultureInfo.InvariantCulture);
					sensorPoint.V = double.Parse(eventMessageTokens[VIndex], CultureInfo.InvariantCulture);
					sensorPoint.NiHz = double.Parse(eventMessageTokens[NiHzIndex], CultureInfo.InvariantCulture);
					sensorPoint.NiV = double.Parse(eventMessageTokens[NiVIndex], CultureInfo.InvariantCulture);
					sensorPoint.Dist = double.Parse(eventMessageTokens[DistIndex], CultureInfo.InvariantCulture);
					sensorPoint.CompensatorState = (InclinationPlaneState)int.Parse(eventMessageTokens[InclinationIndex]);
					sensorPoint.SensorSerialNumber = -1; // not available for DISTO pro1

					ret = true;
				}
				catch
				{
				}
			}

			if (!ret)
			{
				throw new ExceptionEventInterface(eventMessage, 8);
			}
		}

		private void _GetMeasurePolarWithImageEventArgs(string eventMessage, out double xCh, out double yCh,
			out string imgSvga, out SensorPoint sensorPoint)
		{
			const int HzIndex = 3;
			const int VIndex = 5;
			const int NiHzIndex = 7;
			const int NiVIndex = 9;
			const int DistIndex = 11;
			const int InclinationIndex = 13;
			// The image fields extend the same label/value layout: label 210 at 14 with xCh at 15,
			// label 211 at 16 with yCh at 17, and label 204 at 18 with the image at 19, so at
			// least 20 tokens are needed.
			const int XChIndex = InclinationIndex + 2;
			const int YChIndex = XChIndex + 2;
			const int ImgStrIndex = YChIndex + 2;

			var eventMessageTokens = eventMessage.Split(new char[] { ' ', ':' });

			bool ret = false;
			xCh = 0;
			yCh = 0;
			imgSvga = string.Empty;
			// Stays null unless every label matches, and in that case the method throws, so a
			// caller only ever receives a filled point.
			sensorPoint = null;

			if (eventMessageTokens.Length >= (ImgStrIndex + 1) &&
			    eventMessageTokens[0].Equals("EvMpi") &&
			    eventMessageTokens[HzIndex - 1].Equals("21") &&
			    eventMessageTokens[VIndex - 1].Equals("22") &&
			    eventMessageTokens[NiHzIndex - 1].Equals("23") &&
			    eventMessageTokens[NiVIndex - 1].Equals("24") &&
			    eventMessageTokens[DistIndex - 1].Equals("31") &&
			    eventMessageTokens[InclinationIndex - 1].Equals("75") &&
			    eventMessageTokens[XChIndex - 1].Equals("210") &&
			    eventMessageTokens[YChIndex - 1].Equals("211") &&
			    eventMessageTokens[ImgStrIndex - 1].Equals("204"))
			{
				sensorPoint = new SensorPoint();

				try
				{
					sensorPoint.Hz = double.Parse(eventMessageTokens[HzIndex], CultureInfo.InvariantCulture);
					sensorPoint.V = double.Parse(eventMessageTokens[VIndex], CultureInfo.InvariantCulture);
					sensorPoint.NiHz = double.Parse(eventMessageTokens[NiHzIndex], CultureInfo.InvariantCulture);
					sensorPoint.NiV = double.Parse(eventMessageTokens[NiVIndex], CultureInfo.InvariantCulture);
					sensorPoint.Dist = double.Parse(eventMessageTokens[DistIndex], CultureInfo.InvariantCulture);
					sensorPoint.CompensatorState = (InclinationPlaneState)int.Parse(eventMessageTokens[InclinationIndex]);
					sensorPoint.SensorSerialNumber = -1; // not available for DISTO pro1

					xCh = double.Parse(eventMessageTokens[XChIndex], CultureInfo.InvariantCulture);
					yCh = double.Parse(eventMessageTokens[YChIndex], CultureInfo.InvariantCulture);
					// Only token 19 is taken, and its first character is dropped. The image text
					// must contain no space or colon, or the remainder lands in later tokens,
					// which are ignored.
					imgSvga = eventMessageTokens[ImgStrIndex].Substring(1);

					ret = true;
				}
				catch
				{
				}
			}

			if (!ret)
			{
				throw new ExceptionEventInterface(eventMessage, 8);
			}
		}

		private int _GetReturnCode(string p_RetStr)
		{
			int errCode = 0;

			// "!" means success and maps to 0. Anything else must be "@E" followed by digits, as
			// in "@E252" giving 252, or _GetErrorCode throws.
			if (p_RetStr != "!")
			{
				errCode = _GetErrorCode(p_RetStr);
			}

			return errCode;
		}

		private PositioningAxis GetAxis(string p_Event, string p_AxisStr)
		{
			PositioningAxis a;

			// Convert.ToString on a char gives a one-letter string, so these comparisons test for
			// "B", "H" and "V"; any other axis text throws with location 8.
			if (p_AxisStr.Equals(System.Convert.ToString('B')))
			{
				a = PositioningAxis.Both;
			}
			else if (p_AxisStr.Equals(System.Convert.ToString('H')))
			{
				a = PositioningAxis.Horizontal;
			}
			else if (p_AxisStr.Equals(System.Convert.ToString('V')))
			{
				a = PositioningAxis.Vertical;
			}
			else
			{
				throw new ExceptionEventInterface(p_Event, 8);
			}

			return a;
		}

		private int _GetErrorCode(string p_ErrorStr)
		{
			int errCode;

			// The pattern is anchored at both ends, so "@E12x" or "E12" throws with location 0.
			// Digit runs too large for Int32 make Convert.ToInt32 throw OverflowException instead.
			var r = new Regex("^@E(\\d+)$");
			if (r.IsMatch(p_ErrorStr))
			{
				var tok = r.Split(p_ErrorStr);
				errCode = System.Convert.ToInt32(tok[1], 10);
			}
			else
			{
				throw new ExceptionEventInterface(p_ErrorStr, 0);
			}

			return errCode;
		}

		/// <summary>
		/// Handles the data received event of the connector.
		/// </summary>
		/// <param name="p_ConnectionManager">The _p_Connection.</param>
		/// <param name="p_Connection">Name of the _p_Connection.</param>
		/// <returns></returns>
		private bool OnDataReceived(IConnectionManager p_ConnectionManager, string p_Connection)
		{
			// Exceptions are logged and not rethrown, so a failed read or handler does not stop
			// the connector; the other messages in the same batch are then dropped.
			try
			{
				ReadEvents(p_ConnectionManager, p_Connection);
			}
			catch (Exception exc)
			{
				_Logger.Error("error interpreting event!", exc);
			}

			// Returns true in every case, including after an error.
			return true;
		}

		private void _QueueEvent(ISensorEvent p_Event)
		{
			// The event is dequeued again right away, so delivery is synchronous on the receiving
			// thread. A handler exception escapes ReadEvents, because this call sits outside its
			// per-message try.
			_EventQueue.Enqueue(p_Event);

			if (EventReceived != null)
			{
				EventReceived(this, _EventQueue.Dequeue());
			}
			else
			{
				ISensorEvent ev = _EventQueue.Dequeue();
				_Logger.Warn(String.Format("discarded queued event of type={0}", ev.EventType));
			}
		}
	}
}
