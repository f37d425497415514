using System;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.EventInterface
{
	/// <summary>
	/// Base for all sensor events: the type, error code and state are set once in the constructor,
	/// and only CurrentState can change later.
	/// </summary>
	public abstract class SensorEvent : ISensorEvent
	{
		protected EEvent _EventType;
		private int _ErrorCode;
		private SensorState _CurrentState;

		/// <summary>
		/// Gets type of the event.
		/// </summary>
		/// <value>The type of the event.</value>
		public EEvent EventType
		{
			get { return _EventType; }
		}

		/// <summary>
		/// Gets the error code.
		/// </summary>
		/// <value>The error code.</value>
		public int ErrorCode
		{
			get { return _ErrorCode; }
		}

		/// <summary>
		/// Gets or sets the state of the current.
		/// </summary>
		/// <value>The state of the current.</value>
		public SensorState CurrentState
		{
			get { return _CurrentState; }
			set { _CurrentState = value; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SensorEvent"/> class.
		/// </summary>
		/// <param name="p_EventType">Type of the _event.</param>
		/// <param name="p_ErrorCode">The _error code.</param>
		/// <param name="p_CurrentState">State of the _current.</param>
		protected SensorEvent(EEvent p_EventType, int p_ErrorCode, SensorState p_CurrentState)
		{
			_EventType = p_EventType;
			_ErrorCode = p_ErrorCode;
			_CurrentState = p_CurrentState;
		}

		// ********************   ISensorEvent   *****************************

		/// <summary>
		/// Check existence of the error.
		/// </summary>
		/// <returns></returns>
		public bool IsError()
		{
			// Any nonzero code counts as an error; the parsers give 0 for a "!" reply and the "@E"
			// number otherwise.
			return (_ErrorCode != 0);
		}

	} // class SensorEvent


	/// <summary>
	/// Event which is raised when a positioning motor has stopped
	/// </summary>
	public class SensorEventMotorStopped : SensorEvent
	{
		/// <summary>
		/// Set from the H or V token of an "EvPos" message.
		/// </summary>
		private PositioningAxis _Axis;

		/// <summary>
		/// Gets the axis.
		/// </summary>
		/// <value>The axis.</value>
		public PositioningAxis Axis
		{
			get { return _Axis; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SensorEventMotorStopped"/> class.
		/// </summary>
		/// <param name="p_ErrorCode">The _error code.</param>
		/// <param name="p_Axis">The _axis.</param>
		internal SensorEventMotorStopped(int p_ErrorCode, PositioningAxis p_Axis)
			: base(EEvent.MotorStopped, p_ErrorCode, SensorState.Undefined)
		{
			// The state is always Undefined, since position messages carry no sensor state.
			_Axis = p_Axis;
		}
	}

}
