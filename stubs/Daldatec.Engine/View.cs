// Stand-in for the Daldatec Engine: only the members that the control library calls.
using System;

#pragma warning disable 67 // the events that only the real engine's data and tools raise

namespace Daldatec.Engine
{
	/// <summary>
	/// A view of the map, drawn into its drawable by Update.
	/// </summary>
	public class View : IDisposable
	{
		public Drawable Drawable { get; set; }

		public event EventHandler Updating;
		public event EventHandler Updated;
		public event EventHandler CustomDrawBackground;
		public event EventHandler CustomDraw;
		public event EventHandler DataReady;
		public event EventHandler AreaChanged;
		public event EventHandler SelectionChanged;
		public event EventHandler Idle;
		public event EventHandler<BusyEventArgs> Busy;

		/// <summary>
		/// Draws a frame: the stand-in has no map data, so the frame is the drawable's Background
		/// at the drawable's current size, with the custom drawing events around it.
		/// </summary>
		public void Update()
		{
			Raise(this.Updating);
			Raise(this.CustomDrawBackground);

			BitmapDrawable drawable = (BitmapDrawable)this.Drawable;
			int[] pixels = drawable.Pixels;
			int background = drawable.Background.ToArgb();
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = background;

			Raise(this.CustomDraw);
			drawable.OnFrameCompleted();
			Raise(this.Updated);
		}

		private void Raise(EventHandler handler)
		{
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// The stand-in holds no native view, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A 3D view of the map.
	/// </summary>
	public class View3D : View
	{
	}
}
