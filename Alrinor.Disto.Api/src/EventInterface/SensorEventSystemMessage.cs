using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.EventInterface
{
	/// <summary>
	/// This event class represents a system message event
	/// </summary>
	public class SensorEventSystemMessage : SensorEvent
	{
		//*****************************************************************************
		// Members
		//*****************************************************************************
		#region CLASS Members

		//=============================================================================
		/// <summary>
		/// Indicates if is an error or a warning
		/// </summary>
		private ESystemMessage _MessageType;

		/// <summary>
		/// Gives the number of the bit which has changed
		/// </summary>
		private int _BitNumber;

		/// <summary>
		/// Indicates if the message was set or removed
		/// </summary>
		private bool _MessageSet;

		#endregion

		//*****************************************************************************
		// Properties
		//*****************************************************************************
    #region CLASS Properties
		//=============================================================================
		/// <summary>
		/// Returns the <c>MessageType</c>
		/// </summary>
		public ESystemMessage MessageType
		{
			get
			{
				return _MessageType;
			}
		}

		//=============================================================================
		/// <summary>
		/// Returns the <c>BitNumber</c>
		/// </summary>
		public int BitNumber
		{
			get
			{
				return _BitNumber;
			}
		}

		//=============================================================================
		/// <summary>
		/// Returns the <c>MessageSet</c>
		/// </summary>
		public bool MessageSet
		{
			get
			{
				return _MessageSet;
			}
		}

		#endregion

		//*****************************************************************************
		// Methods
		//*****************************************************************************

    #region CLASS Methods
    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventSystemMessage"/> class.
    /// </summary>
    /// <param name="p_MessageType">Message type. It is an error or a warning?</param>
    /// <param name="p_BitNumber">Number of the bit which has changed</param>
    /// <param name="p_MessageSet">Flag which indicates if the message was set (<c>true</c>) or removed (<c>false</c>)</param>
    internal SensorEventSystemMessage(ESystemMessage p_MessageType, int p_BitNumber, bool p_MessageSet)
      : this(p_MessageType, p_BitNumber, p_MessageSet, SensorState.Undefined)
    {
    }

    /// <summary>
    /// Creates a new instance of the <see cref="SensorEventSystemMessage"/> class.
    /// </summary>
    /// <param name="p_MessageType">Message type. It is an error or a warning?</param>
    /// <param name="p_BitNumber">Number of the bit which has changed</param>
    /// <param name="p_MessageSet">Flag which indicates if the message was set (<c>true</c>) or removed (<c>false</c>)</param>
    /// <param name="p_CurrentState">The current state of the sensor</param>
    internal SensorEventSystemMessage(ESystemMessage p_MessageType, int p_BitNumber, bool p_MessageSet, SensorState p_CurrentState)
      : base(EEvent.SystemMessage, 0, p_CurrentState)
    {
      // The bit number is kept raw so GetSystemError and GetSystemWarning can shift it into a flag
      // value on demand.
      _MessageType = p_MessageType;
      _BitNumber = p_BitNumber;
      _MessageSet = p_MessageSet;
    }

    //=============================================================================
    /// <summary>
    /// Gets the system error code
    /// </summary>
    /// <returns>System error</returns>
    /// <exception cref="ExceptionInvalidParameter">If the message is a warning</exception>
    public ESystemError GetSystemError()
		{
			// Only a warning is rejected, so any message type other than Warning is decoded as an
			// error.
			if (_MessageType == ESystemMessage.Warning)
			{
				throw new ExceptionInvalidParameter();
			}

			// The bit number becomes a single flag, e.g. bit 3 gives 1 << 3 = 8; C# masks an int
			// shift count to its low five bits, so bit 32 yields 1 again.
			return (ESystemError)(1 << _BitNumber);
    }

    //=============================================================================
    /// <summary>
    /// Gets the system warning code
    /// </summary>
    /// <returns>System warning</returns>
    /// <exception cref="ExceptionInvalidParameter">If the message is an error</exception>
    public ESystemWarning GetSystemWarning()
		{
			// Only an error is rejected, so any message type other than Error is decoded as a
			// warning.
			if (_MessageType == ESystemMessage.Error)
			{
				throw new ExceptionInvalidParameter();
			}

			// Same single-flag decoding as GetSystemError, e.g. bit 0 gives 1.
			return (ESystemWarning)(1 << _BitNumber);
    }
    #endregion
  }
}
