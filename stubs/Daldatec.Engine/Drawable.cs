// Stand-in for the Daldatec Engine: only the members that the control library calls.
using System;
using System.Drawing;

namespace Daldatec.Engine
{
	/// <summary>
	/// A surface that a view renders into, with the settings of that rendering.
	/// </summary>
	public abstract class Drawable : IDisposable
	{
		internal Drawable(int width, int height, Renderer renderer)
		{
			this.Width = width;
			this.Height = height;
			this.Renderer = renderer;
		}

		public int Width { get; set; }

		public int Height { get; set; }

		public Renderer Renderer { get; }

		public Color Background { get; set; }

		public Color FogColor { get; set; }

		public int FadeFrames { get; set; }

		public double FogDensity { get; set; }

		public string SkyboxFileName { get; set; }

		public string SkyboxPath { get; set; }

		public bool Wireframe { get; set; }

		/// <summary>
		/// Raised by the view when a frame has been drawn into this drawable.
		/// </summary>
		public event EventHandler FrameCompleted;

		internal void OnFrameCompleted()
		{
			if (this.FrameCompleted != null)
				this.FrameCompleted(this, EventArgs.Empty);
		}

		/// <summary>
		/// The stand-in holds no native surface, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// A drawable that holds the frame as 32-bit pixels in memory.
	/// </summary>
	public class BitmapDrawable : Drawable
	{
		private int[] pixels = new int[0];

		public BitmapDrawable(int width, int height, Renderer renderer)
			: base(width, height, renderer)
		{
		}

		/// <summary>
		/// The frame's pixels, row by row, at the current Width x Height; a change of size
		/// reallocates them.
		/// </summary>
		internal int[] Pixels
		{
			get
			{
				int length = this.Width * this.Height;
				if (this.pixels.Length != length)
					this.pixels = new int[length];
				return this.pixels;
			}
		}
	}
}
