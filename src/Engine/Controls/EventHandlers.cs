namespace Daldatec.Engine.Controls
{
	/// <summary>
	/// Handler for the Busy event.
	/// </summary>
	public delegate void BusyEventHandler(object sender, BusyEventArgs e);

	/// <summary>
	/// Handler for the Error event.
	/// </summary>
	public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
}
