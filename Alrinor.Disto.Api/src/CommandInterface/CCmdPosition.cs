/*
 * Parses positioning commands into angles for each axis. The base constructor reads one or two
 * tokens from the parameter dictionary. For each axis it takes a corrected value (Hz, V) over a
 * not-corrected one (NiHz, NiV), and leaves an axis without a token at NaN. AxesToMove then lists
 * the axes whose angle is not NaN, and the absolute and relative subclasses turn that list into an
 * axis-to-angle dictionary through Angle. Each subclass's Execute answers with a fixed message.
 */
using System;
using log4net;
using System.Collections.Generic;
using Alrinor.Disto.Api.AsyncSubsystem;
using Alrinor.Disto.Api.Communication;
using Alrinor.Disto.Api.HardwareInterface;

namespace Alrinor.Disto.Api.CommandInterface
{
    /// <summary>
    /// Abstract base class for CCmdPositionAbsolute and CCmdPositionRelative
    /// </summary>
    internal abstract class CCmdPosition : CCmd
    {
        /// <summary>
        /// NaN marks the horizontal axis as not to be moved, and AxesToMove relies on this.
        /// </summary>
        private double _HzAngle;
        /// <summary>
        /// Same NaN rule as _HzAngle, and it is protected, so subclasses can read or overwrite it.
        /// </summary>
        protected double _VAngle;
        /// <summary>
        /// One value for the whole command, shared by both axes; the constructor decides which
        /// token sets it.
        /// </summary>
        private PositioningAngle _AngleType;

        /// <summary>
        /// The angles that should be moved separated by the axes
        /// </summary>
        public double Angle(PositioningAxis p_Axis)
        {
            // Returns NaN for an axis that had no token, so callers such as AnglesToMove ask only
            // for axes listed by AxesToMove.
            switch (p_Axis)
            {
                case PositioningAxis.Horizontal:
                    return _HzAngle;

                case PositioningAxis.Vertical:
                    return _VAngle;

                default:
                    throw new ArgumentOutOfRangeException(
                        "p_Axis",
                        p_Axis,
                        "must be either "
                        + Enum.GetName(typeof(PositioningAxis), PositioningAxis.Horizontal)
                        + " or "
                        + Enum.GetName(typeof(PositioningAxis), PositioningAxis.Vertical));
            }
        }

        /// <summary>
        /// Axes that must be moved
        /// </summary>
        public List<PositioningAxis> AxesToMove
        {
            get
            {
                // Horizontal is added before Vertical, so a command with both axes yields
                // [Horizontal, Vertical]; with neither the list would be empty, which the
                // constructor's checks prevent.
                List<PositioningAxis> axesToMove = new List<PositioningAxis>();
                if (!Double.IsNaN(_HzAngle))
                {
                    axesToMove.Add(PositioningAxis.Horizontal);
                }
                if (!Double.IsNaN(_VAngle))
                {
                    axesToMove.Add(PositioningAxis.Vertical);
                }
                return axesToMove;
            }
        }

        /// <summary>
        /// Angle types depending to the command
        /// </summary>
        public PositioningAngle AngleType
        {
            get
            { 
                return _AngleType;
            }
        }

