// Stand-in for the Daldatec Engine: only the members that the control library calls.
namespace Daldatec.Engine
{
	/// <summary>
	/// The renderer that draws into a drawable.
	/// </summary>
	public enum Renderer
	{
		Software,
		Direct3D,
		Direct3DHardware
	}
}
