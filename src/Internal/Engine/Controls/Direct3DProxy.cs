using System;
using System.Windows.Interop;
using System.Windows.Media;
using Daldatec.Engine;

namespace Daldatec.Internal.Engine.Controls
{
	/// <summary>
	/// Class for providing a drawable for integration between Daldatec Engine and WPF using
	/// DirectX.
	/// </summary>
	class Direct3DProxy : DrawableProxy
	{
		System.Windows.Size drawableSize;
		Drawable drawable;
		bool backBufferAvailable = false;
		/// <summary>
		/// Created once per proxy and handed to WPF as the image source; its front-buffer event
		/// drives starting and stopping rendering.
		/// </summary>
		readonly D3DImage d3dImage = new D3DImage();

		#region Constructor
		// ******************************************************************************************
		// Method:	Direct3DProxy
		//
		// Use:		Constructor for a Direct3D proxy.
		//
		// Parameters:
		//		mapControl: The Map control that contains this proxy.
		//		view: The view for which to create a Drawable that is accessible to WPF
		//			Composition Engine.
		//
		// Returns: none
		//
		public Direct3DProxy(IMapControl mapControl, View view)
			: base(mapControl)
		{
			if (view == null)
				throw new ArgumentNullException("view");

			if (view.Drawable == null)
				throw new ArgumentException("The view must have a drawable.", "view");

			// Create the drawable
			Drawable viewDrawable = view.Drawable;
			// The initial size is recorded so that BeginRendering reallocates only when the
			// control has actually been resized.
			System.Windows.Size windowSize = MapControl.ActualSize;
			this.drawableSize = windowSize;
			Renderer renderer = viewDrawable.Renderer;
			// Only the two Direct3D renderers can supply a surface for D3DImage, so any other
			// renderer requested by the view falls back to Direct3D.
			if (renderer != Daldatec.Engine.Renderer.Direct3D &&
				renderer != Daldatec.Engine.Renderer.Direct3DHardware)
			{
				renderer = Daldatec.Engine.Renderer.Direct3D;
			}

			// A zero or negative control size, as before the first layout, falls back to the view
			// drawable's size; for example 0 x 600 becomes the view's width x 600.
			BitmapDrawable bitmapDrawable = new BitmapDrawable(
				windowSize.Width > 0 ? (int)windowSize.Width : viewDrawable.Width,
				windowSize.Height > 0 ? (int)windowSize.Height : viewDrawable.Height,
				renderer);

			// Copy drawable settings
			bitmapDrawable.Background = viewDrawable.Background;
			bitmapDrawable.FadeFrames = viewDrawable.FadeFrames;
			bitmapDrawable.FogColor = viewDrawable.FogColor;
			bitmapDrawable.FogDensity = viewDrawable.FogDensity;
			bitmapDrawable.SkyboxFileName = viewDrawable.SkyboxFileName;
			bitmapDrawable.SkyboxPath = viewDrawable.SkyboxPath;
			bitmapDrawable.Wireframe = viewDrawable.Wireframe;

			// The view is pointed at the new drawable, so the engine renders into a surface this
			// proxy can present.
			this.drawable = bitmapDrawable;
			view.Drawable = bitmapDrawable;

			// Hook the image source's events.
			d3dImage.IsFrontBufferAvailableChanged += this.OnIsFrontBufferAvailableChanged;
		}
		#endregion

		#region Overridden member functions
		// ******************************************************************************************
		// Method:	Dispose
		//
		// Use:		Dispose the drawable proxy.
		//
		// Parameters: none
		//
		// Returns: none
		//
		public override void Dispose()
		{
			// Unhook the image source's events.
			d3dImage.IsFrontBufferAvailableChanged -= this.OnIsFrontBufferAvailableChanged;
		}

