using Alrinor.Disto.Api.HardwareInterface;
using System.Runtime.CompilerServices;

namespace Alrinor.Disto.Api.EventInterface
{
    #region delegates
    /// <summary>
    /// This is a separate, internal delegate from the public HardwareInterface.EventReceivedHandler
    /// with the same name. A file that imports both namespaces must qualify the name.
    /// </summary>
    internal delegate bool EventReceivedHandler(CEventInterpreter p_Sender, ISensorEvent p_Event);
    #endregion delegates

    #region enums
    /// <summary>
    /// Provides system message notification ids.
    /// </summary>
    public enum ESystemMessage
    {
        /// <summary>
        /// An error has occured. Use method [GetSystemErrors] to retrieve error details
        /// </summary>
        Error = 0,
        /// <summary>
        /// A warning has occurred. Use method [GetSystemWarnings] to retrieve warning details
        /// </summary>
        Warning = 1
    }
    #endregion enums
}
