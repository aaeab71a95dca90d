using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Daldatec.Engine;

namespace Daldatec.Internal.Engine.Controls
{
	/// <summary>
	/// Class for providing a drawable for integration between Daldatec Engine and WPF.
	/// </summary>
	abstract class DrawableProxy : IDisposable
	{
		/// <summary>
		/// The control is fixed for the life of the proxy; subclasses reach it only through
		/// MapControl to read its size and report errors or rendering state.
		/// </summary>
		IMapControl mapControl;

		#region Constructor
		// ******************************************************************************************
		// Method:	DrawableProxy
		//
		// Use:		Constructor for the drawable proxy.
		//
		// Parameters:
		//		mapControl: The Map control that contains this drawable proxy.
		//
		// Returns: none
		//
		protected DrawableProxy(IMapControl mapControl)
		{
			// Rejected here so every subclass can call MapControl without a null check.
			if (mapControl == null)
				throw new ArgumentNullException("mapControl");

			// Stored once and never replaced, so a proxy always serves the control it was created
			// for.
			this.mapControl = mapControl;
		}
		#endregion

		#region Abstract member functions
		// ******************************************************************************************
		// Method:	Dispose
		//
		// Use:		Dispose the drawable proxy.
		//
		// Parameters: none
		//
		// Returns: none
		//
		public abstract void Dispose();

		// ******************************************************************************************
		// Method:	BeginRendering
		//
		// Use:		Begin rendering.
		//
		// Parameters: none
		//
		// Returns: none
		//
		public abstract void BeginRendering();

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
		public abstract void FrameCompleted();

		// ******************************************************************************************
		// Method:	StopRendering
		//
		// Use:		Stop rendering.
		//
		// Parameters: none
		//
		// Returns: none
		//
		public abstract void StopRendering();
		#endregion

		#region Abstract properties
		// ******************************************************************************************
		// Property: CanRender
		//
		// Use:		Test whether rendering to the drawable is possible.
		//
		// Returns: True if the rendering can render at this time, false if not.
		//
		public abstract bool CanRender
		{
			// Subclasses answer this from their display path; the software path always returns
			// true, while the Direct3D path depends on the front buffer.
			get;
		}

		// ******************************************************************************************
		// Property: DrawableSize
		//
		// Use:		Gets the size of the drawable.
		//
		// Returns: The size of the drawable.
		//
		public abstract Size DrawableSize
		{
			// Holds the size last applied by BeginRendering, which may lag the control's current
			// size until the next call.
			get;
		}

		// ******************************************************************************************
		// Property: Drawable
		//
		// Use:		Gets the drawable for this proxy.
		//
		// Returns: The drawable.
		//
		public abstract Daldatec.Engine.Drawable Drawable
		{
			// The drawable returned here has already replaced the view's own drawable, so the
			// engine renders into it.
			get;
		}

		// ******************************************************************************************
		// Property: ImageSource
		//
		// Use:		Gets the image source that provides the rendering to WPF.
		//
		// Returns: The image source.
		//
		public abstract ImageSource ImageSource
		{
			// May be null before the first BeginRendering on paths that create their image lazily.
			get;
		}
		#endregion

		#region Protected properties
		// ******************************************************************************************
		// Property: MapControl
		//
		// Use:		Gets the Map control that contains the this drawable proxy.
		//
		// Returns: The Map control.
		//
		protected IMapControl MapControl
		{
			// Never null, because the constructor rejects a null control.
			get { return this.mapControl; }
		}
		#endregion
	}
}
