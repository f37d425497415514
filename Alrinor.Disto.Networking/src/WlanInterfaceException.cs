using System;

namespace Alrinor.Disto.Networking
{
  /// <summary>
  /// Thrown when searching WLAN networks fails; wraps the original error.
  /// </summary>
  public class WlanInterfaceException : Exception
  {
    public WlanInterfaceException(string p_Message, Exception p_InnerException)
      : base(p_Message, p_InnerException)
    {
    }
  }
}
