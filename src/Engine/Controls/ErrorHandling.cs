using System;
using System.Windows;

namespace Daldatec.Engine.Controls
{
	/// <summary>
	/// Class representing an error event raised by the Daldatec Engine .NET components.
	/// </summary>
	public partial class ErrorEventArgs : RoutedEventArgs
	{
		private String message;
		private Exception exception;

		/// <summary>
		/// Internal so that only this assembly can raise the event. The RoutedEvent passed to base
		/// decides which handlers receive these args. Neither argument is checked, so null message
		/// or exception passes straight through.
		/// </summary>
		internal ErrorEventArgs(String message, Exception exception, RoutedEvent routedEvent) : base(routedEvent)
		{
			this.message = message;
			this.exception = exception;
		}

		/// <summary>
		/// Gets the message associated with this error event.
		/// </summary>
		/// <returns>A <see cref="T:System.String"/> containing the message associated with this error event, or <tt>null</tt> if no message is available.</returns>
		public String Message
		{
			get
			{
				return this.message;
			}
		}

		/// <summary>
		/// Gets the underlying exception associated with this error event, if any.
		/// </summary>
		/// <returns>The underlying exception associated with this error event, or <tt>null</tt> if this error event does not have an associated exception.</returns>
		public Exception Exception
		{
			get
			{
				return this.exception;
			}
		}		
	}

	/// <summary>
	/// Class representing a busy event raised by the Daldatec Engine .NET components.
	/// </summary>
	public partial class BusyEventArgs : RoutedEventArgs
	{
		private BusyThread busyThread;
		private EngineObjectCollection busyObjects;

		/// <summary>
		/// Internal like the error args; no null check, so BusyObjects may be null if the caller
		/// passes none.
		/// </summary>
		internal BusyEventArgs(BusyThread busyThread, EngineObjectCollection busyObjects, RoutedEvent routedEvent) : base(routedEvent)
		{
			this.busyThread = busyThread;
			// The collection reference is stored as given, so changes made to it by the owner
			// after raising are visible to handlers.
			this.busyObjects = busyObjects;
		}

		/// <summary>
		/// Gets the <see cref="BusyThread"/> that was busy.
		/// </summary>
		/// <returns>The <see cref="BusyThread"/> that was busy.</returns>
		public BusyThread BusyThread
		{
			get
			{
				return this.busyThread;
			}
		}

		/// <summary>
		/// Gets a collection of objects that are busy.
		/// </summary>
		/// <returns>An <see cref="EngineObjectCollection"/> of the objects that are busy.</returns>
		public EngineObjectCollection BusyObjects
		{
			get
			{
				return this.busyObjects;
			}
		}
	}
}