		// ******************************************************************************************
		// Method:	BeginRendering
		//
		// Use:		Begin rendering.
		//
		// Parameters: none
		//
		// Returns: none
		//
		public override void BeginRendering()
		{
			// Cleared first so that FrameCompleted publishes nothing if fetching the surface fails
			// below.
			this.backBufferAvailable = false;

			System.Windows.Size windowSize = MapControl.ActualSize;
			if (this.drawableSize != windowSize)
			{
				// The old back buffer is detached before the drawable is resized, so D3DImage
				// never keeps a surface the resize may release.
				d3dImage.Lock();
				try
				{
					d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
				}
				finally
				{
					d3dImage.Unlock();
				}

				drawableSize = windowSize;
				// Fractional sizes are truncated, so 800.6 x 600.4 becomes 800 x 600.
				drawable.Width = (int)drawableSize.Width;
				drawable.Height = (int)drawableSize.Height;
			}

			IntPtr backSurface;
			try
			{
				// A failure is reported to the control and the frame is skipped; the back buffer
				// stays unset and FrameCompleted does nothing.
				backSurface = DirectX.GetDirect3DSurface9(this.drawable, 0, 0);
			}
			catch (Exception e)
			{
				this.MapControl.OnError(e);
				return;
			}

			d3dImage.Lock();
			try
			{
				d3dImage.SetBackBuffer(D3DResourceType.IDirect3DSurface9, backSurface);
				// A zero pointer clears the back buffer, and dirty rectangles are then not added.
				this.backBufferAvailable = backSurface != IntPtr.Zero;
			}
			finally
			{
				d3dImage.Unlock();
			}
		}

		// ******************************************************************************************
		// Method:	StopRendering
		//
		// Use:		Stop rendering.
		//
		// Parameters: none
		//
		// Returns: none
		//
		public override void StopRendering()
		{
		}

		// ******************************************************************************************
		// Method:	FrameCompleted
		//
		// Use:		Complete the current rendering frame. This function is called once per frame,
		//			after the frame is complete but before the drawing operations have been
		//			performed.
		//
		// Parameters: none
		//
		// Returns: none
		//
		public override void FrameCompleted()
		{
			// Dirty rectangles on a D3DImage without a back buffer are skipped, so frames are
			// published only after a surface was attached.
			if (this.backBufferAvailable)
			{
				d3dImage.Lock();
				try
				{
					// The whole surface is invalidated every frame, so WPF recomposes the full
					// image.
					d3dImage.AddDirtyRect(new System.Windows.Int32Rect(0, 0, d3dImage.PixelWidth, d3dImage.PixelHeight));
				}
				finally
				{
					d3dImage.Unlock();
				}
			}
		}
		#endregion

		#region Overridden properties
		// ******************************************************************************************
		// Property: CanRender
		//
		// Use:		Test whether rendering to the drawable is possible.
		//
		// Returns: True if the rendering can render at this time, false if not.
		//
		public override bool CanRender
		{
			// Lost when the device is unavailable; the event handler below stops rendering until
			// it returns.
			get { return this.d3dImage.IsFrontBufferAvailable; }
		}

		// ******************************************************************************************
		// Property: DrawableSize
		//
		// Use:		Gets the size of the drawable.
		//
		// Returns: The size of the drawable.
		//
		public override System.Windows.Size DrawableSize
		{
			get { return this.drawableSize; }
		}

		// ******************************************************************************************
		// Property: Drawable
		//
		// Use:		Gets the drawable for this proxy.
		//
		// Returns: The drawable.
		//
		public override Drawable Drawable
		{
			get { return this.drawable; }
		}

		// ******************************************************************************************
		// Property: ImageSource
		//
		// Use:		Gets the image source that provides the rendering to WPF.
		//
		// Returns: The image source.
		//
		public override ImageSource ImageSource
		{
			get { return this.d3dImage; }
		}
		#endregion

		#region private member functions
		// ******************************************************************************************
		// Method:	OnIsFrontBufferAvailableChanged
		//
		// Use:		Called when the IsFrontBufferAvailable property of the D3DimageSource has
		//			changed.
		//
		// Parameters:
		//		sender: Sender of this notification.
		//		e: Additional event data.
		//
		// Returns: none
		//
		private void OnIsFrontBufferAvailableChanged(
			object sender, 
			System.Windows.DependencyPropertyChangedEventArgs e)
		{
			// The control is asked to restart or stop, which in turn calls this proxy's
			// BeginRendering or StopRendering.
			if (this.d3dImage.IsFrontBufferAvailable)
				this.MapControl.BeginRendering();
			else
				this.MapControl.StopRendering();
		}
		#endregion
	}
}
