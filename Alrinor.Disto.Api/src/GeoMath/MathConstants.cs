/*
 * Declares the inclination plane states and shared numeric constants for angle math.
 */
using System;

namespace Alrinor.Disto.Api.GeoMath
{
    /// <summary>
    /// Inclination plane states
    /// </summary>
    public enum InclinationPlaneState
    {
        UpToDate,
        Identical,
        Obsolete,
        Changed,
        Undefined,
        Disabled,
        Unstable
    }

    internal struct MathConstants
    {
        public const double SmallValue = 0.00001;
        /// <summary>
        /// Pi is declared below, which C# constants allow in any order, so this is 2π.
        /// </summary>
        public const double Pi2 = 2.0 * Pi;
        public const double Pi = Math.PI;
        public const double PiHalf = 0.5 * Pi;
    }
}
