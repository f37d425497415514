using System;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.CommandInterface;
using Alrinor.Disto.Api.HardwareInterface;
using Alrinor.Disto.Api.Configuration;

namespace Alrinor.Disto.Api.SystemInterface
{
	/// <summary>
    /// An abstract Action to Position
	/// </summary>
	internal abstract class CActionPosition : Action
	{
		#region Private attributes
		/// <summary>
		/// Horizontal or vertical axis.
		/// </summary>
		private PositioningAxis _Axis;

		/// <summary>
		/// Corrected or native angle type.
		/// </summary>
		private PositioningAngle _AngleType;
		#endregion

		#region Properties
		/// <summary>
		/// Gets/sets the axis type.
		/// </summary>
		public PositioningAxis Axis
		{
			// Subclasses read Axis and AngleType in ExecuteAction, so both must be set before the
			// action runs.
			get { return _Axis; }
			set { _Axis = value; }
		}

		/// <summary>
		/// Gets/sets the angle type.
		/// </summary>
		public PositioningAngle AngleType
		{
			get { return _AngleType; }
			set { _AngleType = value; }
		}
		#endregion

		#region Constructor & Destructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="context"></param>
		public CActionPosition(uint p_ActionID, StateMachineContext context)
			: base(p_ActionID, context)
		{
			// Corrected is the default angle type. Axis keeps its enum default unless it is
			// assigned.
			_AngleType = PositioningAngle.Corrected;
		}
		#endregion
	}
}
