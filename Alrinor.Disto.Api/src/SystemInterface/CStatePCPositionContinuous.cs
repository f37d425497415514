namespace Alrinor.Disto.Api.SystemInterface
{
    using Alrinor.Disto.Api.AsyncSubsystem;

    /// <summary>
    /// CStatePCPositionContinuous
    /// </summary>
    internal abstract class CStatePCPositionContinuous : CStatePositioning
    {
        /// <summary>
        /// ctor
        /// </summary>
        protected CStatePCPositionContinuous()
        {
        }
    }
}
