/*
 * CToken holds one lexed value with its kind and position, and converts that value only when a
 * getter is called, so a mismatched conversion throws at read time, not at construction.
 * GetCommandValue maps command text to ECommand, and the ImageSnap constructor reads a cmd token's
 * string value to pick the resolution.
 */
using Alrinor.Disto.Api.HardwareInterface;
using System;

namespace Alrinor.Disto.Api.CommandInterface
{
	internal class CToken
	{
		#region Properties

		/// <summary>
		/// No getter here checks Kind, so callers such as the ImageSnap constructor must test it
		/// before reading the value.
		/// </summary>
		private readonly ETokenKind _kind;
		public ETokenKind Kind {
			get { return _kind; }
		}

		/// <summary>
		/// Position returns the position that was passed to the constructor.
		/// </summary>
		private readonly int _position;
		public int Position {
			get { return _position; }
		}

		/// <summary>
		/// The value is stored untyped and each Get method converts it on every call.
		/// </summary>
		private readonly object _value;

		#endregion Properties

		#region Constructors

		public CToken (ETokenKind kind, object value, int position)
		{
			_kind = kind;
			_value = value;
			_position = position;
		}
		#endregion Constructors
		public double GetDoubleValue ()
		{
			return Convert.ToDouble (_value);
		}
		public int GetIntValue ()
		{
			// Convert.ToInt32 rounds a double to the nearest even integer, so 2.5 gives 2 and 3.5
			// gives 4, while a string such as "x" throws FormatException.
			return Convert.ToInt32 (_value);
		}
		public UInt16 GetUInt16Value ()
		{
			// A value outside 0 to 65535 throws OverflowException instead of wrapping.
			return Convert.ToUInt16 (_value);
		}

		public string GetStringValue ()
		{
			return Convert.ToString (_value);
		}

		/// <summary>
		/// A direct cast, so it throws InvalidCastException unless the value is a char array.
		/// </summary>
		public char[] GetCharsValue ()
		{
			return (char[])_value;
		}

		public char GetCharValue ()
		{
			// A string must hold exactly one character, so "V" gives 'V' while "VL" throws
			// FormatException.
			return Convert.ToChar (_value);
		}
		public int GetErrorValue ()
		{
			// Same conversion as GetIntValue, so the error code follows the same rounding and
			// exceptions.
			return Convert.ToInt32 (_value);
		}

		/// <summary>
		/// Matching is exact and case-sensitive; any unknown text, including null which converts to
		/// an empty string, gives ECommand.Invalid rather than an exception.
		/// </summary>
		public ECommand GetCommandValue ()
		{
			ECommand l_value;

			switch (Convert.ToString (_value))
			{
				// The whole string is compared, so "mp" and "mps" select different commands.
				case ("a"):
					l_value = ECommand.Ping;
					break;
				case ("pin"):
					l_value = ECommand.Pin;
					break;
				case ("puk"):
					l_value = ECommand.Puk;
					break;
				case ("b"):
					l_value = ECommand.PowerOff;
					break;
				case ("get"):
					l_value = ECommand.GetValue;
					break;
				case ("set"):
					l_value = ECommand.SetValue;
					break;
				case ("suc"):
					l_value = ECommand.SaveUserCalibration;
					break;
				case ("ruc"):
					l_value = ECommand.ResetUserCalibration;
					break;
				case ("im"):
					l_value = ECommand.ImageMode;
					break;
				case ("iz"):
					l_value = ECommand.ImageZoom;
					break;
				case ("ib"):
					l_value = ECommand.ImageBrightness;
					break;
				case ("is"):
					l_value = ECommand.ImageSnap;
					break;
				case ("la"):
					l_value = ECommand.LaserMode;
					break;
				case ("lm"):
					l_value = ECommand.LevelMode;
					break;
				case ("mi"):
					l_value = ECommand.MeasureIncline;
					break;
				case ("ma"):
					l_value = ECommand.MeasureAngle;
					break;
				case ("mp"):
					l_value = ECommand.MeasurePolar;
					break;
				case ("mps"):
					l_value = ECommand.MeasurePolarSpeed;
					break;
				case ("pd"):
					l_value = ECommand.PositionDirection;
					break;
				case ("pv"):
					l_value = ECommand.PositionVelocity;
					break;
				case ("pr"):
					l_value = ECommand.PositionRelative;
					break;
				case ("pa"):
					l_value = ECommand.PositionAbsolute;
					break;
				case ("pg"):
					l_value = ECommand.PositionGo;
					break;
				case ("ps"):
					l_value = ECommand.PositionStop;
					break;
				case ("gf"):
					l_value = ECommand.GetFace;
					break;
				case ("gms"):
					l_value = ECommand.GetMotorStatus;
					break;
				case ("gt"):
					l_value = ECommand.GetTemperature;
					break;
				case ("gb"):
					l_value = ECommand.GetBattery;
					break;
				default:
					l_value = ECommand.Invalid;
					break;
			}
			return l_value;
		}
	}
}
