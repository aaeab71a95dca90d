// Stand-in for the Daldatec Engine: only the members that the control library calls.
using System;

namespace Daldatec.Engine
{
	/// <summary>
	/// The mouse buttons that a tool is told of, one bit each.
	/// </summary>
	[Flags]
	public enum MouseButtons
	{
		None = 0,
		Left = 1,
		Right = 2,
		Middle = 4,
		XButton1 = 8,
		XButton2 = 16
	}
}
