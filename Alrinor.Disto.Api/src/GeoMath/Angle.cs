namespace Alrinor.Disto.Api.GeoMath
{
	/// <summary>
	/// Supports some calculations on angles
	/// </summary>
	public class Angle
	{
		/// <summary>
		/// Normalizes an angle to a absolute value between 0 and 2*PI
		/// </summary>
		/// <param name="p_Angle">Angle</param>
		/// <returns>Normalized angle</returns>
		public static double NormalAbsolute(double p_Angle)
		{
			// The C# remainder keeps the dividend's sign, hence the correction below; e.g. -PI/2
			// becomes 3*PI/2.
			double dRetVal = (p_Angle % (2 * System.Math.PI));
			if (dRetVal < 0.0)
			{
        dRetVal += 2 * System.Math.PI;
			}

			return dRetVal;
		}

		/// <summary>
		/// Normalizes an angle to a relative value between -PI and PI
		/// </summary>
		/// <param name="p_Angle">Angle</param>
		/// <returns>Normalized angle</returns>
		public static double NormalRelative(double p_Angle)
		{
			// Results lie in [-PI, PI); e.g. 3*PI/2 becomes -PI/2.
			double dRetVal = (p_Angle % (2 * System.Math.PI));
			if (dRetVal < 0.0)
			{
        if (dRetVal < -System.Math.PI)
				{
          dRetVal += 2 * System.Math.PI;
				}
			}
			else
			{
				if (dRetVal >= System.Math.PI)
				{
          dRetVal -= (2.0 * System.Math.PI);
				}
			}

			return dRetVal;
		}

		/// <summary>
		/// Gets the shortest distance between two angles
		/// </summary>
		/// <param name="p_From">Start angle</param>
		/// <param name="p_To">Destination angle</param>
		/// <returns>Shortest distance (<c>-PI</c> to <c>PI</c>)</returns>
		public static double GetShortest(double p_From, double p_To)
		{
			double dRetVal;

			p_From = NormalAbsolute(p_From);
			p_To = NormalAbsolute(p_To);

      // For a difference of exactly PI the else branch applies, which gives a sign opposite to
      // p_To - p_From.
      if (System.Math.Abs(p_To - p_From) < System.Math.PI)
			{
        dRetVal = p_To - p_From;
			}
			else
			{
        dRetVal = System.Math.Sign(p_From - p_To) * (2 * System.Math.PI - System.Math.Abs(p_To - p_From));
			}

			return dRetVal;
		}
	}
}
