using System.Text;
using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.CommandInterface
{
  /// <summary>
  /// Represents an exception specific to the <see cref="CommandInterface"/>.
  /// </summary>
  public class ExceptionCommandInterface : ExceptionError
  {
    #region Properties

    private string _Input;
    /// <summary>
    /// Returns the input command string.
    /// </summary>
    public string Input
    {
      get { return _Input; }
    }

    private int _Location;
    /// <summary>
    /// Returns the location where the error occured.
    /// </summary>
    public int Location
    {
      get { return _Location; }
    }
    #endregion Properties

    /// <summary>
    /// Constructs an exception specific to the <see cref="CommandInterface"/>.
    /// </summary>
    public ExceptionCommandInterface(string input, int location)
    {
      _Input = input;
      _Location = location;
      // Builds the caret line for the log: Location spaces, so that the '^' sits under the failing
      // character.
      StringBuilder l_StringBuilder = new StringBuilder(_Location + 2);
      for (int i = 0; i < _Location; i++)
      {
        l_StringBuilder.Append(" ");
      }
      // Logs at construction time, so every exception created is logged even if it is caught
      // later.
      Logger.Error (string.Format ("error in: {0}", _Input));
      Logger.Error (string.Format ("          {0}^", l_StringBuilder.ToString ()));
    }
  }
}
