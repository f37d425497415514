using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.GeoMath
{
	/// <summary>
	/// This class represents the direction of a sensor
	/// </summary>
	public class SensorDirection : IdentifiedObject
	{
		//*****************************************************************************
		// Members
		//*****************************************************************************
		#region CLASS Members

		//=============================================================================
		/// <summary>
		/// The horizontal angle of the sensor
		/// </summary>
		private double _Hz;

		/// <summary>
		/// The vertical angle of the sensor
		/// </summary>
		private double _V;

		/// <summary>
		/// The inline horizontal angle of the sensor
		/// </summary>
		private double _NiHz;

		/// <summary>
		/// The inline vertical angle of the sensor
		/// </summary>
		private double _NiV;

		/// <summary>
		/// Indicates if the inclination plane is valid
		/// </summary>
		private int _CompensatorState;

		#endregion

		//*****************************************************************************
		// Properties
		//*****************************************************************************
		#region CLASS Properties

		//=============================================================================
		/// <summary>
		/// Get property for the horizontal angle
		/// </summary>
		public virtual double Hz
		{
			get
			{
				return _Hz;
			}
			set
			{
				_Hz = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the vertical angle
		/// </summary>
		public virtual double V
		{
			get
			{
				return _V;
			}
			set
			{
				_V = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the inline horizontal angle
		/// </summary>
		public virtual double NiHz
		{
			get
			{
				return _NiHz;
			}
			set
			{
				_NiHz = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the inline vertical angle
		/// </summary>
		public virtual double NiV
		{
			get
			{
				return _NiV;
			}
			set
			{
				_NiV = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the inclination plane state
		/// </summary>
		public virtual int CompensatorState
		{
			get
			{
				return _CompensatorState;
			}
			set
			{
				_CompensatorState = value;
			}
		}

		#endregion

		//*****************************************************************************
		// Methods
		//*****************************************************************************
		#region CLASS Methods
    /// <summary>
    /// Creates a new instance of the <see cref="SensorDirection"/> class. Hz, V, NiHz, NiV are set to UNDEF and
    /// CompensatorState is set to <c>NORMAL</c>.
    /// </summary>
    public SensorDirection()
      : this(double.NaN, double.NaN, double.NaN, double.NaN, (int)InclinationPlaneState.UpToDate)
    {
    }

    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorDirection"/> class
    /// </summary>
    /// <param name="p_Hz">Horizontal angle</param>
    /// <param name="p_V">Vertical angle</param>
    /// <param name="p_NiHz">Inline horizontal angle</param>
    /// <param name="p_NiV">Inline vertical angle</param>
    /// <param name="p_CompensatorState">Inclination plane state</param>
    public SensorDirection(double p_Hz, double p_V, double p_NiHz, double p_NiV, int p_CompensatorState)
    {
      _Hz = p_Hz;
      _V = p_V;
      _NiHz = p_NiHz;
      _NiV = p_NiV;
      _CompensatorState = p_CompensatorState;
    }

    //=============================================================================
    /// <summary>
    /// Clones this <see cref="SensorDirection"/>
    /// </summary>
    /// <returns>New instance</returns>
    public virtual SensorDirection Clone()
    {
      // The shallow copy keeps the same Guid, so the clone compares equal to its source.
      return (SensorDirection)MemberwiseClone();
    }

    //=============================================================================
    /// <summary>
    /// Gets the sensor direction in face one
    /// </summary>
    /// <returns>New instance of the <see cref="SensorDirection"/> class</returns>
    public virtual SensorDirection GetInFaceOne()
    {
      double dV = Angle.NormalAbsolute(_V);
      double dNiV = Angle.NormalAbsolute(_NiV);
      double dHz = Angle.NormalAbsolute(_Hz);
      double dNiHz = Angle.NormalAbsolute(_NiHz);

      // For V above PI, the equivalent face-one direction turns Hz by PI and mirrors V, e.g. V =
      // 1.5*PI becomes 0.5*PI.
      if (dV > System.Math.PI)
      {
        dHz = Angle.NormalAbsolute(_Hz + System.Math.PI);
        // Hz is recomputed from the raw _Hz, so the value normalised above is discarded.
        dV = Angle.NormalAbsolute(-dV);
      }

      // The inline angles are checked separately, so they may change face independently of Hz and
      // V.
      if (dNiV > System.Math.PI)
      {
        dNiHz = Angle.NormalAbsolute(_NiHz + System.Math.PI);
        dNiV = Angle.NormalAbsolute(-dNiV);
      }

      return new SensorDirection(dHz, dV, dNiHz, dNiV, _CompensatorState);
    }
    #endregion
  }
}
