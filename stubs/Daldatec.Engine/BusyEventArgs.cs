// Stand-in for the Daldatec Engine: only the members that the control library calls.
using System;

namespace Daldatec.Engine
{
	/// <summary>
	/// A thread of the engine that can be busy.
	/// </summary>
	public class BusyThread
	{
	}

	/// <summary>
	/// A collection of engine objects.
	/// </summary>
	public class EngineObjectCollection
	{
	}

	/// <summary>
	/// Event arguments for a view's Busy event.
	/// </summary>
	public class BusyEventArgs : EventArgs
	{
		public BusyThread BusyThread { get; }

		public EngineObjectCollection BusyObjects { get; }
	}
}
