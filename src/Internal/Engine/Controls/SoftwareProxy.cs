using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Daldatec.Engine;

namespace Daldatec.Internal.Engine.Controls
{
	/// <summary>
	/// Class for providing a drawable for integration between Daldatec Engine and WPF using
	/// software rendering.
	/// </summary>
	class SoftwareProxy : DrawableProxy
	{
		/// <summary>
		/// Null until the first BeginRendering, so ImageSource and FrameCompleted depend on that
		/// call having happened.
		/// </summary>
		WriteableBitmap bitmap;
		System.Windows.Size drawableSize;
		Drawable drawable;

		#region Constructor
		// ******************************************************************************************
		// Method:	SoftwareProxy
		//
		// Use:		constructor for a software proxy.
		//
		// Parameters:
		//		mapControl: the Map control that contains this proxy.
		//		view: The view for which to create a Drawable that is accessible to WPF
		//			Composition Engine.
		//
		// Returns: none
		//
		public SoftwareProxy(IMapControl mapControl, View view)
			: base(mapControl)
		{
			if (view == null)
				throw new ArgumentNullException("view");

			if (view.Drawable == null)
				throw new ArgumentException("The view must have a drawable.", "view");

			// Create the drawable
			Drawable viewDrawable = view.Drawable;
			// Unlike the Direct3D path, drawableSize is not set here, so the first BeginRendering
			// always allocates the bitmap unless the control size is still zero.
			System.Windows.Size windowSize = MapControl.ActualSize;

			// A zero or negative control size falls back to the view drawable's size.
			BitmapDrawable bitmapDrawable = new BitmapDrawable(
				windowSize.Width > 0 ? (int)windowSize.Width : viewDrawable.Width,
				windowSize.Height > 0 ? (int)windowSize.Height : viewDrawable.Height,
				Daldatec.Engine.Renderer.Software);

			// Copy drawable settings
			bitmapDrawable.Background = viewDrawable.Background;
			bitmapDrawable.FadeFrames = viewDrawable.FadeFrames;
			bitmapDrawable.FogColor = viewDrawable.FogColor;
			bitmapDrawable.FogDensity = viewDrawable.FogDensity;
			bitmapDrawable.SkyboxFileName = viewDrawable.SkyboxFileName;
			bitmapDrawable.SkyboxPath = viewDrawable.SkyboxPath;
			bitmapDrawable.Wireframe = viewDrawable.Wireframe;

			this.drawable = bitmapDrawable;
			// The view renders into this drawable from now on; its pixels are copied into the WPF
			// bitmap each frame.
			view.Drawable = bitmapDrawable;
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
			System.Windows.Size windowSize = MapControl.ActualSize;
			// The bitmap is recreated only when the control size changes, and each new bitmap
			// replaces the image source.
			if (drawableSize != windowSize)
			{
				double dpiX;
				double dpiY;

				GetSystemDpi(out dpiX, out dpiY);

				// A zero width or height would make WriteableBitmap throw; MapControl begins
				// rendering only at one pixel or more each way.
				this.bitmap = new WriteableBitmap(
					(int)windowSize.Width, (int)windowSize.Height, dpiX, dpiY, PixelFormats.Bgr32, null);

				this.drawableSize = windowSize;
				// Fractional sizes are truncated, matching the integer bitmap dimensions.
				this.drawable.Width = (int)drawableSize.Width;
				this.drawable.Height = (int)drawableSize.Height;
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
			// The lock keeps WPF from reading the back buffer while the copy and dirty rectangle
			// are applied; Unlock in finally always releases it.
			bitmap.Lock();
			try
			{
				// The copy uses the bitmap's stride, which may exceed width times four bytes.
				DirectX.CopyPixels(
					drawable, bitmap.BackBuffer, bitmap.PixelWidth, bitmap.PixelHeight, bitmap.BackBufferStride);
				bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
			}
			finally
			{
				bitmap.Unlock();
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
			// Software output needs no device, so it is always available.
			get { return true; }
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
			get { return this.bitmap; }
		}
		#endregion

		// ******************************************************************************************
		// Method:	GetSystemDpi
		//
		// Use:		Get the DPI.
		//
		// Parameters: 
		//		dpiX: x dpi
		//		dpiY: y dpi
		//
		// Returns: none
		//
		private void GetSystemDpi(out double dpiX, out double dpiY)
		{
			// 96 DPI is the WPF device-independent baseline, used when no presentation source
			// exists.
			dpiX = dpiY = 96;

			PresentationSource source = PresentationSource.FromVisual(Application.Current.MainWindow);

			if (source != null)
			{
				// The device transform scales from 96 DPI; for example a 1.25 scale gives 120 DPI.
				dpiX = 96 * source.CompositionTarget.TransformToDevice.M11;
				dpiY = 96 * source.CompositionTarget.TransformToDevice.M22;
			}
		}
	}
}
