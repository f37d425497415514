using Alrinor.Disto.Api.AsyncSubsystem;

namespace Alrinor.Disto.Api.EventInterface
{
	/// <summary>
	/// Raised when an event message does not match its expected format; it keeps the text and a
	/// character position.
	/// </summary>
	public class ExceptionEventInterface : ExceptionError
	{
		private string _Input;
		/// <summary>
		/// Character index within Input where parsing failed; several callers pass a fixed 8 or 0
		/// instead of the real position.
		/// </summary>
		private int _Location;

		/// <summary>
		/// Gets the input .
		/// </summary>
		/// <value>The _input.</value>
		public string Input
		{
			get { return _Input; }
		}

		/// <summary>
		/// Gets the index of the location within the input.
		/// </summary>
		/// <value>The index.</value>
		public int Location
		{
			get { return _Location; }
		}

		public ExceptionEventInterface(string input, int location)
		{
			_Input = input;
			_Location = location;
		}
	}

}
