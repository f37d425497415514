using System;
using System.Text;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.GeoMath
{
	/// <summary>
	/// This class represents a point which has distance and angle values
	/// </summary>
	public class SensorPoint : IdentifiedObject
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
		/// The distance
		/// </summary>
		private double _Dist;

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
		private InclinationPlaneState _CompensatorState;

		/// <summary>
		/// The serial number of the sensor which has measured this <see cref="SensorPoint"/>
		/// </summary>
		private int _SensorSerialNumber;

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
		/// Get property for the distance
		/// </summary>
    public virtual double Dist
		{
			get
			{
				return _Dist;
			}
			set
			{
				_Dist = value;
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
    public virtual InclinationPlaneState CompensatorState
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

		//=============================================================================
		/// <summary>
		/// Returns the sensor serial number
		/// </summary>
		public int SensorSerialNumber
		{
			get
			{
				return _SensorSerialNumber;
			}
			set
			{
				_SensorSerialNumber = value;
			}
		}

		#endregion

		//*****************************************************************************
		// Methods
		//*****************************************************************************
		#region CLASS Methods
		//=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorPoint"/> class. Hz, V, Dist, NiHz, NiV are set to UNDEF and
    /// CompensatorState is set to <c>DISABLED</c>. SensorSerialNumber is set to -1 (unknown).
    /// </summary>
    public SensorPoint()
      : this(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, InclinationPlaneState.Disabled, -1)
    {
    }

    //=============================================================================
    /// <summary>
    /// Creates a new instance of the <see cref="SensorPoint"/> class
    /// </summary>
    /// <param name="p_Hz">Horizontal angle</param>
    /// <param name="p_V">Vertical angle</param>
    /// <param name="p_Dist">Distance</param>
    /// <param name="p_NiHz">Inline horizontal angle</param>
    /// <param name="p_NiV">Inline vertical angle</param>
    /// <param name="p_CompensatorState">Inclination plane state</param>
    /// <param name="p_SensorSerialNumber">Sensor serial number</param>
    public SensorPoint(double p_Hz, double p_V, double p_Dist, double p_NiHz, double p_NiV, InclinationPlaneState p_CompensatorState, int p_SensorSerialNumber)
    {
      _Hz = p_Hz;
      _V = p_V;
      _Dist = p_Dist;
      _NiHz = p_NiHz;
      _NiV = p_NiV;
      _CompensatorState = p_CompensatorState;
      _SensorSerialNumber = p_SensorSerialNumber;
    }

    //=============================================================================
    /// <summary>
    /// Gets the horizontal distance
    /// </summary>
    /// <returns>Horizontal distance</returns>
    public virtual double GetHorDist()
    {
      // V is measured from the zenith, so the sine gives the horizontal part; e.g. Dist 10 at V =
      // PI/2 gives 10.
      return _Dist * System.Math.Sin(_V);
    }

    //=============================================================================
    /// <summary>
    /// Gets the horizontal distance between two sensor points
    /// </summary>
    /// <param name="p_SecondPoint">Second sensor point</param>
    /// <returns>Horizontal distance</returns>
    public virtual double GetHorDist(SensorPoint p_SecondPoint)
    {
      double firstX = GetHorDist();
      double secondX = p_SecondPoint.GetHorDist();

      // Law of cosines on the two horizontal distances and their Hz difference, e.g. 3 and 4 at
      // PI/2 apart gives 25.
      double horDist = firstX * firstX + secondX * secondX - 2 * firstX * secondX * System.Math.Cos(p_SecondPoint.Hz - _Hz);

      // Values under 1e-5 return 0, which also covers small negatives that Sqrt would turn into
      // NaN.
      if (System.Math.Abs(horDist) < MathConstants.SmallValue)
      {
        // In some cases a negative value is calculated further on because of rounding errors.
        // This situation should be avoided.
        return 0;
      }
      return System.Math.Sqrt(horDist);
    }

    //=============================================================================
    /// <summary>
    /// Gets the vertical distance
    /// </summary>
    /// <returns>Vertical distance</returns>
    public virtual double GetVertDist()
    {
      // The cosine of the zenith angle gives the height difference, e.g. V = 0 returns the full
      // distance.
      return _Dist * System.Math.Cos(_V);
    }

    //=============================================================================
    /// <summary>
    /// Gets the sensor point in face one
    /// </summary>
    /// <returns>New instance of the <see cref="SensorPoint"/> class</returns>
    public virtual SensorPoint GetInFaceOne()
    {
      double dV = Angle.NormalAbsolute(_V);
      double dNiV = Angle.NormalAbsolute(_NiV);
      double dHz = Angle.NormalAbsolute(_Hz);
      double dNiHz = Angle.NormalAbsolute(_NiHz);
      
      // Same face-one conversion as SensorDirection, with distance and serial number copied
      // unchanged.
      if (dV > System.Math.PI)
      {
        dHz = Angle.NormalAbsolute(_Hz + System.Math.PI);
        dV = Angle.NormalAbsolute(-dV);
      }

      if (dNiV > System.Math.PI)
      {
        dNiHz = Angle.NormalAbsolute(_NiHz + System.Math.PI);
        dNiV = Angle.NormalAbsolute(-dNiV);
      }

      return new SensorPoint(dHz, dV, _Dist, dNiHz, dNiV, _CompensatorState, _SensorSerialNumber);
    }

    //=============================================================================
    /// <summary>
    /// Return a string with the properties of this sensor point.
    /// </summary>
    public override string ToString()
    {
      StringBuilder strRetVal = new StringBuilder("Hz=");

      strRetVal.Append(_Hz.ToString());
      strRetVal.Append(" V=");
      strRetVal.Append(_V.ToString());
      strRetVal.Append(" Dist=");
      strRetVal.Append(_Dist.ToString());
      strRetVal.Append(" NiHz=");
      strRetVal.Append(_NiHz.ToString());
      strRetVal.Append(" NiV=");
      strRetVal.Append(_NiV.ToString());
      strRetVal.Append(" IState=");
      strRetVal.Append(_CompensatorState.ToString());

      return strRetVal.ToString();
    }
    #endregion
  }
}
