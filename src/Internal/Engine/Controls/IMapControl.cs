using System;
using System.Windows;

namespace Daldatec.Internal.Engine.Controls
{
	/// <summary>
	/// Defines the interface for a Map control.
	/// </summary>
	interface IMapControl
	{
		/// <summary>
		/// Begin rendering.
		/// </summary>
		void BeginRendering();

		/// <summary>
		/// Raise the Error event.
		/// </summary>
		/// <param name="e">exception to raise</param>
		void OnError(Exception e);

		/// <summary>
		/// Stop rendering.
		/// </summary>
		void StopRendering();

		/// <summary>
		/// Gets the actual size of the control being rendered.
		/// </summary>
		Size ActualSize
		{
			// Read by the proxies on every BeginRendering; a width or height of zero makes the
			// constructors fall back to the view drawable's size.
			get;
		}
	}
}
