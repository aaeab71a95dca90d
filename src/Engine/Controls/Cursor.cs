namespace Daldatec.Engine.Controls
{
	/// <summary>
	/// The cursors that the Map control shows. MapControl indexes its cursor array by these
	/// values, so CreateFeature stays the highest.
	/// </summary>
	public enum Cursor
	{
		Default,
		Invisible,
		Pan,
		Zoom,
		Rotate,
		Link,
		MoveFeature,
		MoveNode,
		AddNode,
		RemoveNode,
		CreateFeature
	}
}
