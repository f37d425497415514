using System.Text;

namespace Alrinor.Disto.Api.GeoMath
{
	/// <summary>
	/// Project relative vector with three components
	/// </summary>
	/// <remarks>
	/// In a project relative coordinate system the components of a vector are
	/// <ul>
	/// <li><code>V1</code>: DeltaEast</li>
	/// <li><code>V2</code>: DeltaNorth</li>
	/// <li><code>V3</code>: DeltaH</li>
	/// </ul>
	/// </remarks>
	public class Vector : IdentifiedObject
	{
		//*****************************************************************************
		// Members
		//*****************************************************************************
		#region CLASS Members

		//=============================================================================
		/// <summary>
		/// V1 component
		/// </summary>
		private double _V1;

		/// <summary>
		/// V2 component
		/// </summary>
		private double _V2;

		/// <summary>
		/// V3 component
		/// </summary>
		private double _V3;

		#endregion

		//*****************************************************************************
		// Properties
		//*****************************************************************************
		#region CLASS Properties

		//=============================================================================
		/// <summary>
		/// Get property for the V1 component
		/// </summary>
		public virtual double V1
		{
			get
			{
				return _V1;
			}
			set
			{
				_V1 = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the V2 component
		/// </summary>
		public virtual double V2
		{
			get
			{
				return _V2;
			}
			set
			{
				_V2 = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the V3 component
		/// </summary>
		public virtual double V3
		{
			get
			{
				return _V3;
			}
			set
			{
				_V3 = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the delta in east
		/// </summary>
		public virtual double DeltaEast
		{
			get
			{
				return _V1;
			}
			set
			{
				_V1 = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the delta in north
		/// </summary>
		public virtual double DeltaNorth
		{
			get
			{
				return _V2;
			}
			set
			{
				_V2 = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the delta in height
		/// </summary>
		public virtual double DeltaH
		{
			get
			{
				return _V3;
			}
			set
			{
				_V3 = value;
			}
		}

		//=============================================================================
		/// <summary>
		/// Get property for the length of the vector
		/// </summary>
		public virtual double Length
		{
			get
			{
        // Euclidean norm; GetAngle divides by it, so a zero vector makes that division produce NaN
        // or infinity.
        return System.Math.Sqrt(_V1 * _V1 + _V2 * _V2 + _V3 * _V3);
			}
		}

		#endregion

		//*****************************************************************************
		// Calculation methods
		//*****************************************************************************
    #region CLASS Methods
    /// <summary>
    /// Creates a new instance of the <see cref="Vector"/> class
    /// </summary>
    /// <param name="p_DeltaEast">Delta in east</param>
    /// <param name="p_DeltaNorth">Delta in north</param>
    /// <param name="p_DeltaH">Delta in height</param>
    public Vector(double p_DeltaEast, double p_DeltaNorth, double p_DeltaH)
    {
      _V1 = p_DeltaEast;
      _V2 = p_DeltaNorth;
      _V3 = p_DeltaH;
    }

    //=============================================================================
    /// <summary>
    /// Gets the angle between two vectors.
    /// </summary>
    /// <param name="p_SecondVector">The second vector</param>
    /// <returns>Angle between the vectors (0 to PI). If one vector has zero length <c>UNDEF</c> is returned.</returns>
    public virtual double GetAngle(Vector p_SecondVector)
    {
      // anglefrom v1 to v2: cos f = (v1 * v2) / (abs (v1) * abs (v2))
      double angle = double.NaN;

      try
      {
        // Dividing by zero length gives NaN or infinity without throwing, so NaN passes through
        // Acos and the catch does not see it.
        double cosAngle = ScalarProduct(this, p_SecondVector) / this.Length / p_SecondVector.Length;

        // Rounding can push the cosine slightly beyond plus or minus 1, where Acos would return
        // NaN.
        if (System.Math.Abs(cosAngle) > 1.0)
        {
          cosAngle = System.Math.Sign(cosAngle);
        }

        angle = System.Math.Acos(cosAngle);
      }
      catch
      {
      }

      return angle;
    }

    /// <summary>
    /// Checks if two vectors are parallel.
    /// </summary>
    /// <param name="p_Vector1">First vector</param>
    /// <param name="p_Vector2">Second vector</param>
    /// <param name="p_MaxAngle">Max. angle for paralleldism (in rad)</param>
    /// <param name="p_SameDirection">If <c>false</c> the vectors could be opposite directionized</param>
    /// <returns><c>true</c> if the vectors are parallel</returns>
    public static bool AreParallel(Vector p_Vector1, Vector p_Vector2, double p_MaxAngle, bool p_SameDirection)
    {
      double dAngle = p_Vector1.GetAngle(p_Vector2);

      // GetAngle returns 0 to PI, so Abs only has an effect on NaN, which fails every comparison
      // and makes the method return false.
      if (System.Math.Abs(dAngle) <= p_MaxAngle)
      {
        return true;
      }
      else if (!p_SameDirection && (System.Math.Abs(Angle.NormalRelative(dAngle + System.Math.PI)) < p_MaxAngle))
      {
        return true;
      }

      return false;
    }

    //=============================================================================
    /// <summary>
    /// Calculates the cross product.
    /// </summary>
    /// <param name="p_Vector1">First vector</param>
    /// <param name="p_Vector2">Second vector</param>
    /// <returns>Cross product</returns>
    public static Vector CrossProduct(Vector p_Vector1, Vector p_Vector2)
    {
      // Right-handed cross product over East, North and Height components.
      double dDeltaEast = p_Vector1.DeltaNorth * p_Vector2.DeltaH - p_Vector1.DeltaH * p_Vector2.DeltaNorth;
      double dDeltaNorth = p_Vector1.DeltaH * p_Vector2.DeltaEast - p_Vector1.DeltaEast * p_Vector2.DeltaH;
      double dDeltaH = p_Vector1.DeltaEast * p_Vector2.DeltaNorth - p_Vector1.DeltaNorth * p_Vector2.DeltaEast;

      return new Vector(dDeltaEast, dDeltaNorth, dDeltaH);
    }

    //=============================================================================
    /// <summary>
    /// Calculates the scalar product.
    /// </summary>
    /// <param name="p_Vector1">First vector</param>
    /// <param name="p_Vector2">Second vector</param>
    /// <returns>The scalar product</returns>
    public static double ScalarProduct(Vector p_Vector1, Vector p_Vector2)
    {
      return p_Vector1._V1 * p_Vector2._V1 + p_Vector1._V2 * p_Vector2._V2 + p_Vector1._V3 * p_Vector2._V3;
    }

    //=============================================================================
    /// <summary>
    /// Operator overload for '+'
    /// </summary>
    /// <param name="p_FirstVector">First vector</param>
    /// <param name="p_SecondVector">Vector to build sum with</param>
    /// <returns>Sum of both vectors</returns>
    public static Vector operator +(Vector p_FirstVector, Vector p_SecondVector)
    {
      return new Vector(p_FirstVector._V1 + p_SecondVector._V1, p_FirstVector._V2 + p_SecondVector._V2, p_FirstVector._V3 + p_SecondVector._V3);
    }

    //=============================================================================
    /// <summary>
    /// Operator overload for '-'
    /// </summary>
    /// <param name="p_FirstVector">The first vector</param>
    /// <param name="p_SecondVector">The second vector</param>
    /// <returns>New vector (p_FirstVector - p_SecondVector)</returns>
    public static Vector operator -(Vector p_FirstVector, Vector p_SecondVector)
    {
      return new Vector(p_FirstVector._V1 - p_SecondVector._V1, p_FirstVector._V2 - p_SecondVector._V2, p_FirstVector._V3 - p_SecondVector._V3);
    }

    //=============================================================================
    /// <summary>
    /// Operator overload for '*'
    /// </summary>
    /// <param name="p_Number">Factor</param>
    /// <param name="p_Vector">Vector</param>
    /// <returns>Vector with factor applied to components</returns>
    public static Vector operator *(double p_Number, Vector p_Vector)
    {
      return new Vector(p_Number * p_Vector._V1, p_Number * p_Vector._V2, p_Number * p_Vector._V3);
    }

    //=============================================================================
    /// <summary>
    /// Operator overload for '*'
    /// </summary>
    /// <param name="p_Vector">Vector</param>
    /// <param name="p_Number">Factor</param>
    /// <returns>Vector with factor applied to components</returns>
    public static Vector operator *(Vector p_Vector, double p_Number)
    {
      return p_Number * p_Vector;
    }
    #endregion

    //=============================================================================
    /// <summary>
    /// Returns a string representing this <see cref="Vector"/>
    /// </summary>
    /// <returns>Vector information</returns>
    public override string ToString()
    {
      StringBuilder strRetVal = new StringBuilder("Vector: DeltaEast=");

      strRetVal.Append(_V1.ToString("F3"));
      strRetVal.Append(" DeltaNorth=");
      strRetVal.Append(_V2.ToString("F3"));
      strRetVal.Append(" DeltaH=");
      strRetVal.Append(_V3.ToString("F3"));

      return strRetVal.ToString();
    }

    //=============================================================================
    /// <summary>
    /// Gets a clone of this <see cref="Vector"/>
    /// </summary>
    /// <returns>New instance</returns>
    public virtual Vector Clone()
    {
      // The shallow copy keeps the Guid, so Equals reports the clone equal to the original.
      return (Vector)MemberwiseClone();
    }
  }
}
