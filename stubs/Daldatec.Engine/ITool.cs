// Stand-in for the Daldatec Engine: only the members that the control library calls.
namespace Daldatec.Engine
{
	/// <summary>
	/// A tool that takes the input of a control showing a view. The engine's tools implement it,
	/// and the library's caller hands one in.
	/// </summary>
	public interface ITool
	{
		void OnConnect(object control, View view);
		void OnDisconnect();
		void OnTimer(int milliseconds);
		void OnMouseDown(MouseButtons button, int x, int y, bool shift, bool control, bool alt);
		void OnMouseUp(MouseButtons button, int x, int y, bool shift, bool control, bool alt);
		void OnMouseMove(MouseButtons button, int x, int y, bool shift, bool control, bool alt);
		void OnMouseDoubleClick(MouseButtons button, int x, int y, bool shift, bool control, bool alt);
		void OnMouseWheel(int delta, int x, int y, bool shift, bool control, bool alt);
		void OnKeyDown(int keyCode, bool shift, bool control, bool alt);
		void OnKeyUp(int keyCode, bool shift, bool control, bool alt);
	}
}
