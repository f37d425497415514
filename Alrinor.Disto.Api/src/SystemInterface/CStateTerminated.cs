/*
 * Holds a single shared instance of a state that inherits everything from CStateConfiguring and
 * overrides nothing, so it behaves exactly like the configuring state; Instance is null until
 * Create runs and again after Delete.
 */
namespace Alrinor.Disto.Api.SystemInterface
{
    /// <summary>
    /// Default state derived from configuring state (no specialization)
    /// </summary>
    internal class CStateTerminated : CStateConfiguring
    {
        #region Singleton
        private static CStateTerminated _Instance;

        public static CStateTerminated Instance
        {
            get { return _Instance; }
        }

        public new static void Create()
        {
            _Instance = new CStateTerminated();
        }

        public new static void Delete()
        {
            _Instance = null;
        }
        #endregion
    }
}
