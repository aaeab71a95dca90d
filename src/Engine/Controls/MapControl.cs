/*
 * Hosts an engine View inside a WPF control by wrapping the view's Drawable in a software or
 * Direct3D proxy and showing the proxy's image as the control's Background brush. Redraws happen
 * on CompositionTarget.Rendering, but only when an update has been requested through the shared
 * UpdateFlags and the session is not locked. Mouse and keyboard input goes to the current ITool as
 * integer coordinates plus modifier flags. View events come back out as bubbling routed events,
 * and exceptions are routed to OnError, which raises Error and throws if no handler marks it
 * handled. A resize timer restarts rendering once the size has settled. An optional update timer
 * drives tool animation and requests redraws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Daldatec.Engine;
using Daldatec.Internal.Engine.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

#pragma warning disable 1591

namespace Daldatec.Engine.Controls
{
	/// <summary>
	/// Implements IMapControl explicitly. The control passes itself to the proxies in ConnectView,
	/// and the explicit members give out its size, start and stop of rendering, and error
	/// reporting.
	/// </summary>
	public class MapControl : System.Windows.Controls.Control, IDisposable, IMapControl
	{

		public static readonly RoutedEvent UpdatingEvent;
		public static readonly RoutedEvent UpdatedEvent;
		public static readonly RoutedEvent CustomDrawBackgroundEvent;
		public static readonly RoutedEvent CustomDrawEvent;
		public static readonly RoutedEvent AreaChangedEvent;
		public static readonly RoutedEvent SelectionChangedEvent;
		public static readonly RoutedEvent ErrorEvent;
		public static readonly RoutedEvent BusyEvent;
		public static readonly RoutedEvent IdleEvent;

		/// <summary>
		/// Registers every routed event with the Bubble strategy, so handlers on ancestor elements
		/// also receive them. Error and Busy carry their own handler types. The DefaultStyleKey
		/// override makes WPF look up the theme style keyed by MapControl.
		/// </summary>
		static MapControl()
		{
			UpdatingEvent = EventManager.RegisterRoutedEvent("Updating", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MapControl));
			UpdatedEvent = EventManager.RegisterRoutedEvent("Updated", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MapControl));
		    CustomDrawBackgroundEvent = EventManager.RegisterRoutedEvent("CustomDrawBackground", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MapControl));
		    CustomDrawEvent = EventManager.RegisterRoutedEvent("CustomDraw", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MapControl));
            AreaChangedEvent = EventManager.RegisterRoutedEvent("AreaChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MapControl));
            SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MapControl));
            ErrorEvent = EventManager.RegisterRoutedEvent("Error", RoutingStrategy.Bubble, typeof(ErrorEventHandler), typeof(MapControl));
            BusyEvent = EventManager.RegisterRoutedEvent("Busy", RoutingStrategy.Bubble, typeof(BusyEventHandler), typeof(MapControl));
            IdleEvent = EventManager.RegisterRoutedEvent("Idle", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MapControl));
			DefaultStyleKeyProperty.OverrideMetadata(typeof(MapControl), new FrameworkPropertyMetadata(typeof(MapControl)));
		}

		/// <summary>
		/// The resize timer runs from construction at a 100 ms interval. The 20 ms update timer is
		/// only configured here; it starts through UpdateTimerEnabled or UpdateTimerInterval. The
		/// static SystemEvents.SessionSwitch subscription holds a reference to this control until
		/// Dispose removes it.
		/// </summary>
		public MapControl()
		{
			// possible to disable session switch handling with an enviroment variable.
			if (System.Environment.GetEnvironmentVariable("DALDATEC_ENGINE_5_DISABLE_WPF_SESSION_SWITCH") != null)
			{
				// Any set value of the variable turns this off. Only an unset variable, where
				// GetEnvironmentVariable returns null, leaves session handling on.
				enableSessionSwitch = false;
			}

			SizeChanged += OnSizeChanged;

			resizeTimer = new DispatcherTimer();
			resizeTimer.Tick += OnResizeTimerTick;
			resizeTimer.Interval = TimeSpan.FromMilliseconds(100);
			resizeTimer.Start();

			updateTimer = new DispatcherTimer();
			updateTimer.Tick += OnUpdateTimerTick;
			updateTimer.Interval = TimeSpan.FromMilliseconds(20);

			// White shows until BeginRendering replaces it with the proxy's ImageBrush.
			// StopRendering sets it to null, not back to white.
			Background = new SolidColorBrush(Colors.White);

			Loaded += OnMapControlLoaded;
			SystemEvents.SessionSwitch += OnSessionSwitch;
		}

		/// <summary>
		/// The setter must run on the control's dispatcher thread (VerifyAccess). Starting or
		/// stopping an already running or stopped timer does nothing.
		/// </summary>
		public bool UpdateTimerEnabled
		{
			get
			{
				return updateTimer.IsEnabled;
			}
			set
			{
				VerifyAccess();

				if (value)
				{
					if (!updateTimer.IsEnabled)
					{
						// Resets the elapsed-time base. Otherwise the first tick would measure
						// from the tick before the stop, or from the default DateTime, and hand
						// the tool a huge elapsed time.
						lastUpdateTimerTimestamp = DateTime.UtcNow;
						updateTimer.Start();
					}
				}
				else
				{
					if (updateTimer.IsEnabled)
					{
						updateTimer.Stop();
					}
				}
			}
		}

		public int UpdateTimerInterval
		{
			get
			{
				// Truncates fractional milliseconds: an interval of 12.7 ms reads back as 12.
				return (int)updateTimer.Interval.TotalMilliseconds;
			}
			set
			{
				VerifyAccess();

				// Setting the interval always starts the timer, even if it was disabled; a stopped
				// timer gets a fresh elapsed-time base, as in UpdateTimerEnabled.
				if (!updateTimer.IsEnabled)
					lastUpdateTimerTimestamp = DateTime.UtcNow;
				// Stopping before changing the interval restarts the countdown, so the first tick
				// comes one full new interval after this call.
				updateTimer.Stop();
				updateTimer.Interval = TimeSpan.FromMilliseconds(value);
				updateTimer.Start();
			}
		}

		/// <summary>
		/// Sync the flag which tells us whether the screen is locked,
		/// view updates are skipped while it is
		/// </summary>
		private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
		{
			if (!enableSessionSwitch)
			{
				return;
			}
			
			// Other reasons, such as logon, logoff or remote connect, leave lockedScreen as it
			// was.
			switch (e.Reason)
			{
				case SessionSwitchReason.SessionLock:
					lockedScreen = true;
					break;
				case SessionSwitchReason.SessionUnlock:
					lockedScreen = false;
					break;
			}
		}

		/// <summary>
		/// BeginRendering does nothing until IsLoaded is true. A view assigned before the control
		/// is loaded therefore starts rendering here.
		/// </summary>
		private void OnMapControlLoaded(object sender, RoutedEventArgs e)
		{
			if (view != null && !IsRendering)
			{
				BeginRendering();
			}
		}

		private void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Records the time of the latest size change in milliseconds. OnResizeTimerTick waits
			// until this is more than 500 ms old before rebuilding the surface.
			lastSizeChangedTimestamp = System.Environment.TickCount;
			// The resize timer acts only while rendering, so rendering that stopped at a size
			// under one pixel starts again here; BeginRendering does nothing while rendering.
			BeginRendering();
		}

		/// <summary>
		/// Runs every 100 ms. While rendering, it compares the control size with the proxy's
		/// DrawableSize and restarts rendering once the sizes differ and resizing has paused.
		/// Example: a change at tick 10000 with a check at 10400 gives 400, so it waits; a check at
		/// 10600 gives 600 and restarts, which also installs a new ImageBrush.
		/// </summary>
		private void OnResizeTimerTick(object sender, EventArgs e)
		{
			if (IsRendering)
			{
				if (ActualWidth != drawableProxy.DrawableSize.Width || ActualHeight != drawableProxy.DrawableSize.Height)
				{
					int time = System.Environment.TickCount;
					// TickCount is a signed int that wraps. A current time below the stored one
					// means it wrapped, and the restart is not delayed further.
					if (time < lastSizeChangedTimestamp || 500 < time - lastSizeChangedTimestamp)
					{
						StopRendering();
						BeginRendering();
					}
				}
			}
		}

		/// <summary>
		/// Gives the tool the real milliseconds since the previous tick, so a busy dispatcher
		/// yields values above the interval, for example 35 instead of 20. An update is then
		/// requested whether or not a tool is set.
		/// </summary>
		private void OnUpdateTimerTick(object sender, EventArgs e)
		{
			if (tool != null)
			{
				DateTime nowTime = DateTime.UtcNow;
				int milliseconds = (int)(nowTime - lastUpdateTimerTimestamp).TotalMilliseconds;
				lastUpdateTimerTimestamp = nowTime;
				tool.OnTimer(milliseconds);
			}

			UpdateView();
		}

		/// <summary>
		/// Must run on the dispatcher thread. The tool reference is dropped, then the view is
		/// disconnected, which stops rendering and disposes the proxy and, depending on
		/// ViewOwnership, the view. Finally the static session event, both timers and the size
		/// handler are unhooked so nothing calls back into the control.
		/// </summary>
		public void Dispose()
		{
 			VerifyAccess();

			if (tool != null)
			{
				tool = null;
			}

			DisconnectView();

			SystemEvents.SessionSwitch -= OnSessionSwitch;
			Loaded -= OnMapControlLoaded;

			if (updateTimer.IsEnabled)
				updateTimer.Stop();
			updateTimer.Tick -= OnUpdateTimerTick;

			resizeTimer.Stop();
			resizeTimer.Tick -= OnResizeTimerTick;

			SizeChanged -= OnSizeChanged;
		}
	
		/// <summary>
		/// Only sets the pending flag. Any number of calls before the next WPF frame result in a
		/// single view.Update in OnRendering, and with no view the call does nothing.
		/// </summary>
		public void UpdateView()
		{
 			VerifyAccess();

			if (this.IsConnected)
			{
				pendingUpdates.Update();
			}
		}

		#region Events
		#region Updating
		/// <summary>
		/// Each CLR event here stores its handlers in WPF's routed-event store under the matching
		/// static identifier, so AddHandler on an ancestor with that identifier works too.
		/// </summary>
		public event RoutedEventHandler Updating
		{
			add
			{
				AddHandler(UpdatingEvent, value);
			}
			remove
			{
				RemoveHandler(UpdatingEvent, value);
			}
		}
		#endregion

		#region Updated
		public event RoutedEventHandler Updated
		{
			add
			{
				AddHandler(UpdatedEvent, value);
			}
			remove
			{
				RemoveHandler(UpdatedEvent, value);
			}
		}
		#endregion

        #region CustomDrawBackground
        public event RoutedEventHandler CustomDrawBackground
        {
            add
            {
                AddHandler(CustomDrawBackgroundEvent, value);
            }
            remove
            {
                RemoveHandler(CustomDrawBackgroundEvent, value);
            }
        }
        #endregion

        #region CustomDraw
        public event RoutedEventHandler CustomDraw
        {
            add
            {
                AddHandler(CustomDrawEvent, value);
            }
            remove
            {
                RemoveHandler(CustomDrawEvent, value);
            }
        }
        #endregion

        #region AreaChanged
        public event RoutedEventHandler AreaChanged
        {
            add
            {
                AddHandler(AreaChangedEvent, value);
            }
            remove
            {
                RemoveHandler(AreaChangedEvent, value);
            }
        }
        #endregion

        #region SelectionChanged
        public event RoutedEventHandler SelectionChanged
        {
            add
            {
                AddHandler(SelectionChangedEvent, value);
            }
            remove
            {
                RemoveHandler(SelectionChangedEvent, value);
            }
        }
        #endregion

        #region Error
        /// <summary>
        /// A handler must set Handled on the event args. Otherwise OnError throws a wrapping
        /// exception back into whatever code reported the error.
        /// </summary>
        public event ErrorEventHandler Error
        {
            add
            {
                AddHandler(ErrorEvent, value);
            }
            remove
            {
                RemoveHandler(ErrorEvent, value);
            }
        }
        #endregion

        #region Busy
        public event BusyEventHandler Busy
        {
            add
            {
                AddHandler(BusyEvent, value);
            }
            remove
            {
               RemoveHandler(BusyEvent, value);
            }
        }
        #endregion

        #region Idle
        public event RoutedEventHandler Idle
        {
            add
            {
                AddHandler(IdleEvent, value);
            }
            remove
            {
                RemoveHandler(IdleEvent, value);
            }
        }
        #endregion
        #endregion

        #region Properties
		/// <summary>
		/// The setter must run on the dispatcher thread. Both checks run before anything is
		/// disconnected, so a rejected value leaves the current view connected.
		/// </summary>
		public View View
		{
			get
			{
				return view;
			}

			set
			{
				VerifyAccess();
				
                if (value is View3D && value != null)
				{
					throw new System.NotSupportedException("Daldatec Engine 5.0 does not support 3D views in the WPF control.");
				}
				
				if (value != null && value.Drawable == null)
				{
					throw new System.InvalidOperationException("The View does not have a Drawable.");  
				}

				// The current tool is kept across the swap: it is disconnected from the old view
				// and reconnected to the new one. Setting null leaves the tool field assigned but
				// not connected, and a later view reconnects it.
				if (view != value)
				{
					ITool currentTool = Tool;

					DisconnectTool();
					DisconnectView();

					if (value != null)
					{
						ConnectView(value);
 						ConnectTool(currentTool);
					}
				}
			}
		}

		/// <summary>
		/// Read only inside DisconnectView, so changing it after connecting still decides what
		/// happens at disconnect. The default is DisposeByControl.
		/// </summary>
		public ViewOwnership ViewOwnership
		{
			get
			{
				return viewOwnership;
			}

			set
			{
				viewOwnership = value;
			}
		}
 
		/// <summary>
		/// With no view connected the tool is only stored, and its OnConnect call waits until the
		/// View setter connects a view.
		/// </summary>
		public ITool Tool
		{
			get
			{
				return tool;
			}

			set
			{
				VerifyAccess();
				
				if (tool != value)
				{
					DisconnectTool();
					ConnectTool(value);
				}
			}
		}

		public bool IsConnected
		{
			get
			{
				// True exactly while a view is attached. ConnectView sets view last, and
				// DisconnectView clears it last.
				return view != null;
			}
		}
        #endregion

		/// <summary>
		/// The renderer of the view's Drawable chooses the proxy type. The proxy supplies its own
		/// Drawable, held in drawable, and the view's Drawable is remembered so DisconnectView can
		/// dispose it or hand it back. view and drawable must be set before AddEventHandlers, which
		/// subscribes to both.
		/// </summary>
		private void ConnectView(View newView)
		{
			if (newView != null)
			{
				Drawable drawable = newView.Drawable;
				if (drawable != null)
				{
					originalDrawable = drawable;
					if (drawable.Renderer == Daldatec.Engine.Renderer.Software)
					{
						drawableProxy = new SoftwareProxy(this, newView);
					}
					else
					{
						drawableProxy = new Direct3DProxy(this, newView);
					}
					this.drawable = drawableProxy.Drawable;
					this.view = newView;
					
					AddEventHandlers();
					BeginRendering();
				}
			}
		}

		/// <summary>
		/// Runs in order: stop rendering, unhook events, dispose the proxy and its drawable. Then,
		/// with DisposeByControl, the view and its original Drawable are disposed; otherwise the
		/// original Drawable is assigned back to the view so the caller can keep using it.
		/// </summary>
		private void DisconnectView()
		{
			if (view != null)
			{
				StopRendering();
				RemoveEventHandlers();

				drawableProxy.Dispose();

				this.drawable.Dispose();
				this.drawable = null;

				if (ViewOwnership == Controls.ViewOwnership.DisposeByControl)
				{
					view.Dispose();
					originalDrawable.Dispose();
				}
				else
				{
					view.Drawable = originalDrawable;
				}

				this.originalDrawable = null;
				this.view = null;
			}
		}

		/// <summary>
		/// Stores the tool even when it is null or no view is connected. OnConnect is called only
		/// when both a tool and a view exist.
		/// </summary>
		private void ConnectTool(ITool newTool)
		{
			if (newTool != null)
			{
				if (view != null)
				{
					newTool.OnConnect(this, view);
				}
			}

			tool = newTool;
		}

		/// <summary>
		/// Calls OnDisconnect but leaves the tool field set. Both callers overwrite or restore it
		/// afterwards.
		/// </summary>
		private void DisconnectTool()
		{
			if (tool != null)
			{
				if (view != null)
				{
					tool.OnDisconnect();
				}
			}
		}

		#region IMapControl Members
		Size IMapControl.ActualSize
		{
			get
			{
				// In WPF device-independent units, not necessarily device pixels.
				return new Size(ActualWidth, ActualHeight);
			}
		}

		void IMapControl.BeginRendering()
		{
			BeginRendering();
		}

		void IMapControl.StopRendering()
		{
			StopRendering();
		}

		void IMapControl.OnError(Exception e)
		{
			this.OnError(e);
		} 
		#endregion

		#region Rendering
		private bool IsRendering
		{
			get
			{
				return rendering;
			}
		}

		/// <summary>
		/// Each guard makes a repeated call harmless: not loaded, already rendering, no view or
		/// proxy, or a proxy that cannot render all return early. A Background that is already an
		/// ImageBrush also skips rendering, including one set from outside.
		/// </summary>
		private void BeginRendering()
		{
			if (IsLoaded)
			{
				if (!IsRendering)
				{
					if (view != null)
					{
						if (drawableProxy != null)
						{
							if (drawableProxy.CanRender)
							{
								if (Background == null || Background.GetType() != typeof(ImageBrush))
								{
									// Rendering needs a surface of at least one pixel each way,
									// as the proxies truncate the size. Below that nothing starts
									// here, and OnSizeChanged starts it once the control grows.
									if (1 <= ActualHeight && 1 <= ActualWidth)
									{
										// The proxy starts before the brush is built, so
										// ImageSource refers to the surface that was just begun.
										drawableProxy.BeginRendering();

										System.GC.Collect();
										System.GC.WaitForPendingFinalizers();

										// From here Background is an ImageBrush, which the check
										// above sees. StopRendering clears it so the next start
										// can pass.
										Background = new ImageBrush(drawableProxy.ImageSource);
										System.Windows.Media.CompositionTarget.Rendering += OnRendering;
										rendering = true;

										// Requests one update so the first frame is drawn without
										// waiting for a view event.
										pendingUpdates.Update();
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Does nothing when not rendering, so Dispose and DisconnectView may call it
		/// unconditionally.
		/// </summary>
		private void StopRendering()
		{
			if (IsRendering)
			{
				drawableProxy.StopRendering();
				rendering = false;
				System.Windows.Media.CompositionTarget.Rendering -= OnRendering;
				// Leaves the control with no background until rendering begins again, and lets the
				// ImageBrush check in BeginRendering pass.
				Background = null;
			}
		}

		/// <summary>
		/// Called once per WPF composition frame. The flag is read and cleared in one locked step,
		/// so requests made during view.Update are kept for the next frame.
		/// </summary>
		private void OnRendering(object sender, EventArgs e)
		{
			if (IsRendering)
			{
				bool update = false;
				pendingUpdates.GetAndResetFlags(out update);

				// While the screen is locked, the cleared request is dropped. After unlock nothing
				// redraws until something sets the flag again.
				if (update && !lockedScreen)
				{
					try
					{
						view.Update();
					}
					catch (Exception ee)
					{
						this.OnError(ee);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Replaces the cached cursor at that index. SetCursor loads a built-in cursor only when
		/// its entry is null, so a custom one set here takes precedence.
		/// </summary>
		private void SetCustomCursor(Cursor cursor, System.Windows.Input.Cursor handle)
		{
			cursors[(int)cursor] = handle;
		}

		/// <summary>
		/// Lazily builds each cursor once, from an embedded .cur resource or a stock WPF cursor,
		/// and caches it in the cursors array indexed by the enum value. Unknown values return
		/// without changing Cursor.
		/// </summary>
		private void SetCursor(int cursor)
		{
			switch (cursor)
			{
				// Default cursor
				case (int)Daldatec.Engine.Controls.Cursor.Default:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.Default.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				// Invisible cursor
				case (int)Daldatec.Engine.Controls.Cursor.Invisible:
					if (cursors[cursor] == null)
					{
						cursors[cursor] = System.Windows.Input.Cursors.None;
					}
					break;

				// Pan tool
				case (int)Daldatec.Engine.Controls.Cursor.Pan:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.Pan.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				// Zoom tool
				case (int)Daldatec.Engine.Controls.Cursor.Zoom:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.Zoom.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				// Rotate tool
				case (int)Daldatec.Engine.Controls.Cursor.Rotate:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.Rotate.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				// Link
				case (int)Daldatec.Engine.Controls.Cursor.Link:
					if (cursors[cursor] == null)
					{
						cursors[cursor] = System.Windows.Input.Cursors.Hand;
					}
					break;

				// Move feature
				case (int)Daldatec.Engine.Controls.Cursor.MoveFeature:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.MoveFeature.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				// Move Node
				case (int)Daldatec.Engine.Controls.Cursor.MoveNode:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.MoveNode.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				// Add Node
				case (int)Daldatec.Engine.Controls.Cursor.AddNode:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.AddNode.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				// Remove Node
				case (int)Daldatec.Engine.Controls.Cursor.RemoveNode:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.RemoveNode.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				// Create feature
				case (int)Daldatec.Engine.Controls.Cursor.CreateFeature:
					if (cursors[cursor] == null)
					{
						System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetAssembly(typeof(MapControl));
						System.IO.Stream myStream = myAssembly.GetManifestResourceStream("Daldatec.Engine.Controls.Resources.CreateFeature.cur");
						cursors[cursor] = new System.Windows.Input.Cursor(myStream);
					}
					break;

				default:
					return;
			}

			Cursor = cursors[cursor];
		}

		#region Input Event Handling

		#region Mouse Capture
		/// <summary>
		/// Assigning false releases capture from whichever element holds it, not only from this
		/// control.
		/// </summary>
		private bool Capture
		{
			get
			{
				return IsMouseCaptured;
			}

			set
			{
				if (value)
				{
					System.Windows.Input.Mouse.Capture(this);
				}
				else
				{
					System.Windows.Input.Mouse.Capture(null);
				}
			}
		}
		#endregion

		/// <summary>
		/// Maps the single button that changed to one flag. Any other value gives
		/// MouseButtons.None.
		/// </summary>
		private static MouseButtons ToEngine(MouseButton button)
		{
			MouseButtons mouseButton = MouseButtons.None;

			if (button == MouseButton.Left)
				mouseButton |= MouseButtons.Left;
			if (button == MouseButton.Right)
				mouseButton |= MouseButtons.Right;
			if (button == MouseButton.Middle)
				mouseButton |= MouseButtons.Middle;
			if (button == MouseButton.XButton1)
				mouseButton |= MouseButtons.XButton1;
			if (button == MouseButton.XButton2)
				mouseButton |= MouseButtons.XButton2;

			return mouseButton;
		}

		/// <summary>
		/// Combines every button currently pressed. Left and right held together give Left | Right.
		/// </summary>
		private static MouseButtons ToEngine(System.Windows.Input.MouseEventArgs args)
		{
			MouseButtons mouseButtons = MouseButtons.None;

			if (args.LeftButton == MouseButtonState.Pressed)
				mouseButtons |= MouseButtons.Left;
			if (args.RightButton == MouseButtonState.Pressed)
				mouseButtons |= MouseButtons.Right;
			if (args.MiddleButton == MouseButtonState.Pressed)
				mouseButtons |= MouseButtons.Middle;
			if (args.XButton1 == MouseButtonState.Pressed)
				mouseButtons |= MouseButtons.XButton1;
			if (args.XButton2 == MouseButtonState.Pressed)
				mouseButtons |= MouseButtons.XButton2;

			return mouseButtons;
		}

		/// <summary>
		/// Input is forwarded only when both a tool and a view are present. Positions are truncated
		/// to int: 10.9 becomes 10. A ClickCount of 2 sends OnMouseDoubleClick in place of
		/// OnMouseDown, while a third press has ClickCount 3 and goes to OnMouseDown again.
		/// </summary>
		protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);

			if (tool != null)
			{
				if (view != null)
				{
					try
					{
						Point location = e.GetPosition(this);
						if (e.ClickCount == 2)
						{
							// Modifier flags come from Keyboard.Modifiers at handling time rather
							// than from the event args.
							tool.OnMouseDoubleClick(ToEngine(e.ChangedButton), (int)location.X, (int)location.Y, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
						}
						else
						{
							tool.OnMouseDown(ToEngine(e.ChangedButton), (int)location.X, (int)location.Y, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
						}
					}
					catch (Exception ee)
					{
						this.OnError(ee);
					}
				}
			}
		}

		/// <summary>
		/// Passes the full set of held buttons, because a move has no single changed button.
		/// </summary>
		protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseMove(e);

			if (tool != null)
			{
				if (view != null)
				{
					try
					{
						Point location = e.GetPosition(this);
						tool.OnMouseMove(ToEngine(e), (int)location.X, (int)location.Y, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
					}
					catch (Exception ee)
					{
						this.OnError(ee);
					}
				}
			}
		}

		protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);

			if (tool != null)
			{
				if (view != null)
				{
					try
					{
						Point location = e.GetPosition(this);
						tool.OnMouseUp(ToEngine(e.ChangedButton), (int)location.X, (int)location.Y, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
					}
					catch (Exception ee)
					{
						this.OnError(ee);
					}
				}
			}
		}

		protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);

			if (tool != null)
			{
				if (view != null)
				{
					try
					{
						Point location = e.GetPosition(this);
						// Delta is passed unscaled. A standard wheel notch is ±120.
						tool.OnMouseWheel(e.Delta, (int)location.X, (int)location.Y, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
					}
					catch (Exception ee)
					{
						this.OnError(ee);
					}
				}
			}
		}

		protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e) 
		{
			base.OnKeyDown(e);

			if (tool != null)
			{
				if (view != null)
				{
					try
					{
						// The WPF Key is converted to a Win32 virtual-key code for the tool.
						tool.OnKeyDown(KeyInterop.VirtualKeyFromKey(e.Key), (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
					}
					catch (Exception ee)
					{
						this.OnError(ee);
					}
				}
			}
		}

		protected override void OnKeyUp(System.Windows.Input.KeyEventArgs e)
		{
			base.OnKeyUp(e);

			if (tool != null)
			{
				if (view != null)
				{
					try
					{
						tool.OnKeyUp(KeyInterop.VirtualKeyFromKey(e.Key), (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control, (System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt);
					}
					catch (Exception ee)
					{
						this.OnError(ee);
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Raises Error as a routed event. If no handler sets Handled, the original exception is
		/// wrapped and thrown, so it escapes from whichever handler, input override or rendering
		/// callback caught it.
		/// </summary>
		private void OnError(Exception exception)
		{
			var wrapper = new ErrorEventArgs(exception.Message, exception, ErrorEvent);
			RaiseEvent(wrapper);
			if (!wrapper.Handled)
			{
				throw new System.Exception("MapControl.Error event has no handlers, rethrowing exception", exception);
			}
		}

		#region Internal Event Handling
		/// <summary>
		/// Must subscribe exactly what RemoveEventHandlers unsubscribes, on the same drawable and
		/// view instances.
		/// </summary>
		private void AddEventHandlers()
		{
			drawable.FrameCompleted += InternalFrameCompleted;
			view.Updating += InternalUpdatingHandler;
			view.Updated += InternalUpdatedHandler;
			view.CustomDrawBackground += InternalCustomDrawBackgroundHandler;
			view.CustomDraw += InternalCustomDrawHandler;
			view.DataReady += InternalDataReadyHandler;
			view.AreaChanged += InternalAreaChangedHandler;
			view.SelectionChanged += InternalSelectionChangedHandler;
			view.Busy += InternalBusyEventHandler;
			view.Idle += InternalIdleEventHandler;
		}

		private void RemoveEventHandlers()
		{
			drawable.FrameCompleted -= InternalFrameCompleted;
			view.Updating -= InternalUpdatingHandler;
			view.Updated -= InternalUpdatedHandler;
			view.CustomDrawBackground -= InternalCustomDrawBackgroundHandler;
			view.CustomDraw -= InternalCustomDrawHandler;
			view.DataReady -= InternalDataReadyHandler;
			view.AreaChanged -= InternalAreaChangedHandler;
			view.SelectionChanged -= InternalSelectionChangedHandler;
			view.Busy -= InternalBusyEventHandler;
			view.Idle -= InternalIdleEventHandler;
		}

		/// <summary>
		/// Forwarded to the proxy only while rendering, so frames finishing after StopRendering are
		/// ignored.
		/// </summary>
		private void InternalFrameCompleted(object obj, EventArgs args)
		{
			if(IsRendering && drawableProxy != null)
				drawableProxy.FrameCompleted();
		}

		/// <summary>
		/// Each Internal*Handler turns a view event into the control's routed event. Exceptions
		/// thrown by routed handlers are passed to OnError rather than back into the view.
		/// </summary>
		private void InternalUpdatingHandler(object obj, EventArgs args)
		{
			try
			{
				RaiseEvent(new RoutedEventArgs(MapControl.UpdatingEvent));
			}
			catch (Exception e)
			{
				this.OnError(e);
			}
		}

		private void InternalUpdatedHandler(object obj, EventArgs args)
		{
			try
			{
				RaiseEvent(new RoutedEventArgs(MapControl.UpdatedEvent));
			}
			catch (Exception e)
			{
				this.OnError(e);
			}
		}

		private void InternalCustomDrawBackgroundHandler(object obj, EventArgs args)
		{
			try
			{
				RaiseEvent(new RoutedEventArgs(MapControl.CustomDrawBackgroundEvent));
			}
			catch (Exception e)
			{
				this.OnError(e);
			}
		}

		private void InternalCustomDrawHandler(object obj, EventArgs args)
		{
			try
			{
				RaiseEvent(new RoutedEventArgs(MapControl.CustomDrawEvent));
			}
			catch (Exception e)
			{
                this.OnError(e);
			}
		}

		/// <summary>
		/// Raises no routed event. It only requests a redraw for the next frame.
		/// </summary>
		private void InternalDataReadyHandler(object obj, EventArgs args)
		{
			pendingUpdates.Update();
		}

		private void InternalAreaChangedHandler(object obj, EventArgs args)
		{
			try
			{
				RaiseEvent(new RoutedEventArgs(MapControl.AreaChangedEvent));
			}
			catch (Exception e)
			{
				this.OnError(e);
			}
		}

		private void InternalSelectionChangedHandler(object obj, EventArgs args)
		{
			try
			{
				RaiseEvent(new RoutedEventArgs(MapControl.SelectionChangedEvent));
			}
			catch (Exception e)
			{
				this.OnError(e);
			}
		}

        private void InternalBusyEventHandler(object obj, Daldatec.Engine.BusyEventArgs args)
        {
            try
            {
                // Copies BusyThread and BusyObjects into the control's own BusyEventArgs, tagged
                // with the routed BusyEvent.
                RaiseEvent(new BusyEventArgs(args.BusyThread, args.BusyObjects, MapControl.BusyEvent));
            }
            catch (Exception e)
            {
                this.OnError(e);
            }
        }

        private void InternalIdleEventHandler(object obj, EventArgs args)
        {
            try
            {
                RaiseEvent(new RoutedEventArgs(MapControl.IdleEvent));
            }
            catch (Exception e)
            {
                this.OnError(e);
            }
        }
		#endregion

		#region Fields
		/// <summary>
		/// Created in ConnectView according to the renderer and disposed in DisconnectView; null
		/// before the first connection.
		/// </summary>
		private Daldatec.Internal.Engine.Controls.DrawableProxy drawableProxy;
		private View view;
		/// <summary>
		/// The proxy's Drawable, disposed with the proxy on disconnect.
		/// </summary>
		private Drawable drawable;
		/// <summary>
		/// The view's own Drawable at connect time, disposed or restored to the view on disconnect.
		/// </summary>
		private Drawable originalDrawable;
		private object syncObject = new object();
		private bool rendering = false;
		private ITool tool;
		private ViewOwnership viewOwnership = ViewOwnership.DisposeByControl;
		/// <summary>
		/// Milliseconds from Environment.TickCount, written by OnSizeChanged and read by the resize
		/// timer.
		/// </summary>
		private int lastSizeChangedTimestamp;
		private System.Windows.Threading.DispatcherTimer resizeTimer;
		private System.Windows.Threading.DispatcherTimer updateTimer;
        /// <summary>
        /// Holds the default DateTime until the update timer is first started, which resets it.
        /// </summary>
        private DateTime lastUpdateTimerTimestamp = new DateTime();
        /// <summary>
        /// Written by OnSessionSwitch and read each frame by OnRendering; always false when session
        /// handling is disabled.
        /// </summary>
        private bool lockedScreen = false;

        /// <summary>
		/// Used to track update flags while rendering
		/// </summary>
		private class UpdateFlags
		{
			/// <summary>
			/// Guarded by the instance lock in both methods, so a set and a read-and-clear never
			/// interleave.
			/// </summary>
			private bool update = false;

			public void Update()
			{
				lock(this)
				{
					update = true;
				}
			}

			/// <summary>
			/// Returns whether any Update call happened since the last call, and clears it. Two
			/// Update calls before one read give a single true.
			/// </summary>
			public void GetAndResetFlags(out bool update)
			{
				update = false;

				lock (this)
				{
					update = this.update;
					this.update = false;
				}
			}
		}
		private UpdateFlags pendingUpdates = new UpdateFlags();
		/// <summary>
		/// Sized so CreateFeature is the last valid index, and the SetCursor cases index up to it.
		/// </summary>
		private System.Windows.Input.Cursor[] cursors = new System.Windows.Input.Cursor[(int)Daldatec.Engine.Controls.Cursor.CreateFeature + 1];
        /// <summary>
        /// Cleared by the constructor when the environment variable is set, and checked by
        /// OnSessionSwitch.
        /// </summary>
        private bool enableSessionSwitch = true;
		#endregion
	}
}