        /// <summary>
        /// CTor
        /// </summary>
        public CCmdPosition(
            String p_CommandStr, 
            ECommand p_Command, 
            Dictionary<EDataIdentifier, CToken> p_Params)
            : base(p_CommandStr, p_Command, p_Params)
        {
            // Both axes start as not moved, so an axis without a token is left out by AxesToMove.
            _HzAngle = Double.NaN;
            _VAngle = Double.NaN;

            // Only the token count is checked here; the next check requires at least one angle
            // key. A dictionary with one angle key and one other key passes both checks.
            if (p_Params.Count > 2 || p_Params.Count < 1)
            {
                throw new ExceptionCommandInterface(
                    p_Params.ToString(), 0);
            }
            if (!p_Params.ContainsKey(EDataIdentifier.Hz)
                && !p_Params.ContainsKey(EDataIdentifier.V)
                && !p_Params.ContainsKey(EDataIdentifier.NiHz)
                && !p_Params.ContainsKey(EDataIdentifier.NiV))
            {
                throw new ExceptionCommandInterface(
                    p_Params.ToString(), 0);
            }

            // Corrected tokens take priority: when both Hz and NiHz are present, NiHz is ignored.
            if (p_Params.ContainsKey(EDataIdentifier.Hz))
            {
                _HzAngle = p_Params[EDataIdentifier.Hz].GetDoubleValue();
                _AngleType = PositioningAngle.Corrected;
            }
            else if (p_Params.ContainsKey(EDataIdentifier.NiHz))
            {
                _HzAngle = p_Params[EDataIdentifier.NiHz].GetDoubleValue();
                _AngleType = PositioningAngle.NotCorrected;
            }

            // The vertical branch runs last, so it decides AngleType when both axes are given. For
            // example, Hz=10 with NiV=5 yields NotCorrected, even though the horizontal value is
            // corrected.
            if (p_Params.ContainsKey(EDataIdentifier.V))
            {
                _VAngle = p_Params[EDataIdentifier.V].GetDoubleValue();
                _AngleType = PositioningAngle.Corrected;
            }
            else if (p_Params.ContainsKey(EDataIdentifier.NiV))
            {
                _VAngle = p_Params[EDataIdentifier.NiV].GetDoubleValue();
                _AngleType = PositioningAngle.NotCorrected;
            }
        }
    }

    /// <summary>
    /// Abstract base class for commands Pa and PaNi
    /// </summary>
    internal abstract class CCmdPositionAbsolute : CCmdPosition
    {
        /// <summary>
        /// Angles to move
        /// </summary>
        public Dictionary<PositioningAxis, double> AnglesToMove
        {
            get 
            {
                // A new dictionary is built on each read. For example, tokens with only V=45 give
                // {Vertical: 45}.
                Dictionary<PositioningAxis, double> anglesToMove = new Dictionary<PositioningAxis, double>();
                List<PositioningAxis> axesToMove = AxesToMove;
                foreach (PositioningAxis axisToMove in axesToMove)
                {
                    anglesToMove.Add(axisToMove, Angle(axisToMove));
                }
                return anglesToMove;
            }
        }
        
        /// <summary>
        /// CTor
        /// </summary>
        public CCmdPositionAbsolute(
            String p_CommandStr,
            ECommand p_Command, 
            Dictionary<EDataIdentifier, CToken> p_Params)
            : base(p_CommandStr, p_Command, p_Params)
        {
        }

        /// <summary>
        /// Executes this command instance.
        /// Only runs in an initial thread.
        /// </summary>
        public override Communication.Message Execute(StateMachineContext p_Context)
        {
            // Returns a fixed reply built from literal text and an empty string, without reading
            // p_Context or the parsed angles.
            return new Message("pa: !", String.Empty);
        }
    }

    /// <summary>
    /// Abstract base class for commands Pr and PrNi
    /// </summary>
    internal abstract class CCmdPositionRelative : CCmdPosition
    {
        /// <summary>
        /// Angles to move
        /// </summary>
        public Dictionary<PositioningAxis, double> AnglesToMove
        {
            get
            {
                // Built the same way as in CCmdPositionAbsolute, so the same tokens give identical
                // dictionaries in both subclasses.
                Dictionary<PositioningAxis, double> anglesToMove = new Dictionary<PositioningAxis, double>();
                List<PositioningAxis> axesToMove = AxesToMove;
                foreach (PositioningAxis axisToMove in axesToMove)
                {
                    anglesToMove.Add(axisToMove, Angle(axisToMove));
                }
                return anglesToMove;
            }
        }

        /// <summary>
        /// CTor
        /// </summary>
        public CCmdPositionRelative(
            String p_CommandStr,
            ECommand p_Command,
            Dictionary<EDataIdentifier, CToken> p_Params)
            : base(p_CommandStr, p_Command, p_Params)
        {
        }

        /// <summary>
        /// Executes this command instance.
        /// Only runs in an initial thread.
        /// </summary>
        public override Communication.Message Execute(StateMachineContext p_Context)
        {
            // Returns a fixed reply as in the absolute variant; p_Context and the angles are not
            // read.
            return new Message("pr: !", String.Empty);
        }
    }
}
