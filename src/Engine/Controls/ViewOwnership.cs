namespace Daldatec.Engine.Controls
{
	/// <summary>
	/// Who disposes the view when the Map control lets it go.
	/// </summary>
	public enum ViewOwnership
	{
		/// <summary>
		/// The control disposes the view and its own drawable.
		/// </summary>
		DisposeByControl,

		/// <summary>
		/// The view gets its own drawable back and stays usable; the caller disposes it.
		/// </summary>
		DisposeByCaller
	}
}
