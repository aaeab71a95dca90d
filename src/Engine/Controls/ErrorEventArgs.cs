using System;

namespace Daldatec.Engine.Controls
{
	/// <summary>
	/// Event arguments for the Error event.
	/// </summary>
	public partial class ErrorEventArgs
	{
		string errorMessage;

		/// <summary>
		/// Creates an error event argument.
		/// </summary>
		/// <param name="errorMessage">Error message that describes the error.</param>
		public ErrorEventArgs(string errorMessage)
		{
			// Only the message is set; Exception stays null.
			this.errorMessage = errorMessage;
		}

		/// <summary>
		/// Creates an error event argument.
		/// </summary>
		/// <param name="exception">Exception that caused the error.</param>
		public ErrorEventArgs(Exception exception)
		{
			// Only the exception is set; ErrorMessage stays null.
			this.exception = exception;
		}

		/// <summary>
		/// Gets the error message (if any), describing the error that occurred.
		/// </summary>
		public string ErrorMessage
		{
			// Null when the event was created from an exception.
			get { return errorMessage; }
		}
	}
}
