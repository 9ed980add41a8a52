/*
 * Keeps an ink overlay window lined up over one attached application window and decides which ink
 * tool each input source uses. Construction runs Init, at once or 500 ms later through the shared
 * timer for one window class. Init hooks helper, mouse-hook and screen-capture events, seeds all
 * three tool slots with selection tools and works out the boards under the window. Show then
 * registers the window and its children with the board SDK through DoAttach. The overlay window
 * itself is built lazily by CreateAcetate when an HID board, a non-selection tool, an ink start or
 * a stroke call needs it. Tracker updates then drive its position, size, visibility and z-order,
 * SDK registration events switch it between Normal and Disabled modes, and Close undoes
 * subscriptions and registrations in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Input;


using SMARTInkWindowTracker;
using SMARTInkSBSDKConnector;
using SMARTInkAcetateLayer;
using SpotlightLib;

using SMARTInkBase;
using SMARTInkBase.Tracker;

using System.Windows.Threading;
using SMARTInkBase.SBSDK;
using System.Windows.Controls;
using UTAPI;
using SMARTInkSBSDKConnector.SettingsClasses;
using System.Windows.Media.Effects;
using ScreenCaptureLib;
using SMARTInkBase.Configuration;
using System.Windows.Controls.Primitives;
using SMARTInkSDK;
using libUsageTracking;

using InputType = SMARTInkBase.SBSDK.InputType;

namespace LorlaLia
{
	/// <summary>
	/// Serves as the overlay, the tool source and the tool changer in one object; ink queries
	/// return null, -1 or IntPtr.Zero while no overlay window exists.
	/// </summary>
	public class SMARTDefaultOverlay : IOverlay, IToolSource, ISBSDKToolChanger
	{
		/// <summary>
		/// Period in milliseconds of windowRegisteredTimer, which rescans the attached window's
		/// children for registrations held by another consumer.
		/// </summary>
		private const double WindowRegistrationInterval = 2000;

		/// <summary>
		/// Created lazily by CreateAcetate and still null if the mode was Disabled at that moment,
		/// so every member checks it before use.
		/// </summary>
		protected DefaultOverlayWindow m_overlay = null;
		private bool m_overlayLoaded = false;
		protected IWindowTracker m_tracker = null;

		/// <summary>
		/// Holds the attached handle and its last rectangle and state; the tracker raises
		/// LocationAndZOrderUpdate through this object.
		/// </summary>
		protected IWindowData m_windowData = null;

		private IntPtr m_hWndAttached = IntPtr.Zero;
		protected IOverlayHelper m_helper = null;

		/// <summary>
		/// Lists the attached window's child windows so they can be registered with the SDK
		/// alongside it and kept in step as they come and go.
		/// </summary>
		protected ChildWindowMonitor m_childWindowMonitor = null;

		private bool m_bIsMaximized = false;

		public event SMARTInkAcetateLayer.Events.GroupCompleteIdHandler Group;
		public event SMARTInkAcetateLayer.Events.GestureHandler Gesture;
		public event SMARTInkAcetateLayer.Events.StrokeHandler Stroke;
		public event OverlayClosingHandler Closing;
		public event EventHandler AcetateCreated;

		/// <summary>
		/// Null when the helper does not also implement ITouchMonitor; handed to the overlay window
		/// when it is created.
		/// </summary>
		protected ITouchMonitor m_touchMonitor;

		/// <summary>
		/// Privileged access client cached at construction and used by SendMouseInput; other paths
		/// fetch a client from the helper on each call.
		/// </summary>
		private PrivilegedAccessClient _pac;

		/// <summary>
		/// Close sets _closed first and bIsClosing only after the Closing event has been raised;
		/// rollUpAnimation_Completed reads bIsClosing.
		/// </summary>
		protected bool bIsClosing = false;
		protected bool _closed = false;

		protected OverlayOptions _overlayOptions;

		protected OverlayMode m_overlayMode = OverlayMode.Normal;
		/// <summary>
		/// Shared timer: first a one-shot 500 ms delay before Init for one window class, then the 5
		/// s disconnect check wired in Init. Close sets it to null.
		/// </summary>
		private DispatcherTimer timer = new DispatcherTimer();
		private DispatcherTimer windowRegisteredTimer = new DispatcherTimer();
		/// <summary>
		/// Takes SDK events for the attached and child windows and passes them on to the overlay's
		/// own consumer once CreateAcetate links the two.
		/// </summary>
		protected OverlaySBSDKConsumer _overlayConsumer = null;
		protected OverlayMode _preNoBoardsState = OverlayMode.Normal;

		protected Rect AttachedWndFrame { get { return m_rcAttachedWnd; } }
		/// <summary>
		/// Last attached-window rectangle from the tracker, kept before the DPI division so
		/// SetViewport can recompute the overlay bounds from it.
		/// </summary>
		private Rect m_rcAttachedWnd;

		/// <summary>
		/// Rect.Empty means no viewport, so the overlay covers the whole attached window.
		/// </summary>
		private Rect m_viewport = Rect.Empty;

		/// <summary>
		/// Per-input-source tools used on HID-only setups; they are set through the matching
		/// properties so the overlay's interaction state follows each change.
		/// </summary>
		private InkTool mouseAssignedTool = null;
		private InkTool hidFingerAssignedTool = null;
		private InkTool hidPenAssignedTool = null;

		private InkTool tempSelectionTool = new InkTool();

		/// <summary>
		/// Read from the board driver settings in Init and applied to every tool built by
		/// SetSBSDKTool and SetSBSDKToolEx.
		/// </summary>
		private bool m_bDefaultCalligraphic = false;

		/// <summary>
		/// Ids of the boards the attached window overlaps; null until updateCurrentBoards runs with
		/// a BoardInfo instance. CreateAcetate, m_overlay_Loaded and the mouse and stylus handlers
		/// read it directly, so it must be set before they run.
		/// </summary>
		public List<int> BoardIds { get; set; }

		public IntPtr HWNDAttached
		{
			get { return m_hWndAttached; }
			protected set
			{
				m_hWndAttached = value;
			}
		}

		/// <summary>
		/// Set when the process name equals one exact lowercase string; ffProcessId then keeps that
		/// process's id for FindFireFoxMenuWindow.
		/// </summary>
		private bool bIsFirefox = false;
		/// <summary>
		/// Guards DoAttach so repeated Show calls register the windows only once; DoDetach clears
		/// it.
		/// </summary>
		private bool bDoAttachCalled = false;
		private int ffProcessId = -1;

		/// <summary>
		/// Stores the flag on the overlay first, then hides or shows it; showing still goes through
		/// the ShouldShow gate in ShowOverlayWindow.
		/// </summary>
		protected void TemporarilyHide(bool bHide)
		{
			if (m_overlay != null)
			{
				m_overlay.TemporarilyHide = bHide;
			}
			if (bHide)
				HideOverlayWindow();
			else
				ShowOverlayWindow();
		}

		protected IProcessInfo _processInfo = null;

		/// <summary>
		/// Leaves every dependency null, so on such an instance only members that do not touch
		/// them, such as GetOverlayInfo and CreateOverlay, can be used.
		/// </summary>
		public SMARTDefaultOverlay() { }

		public SMARTDefaultOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker wndTracker)
		{
			// Any null argument leaves the object with no window data, timer wiring or
			// subscriptions.
			if (helper == null || processInfo == null || wndTracker == null)
				return;

			bIsFirefox = processInfo.ProcessName != null && processInfo.ProcessName == "firefox";
			if (bIsFirefox)
				ffProcessId = processInfo.ProcessId;

			_processInfo = processInfo;
			ConstructorInit(helper, processInfo, wndTracker);

			// Null when the helper does not implement ITouchMonitor.
			m_touchMonitor = helper as ITouchMonitor;
		}

		/// <summary>
		/// Common set-up: records the tracker, handle and helper, builds the window data and child
		/// monitor, then runs Init now or after a 500 ms tick of the shared timer.
		/// </summary>
		protected void ConstructorInit(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker wndTracker)
		{
			m_tracker = wndTracker;
			string sOwner = processInfo.GetProcessRegistryName();
			Logger.Log(LogLevel.INFO, "SMARTDefaultOverlay:SMARTDefaultOverlay", "Creating new SMARTDefaultOverlay for {0}", new object[] { sOwner == null ? "Unknown" : sOwner });

			m_hWndAttached = processInfo.HWND;
			// Later position and z-order updates read the attached handle from this object.
			m_windowData = new WindowData(new NativeInterop());
			m_windowData.WndAttached = m_hWndAttached;

			m_helper = helper;
			_pac = m_helper.GetPrivilegedAccessClient();

			m_childWindowMonitor = new ChildWindowMonitor();

			//NB Toolbar WPF rctrl_renwnd32 window class needs delay before attach
			if (processInfo.ClassName != null && processInfo.ClassName == "rctrl_renwnd32")
			{
				// timer_Tick stops the timer and removes this handler before Init reuses the same
				// timer for the disconnect check.
				timer.Tick += new EventHandler(timer_Tick);
				timer.Interval = TimeSpan.FromMilliseconds(500);
				timer.Start();
			}
			else
			{
				Init();
			}
		}

		public OverlayOptions Config
		{
			get { return _overlayOptions; }
		}

		/// <summary>
		/// One-shot delayed start that runs Init and then Show; any earlier Show call skipped
		/// DoAttach because _initCalled was still false, so attachment happens here.
		/// </summary>
		void timer_Tick(object sender, EventArgs e)
		{
			timer.Stop();

			// Removing a new delegate for the same method detaches the original, so the 500 ms
			// handler cannot fire a second time.
			timer.Tick -= new EventHandler(timer_Tick);

			Init();
			Show();
		}

		/// <summary>
		/// WPF mouse presses on the overlay are reported with contact id -5, the id this class
		/// treats as the mouse, so overlay_MouseDownOrSBInkStart only ensures the overlay exists
		/// and skips GlobalMouseDown.
		/// </summary>
		public void MouseButtonEventHandler(object sender, MouseButtonEventArgs e)
		{
			overlay_MouseDownOrSBInkStart(m_hWndAttached.ToInt32(), -5, e.GetPosition(m_overlay));
		}

		private bool _initCalled = false;
		/// <summary>
		/// Runs once per instance, from ConstructorInit or timer_Tick; _initCalled lets Show call
		/// DoAttach from then on.
		/// </summary>
		protected void Init()
		{
			_initCalled = true;

			// Only configured here; updateCurrentBoards starts it when the window lies on no board
			// and no board is attached at all.
			timer.Interval = TimeSpan.FromSeconds(5);
			timer.Tick += new EventHandler(timerDisconnect_Tick);

			windowRegisteredTimer.Interval = TimeSpan.FromMilliseconds(WindowRegistrationInterval);
			windowRegisteredTimer.Tick += new EventHandler(windowRegisteredTimer_Tick);

			ProcessInfo pi = new ProcessInfo(m_hWndAttached);

			m_helper.OnToolChange += new SMARTInkSBSDKConnector.Events.ToolChangedExHandler(m_helper_OnToolChange);
			m_helper.BoardNumberChanged += new SMARTInkSBSDKConnector.Events.BoardNumberChangeHandler(m_helper_BoardNumberChanged);

			// The consumer gets the attached handle and two of this class's handlers as callbacks;
			// it has no next consumer until CreateAcetate sets one.
			_overlayConsumer = new OverlaySBSDKConsumer(null, m_hWndAttached, overlay_MouseDownOrSBInkStart, OverlaySBSDKConsumer_WindowRegistrationChanged);

			MouseHook.GlobalMouseDown += new MouseHook.GlobalMouseDownHandler(overlay_GlobalMouseDown);
			ScreenCapture.ScreenCaptureStateChanged += ScreenCapture_ScreenCaptureStateChanged;

			m_bDefaultCalligraphic = m_helper.GetBoardDriversCalligraphicInkSetting();

			// Each slot gets its own SelectionTool; every setter runs
			// UpdateOverlayStateForToolAssignment, and since all slots hold selections no overlay
			// is created here.
			mouseAssignedTool = new SelectionTool();
			MouseAssignedTool = mouseAssignedTool;
			hidFingerAssignedTool = new SelectionTool();
			HIDFingerAssignedTool = hidFingerAssignedTool;
			hidPenAssignedTool = new SelectionTool();
			HIDPenAssignedTool = hidPenAssignedTool;

			// Reads the current rectangle so BoardIds is known before CreateAcetate needs it just
			// below.
			m_windowData.GetAttachedWindowRectAndState();
			updateCurrentBoards(m_windowData.AttachedWindowRect);

			BoardInfo bi = BoardInfo.GetInstance();
			// An attached HID board gets the overlay at once; otherwise it is created on first
			// need.
			if (bi != null && bi.HasAttachedHIDBoard())
			{
				CreateAcetate();
			}

			m_helper.GetSBSDKConnector().MultiPointerModeChanged += SMARTDefaultOverlay_MultiPointerModeChanged;
		}

		/// <summary>
		/// Turning multi-pointer mode on resets the mouse slot to a fresh selection tool; turning
		/// it off changes nothing.
		/// </summary>
		void SMARTDefaultOverlay_MultiPointerModeChanged(object sender, SMARTInkSBSDKConnector.Events.DViTMultiPointerModeEventArgs e)
		{
			if (e.IsOn)
			{
				MouseAssignedTool = new SelectionTool();
				return;
			}
		}

		/// <summary>
		/// Subscribes before attaching, so any update raised during AttachWindow already reaches
		/// the handler.
		/// </summary>
		public void StartWindowTracker()
		{
			m_windowData.LocationAndZOrderUpdate += new LocationAndZOrderUpdateHandler(tracker_LocationAndZOrderUpdate);
			m_tracker.AttachWindow(m_windowData);
		}

		/// <summary>
		/// Builds the overlay window at most once and never while the mode is Disabled, which is
		/// why callers check m_overlay again afterwards.
		/// </summary>
		protected virtual void CreateAcetate()
		{
			if (m_overlay == null && m_overlayMode != OverlayMode.Disabled)
			{
				// Tracking starts here, so location updates only flow once an overlay is being
				// created.
				StartWindowTracker();

				m_overlay = new DefaultOverlayWindow(this, this, BoardInfo.GetInstance(), false,
					ProcessInfo.IsModernApp(_processInfo), false);
				m_overlay.SetTouchMonitor(m_touchMonitor);

				// Chains SDK events received for the underlying windows on to the overlay's own
				// consumer.
				_overlayConsumer.NextConsumerInChain = m_overlay.EventConsumer;

				m_overlay.PreviewMouseDown += MouseButtonEventHandler;

				m_overlay.EnableFlicks = true;
				m_overlay.Gesture += new SMARTInkAcetateLayer.Events.GestureHandler(m_overlay_Gesture);

				m_overlay.Loaded += new RoutedEventHandler(m_overlay_Loaded);
				m_overlay.Activated += new EventHandler(m_overlay_Activated);

				m_overlay.PreviewStylusDown += m_overlay_PreviewStylusDown;
				m_overlay.PreviewMouseDown += m_overlay_PreviewMouseDown;

				// Logs a usage-tracking start event tagged with the attached window's app name.
				UTAPI.Event evMouseModeStroke = new UTAPI.Event(UTEnum.Events.Mouse_Mode_Stroke, UTEnum.Methods.Start);
				evMouseModeStroke.push(UTEnum.Params.AppName, GetAppNameOfAttachedWnd(m_hWndAttached));
				evMouseModeStroke.log();

				m_overlay.OverlayAppName = GetAppNameOfAttachedWnd(m_hWndAttached);

				m_overlay.Group += new SMARTInkAcetateLayer.Events.GroupCompleteIdHandler(m_overlay_Group);
				m_overlay.Stroke += new SMARTInkAcetateLayer.Events.StrokeHandler(m_overlay_Stroke);
				m_overlay.TurnOffInkRequested += new SMARTInkAcetateLayer.Events.TurnOffInkRequestHandler(m_overlay_TurnOffInkRequested);
				// Options, mode and transparent state are copied in here because changes made
				// before creation were only stored in fields.
				m_overlay.Configure(_overlayOptions);

				m_overlay.SetOverlayMode(m_overlayMode);
				m_overlay.TransparentNB = m_bInNBTransparentMonitors;
				m_overlay.WindowCaptureTriggered += m_overlay_WindowCaptureTriggered;
				m_overlay.SpotlightMagnifierTriggered += m_overlay_SpotlightMagnifierTriggered;
				ShowOverlayWindow();

				if (AcetateCreated != null)
				{
					AcetateCreated(this, null);
				}

				//Update toolbar size
				Rect rectOverlay = NativeInteropHelpers.GetWindowRectEx(m_overlay.DefaultOverlayHandle, null);
				// Boards are taken from the overlay window's own rectangle, and the SDK returns
				// the largest scaled toolbar size across them.
				BoardInfo boardInfo = BoardInfo.GetInstance();
				var boards = boardInfo == null ? null : boardInfo.WindowLocation(rectOverlay);
				ToolbarSize toolbarSize = m_helper.GetSBSDKConnector().GetMaxScaledToolbarSize(boards);
				// Fallback used when the overlay spans no board; otherwise the height of the first
				// board's rectangle is used. Example: BoardIds [3] with board 3 at height 1080
				// passes 1080.
				int scaledDocumentSize = 2160;
				if (BoardIds.Count > 0)
				{
					scaledDocumentSize = boardInfo.GetBoardRect(BoardIds[0], false).Height;
				}
				m_overlay.SetToolbarSize(toolbarSize, scaledDocumentSize);
			}
		}

		/// <summary>
		/// The first mouse-only board found triggers a single OverlayContact call, which itself
		/// reports to every overlapped board.
		/// </summary>
		private void m_overlay_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (m_overlay != null)
			{
				var boardInfo = BoardInfo.GetInstance();
				foreach (int boardId in BoardIds)
				{
					if (boardInfo.IsBoardOnlySupportMouse(boardId))
					{
						OverlayContact(m_overlay.PointToScreen(e.GetPosition(m_overlay)));
						break;
					}
				}
			}
		}

		/// <summary>
		/// Stylus presses always report a contact, converted from overlay to screen coordinates.
		/// </summary>
		private void m_overlay_PreviewStylusDown(object sender, StylusDownEventArgs e)
		{
			OverlayContact(m_overlay.PointToScreen(e.GetPosition(m_overlay)));
		}

		/// <summary>
		/// Reports only while the overlay captures input (interaction Off); the board id is passed
		/// for both id parameters, once per overlapped board.
		/// </summary>
		private void OverlayContact(Point pt)
		{
			if (m_overlay != null && m_overlay.MouseInteractionST == MouseInteractionState.Off)
			{
				foreach (int boardId in BoardIds)
				{
					m_helper.HIDOrMouseContactDown(boardId, boardId, m_hWndAttached, pt);
				}
			}
		}

		/// <summary>
		/// Opens a spotlight or magnifier window on the requested display; a null helper passes a
		/// null connector.
		/// </summary>
		private void m_overlay_SpotlightMagnifierTriggered(object sender, SMARTInkAcetateLayer.Events.SpotlightMagnifierTriggeredEventArgs e)
		{
			if (e.IsSpotlight)
			{
				SpotlightWindow spw = new SpotlightWindow(e.DisplayNum, e.TargetRectScreen,
					m_helper != null ? m_helper.GetSBSDKConnector() : null, e.PenColor);
				spw.Show();
			}
			else
			{
				MagnifyWindow mw = new MagnifyWindow(e.DisplayNum, e.TargetRectScreen,
					m_helper != null ? m_helper.GetSBSDKConnector() : null, e.PenColor);
				mw.Show();
			}
		}

		/// <summary>
		/// Only the Starting and Inactive states are forwarded; other states, and any change while
		/// no overlay exists, are ignored.
		/// </summary>
		protected void ScreenCapture_ScreenCaptureStateChanged(object sender, ScreenCaptureStateEventArgs e)
		{
			if (m_overlay != null)
			{
				if (e.CaptureState == ScreenCaptureState.Starting)
				{
					m_overlay.CaptureStarting();
				}
				else if (e.CaptureState == ScreenCaptureState.Inactive)
				{
					m_overlay.CaptureEnded();
				}
			}
		}

		/// <summary>
		/// Brings the attached window forward, waits 200 ms on a pool thread so the UI thread stays
		/// free, then copies the window's current rectangle to the clipboard. Being async void,
		/// exceptions after the first await cannot be caught by whoever raised the event.
		/// </summary>
		protected async void m_overlay_WindowCaptureTriggered(object sender, EventArgs e)
		{
			NativeInteropHelpers.ForceWindowIntoForeground(m_hWndAttached, null);
			//allow time for foreground to take hold
			await Task.Run(() => { Thread.Sleep(200); });

			await ScreenCapture.CaptureRectangle(NativeInteropHelpers.GetWindowRectEx(m_hWndAttached, null), m_helper.GetSBSDKConnector(), CaptureTarget.Clipboard, null);
		}

		/// <summary>
		/// IntPtr.Zero until the overlay exists.
		/// </summary>
		public IntPtr AcetateHWND
		{
			get { return m_overlay == null ? IntPtr.Zero : m_overlay.DefaultOverlayHandle; }
		}

		/// <summary>
		/// Re-raises with the overlay's sender unchanged, so subscribers see the overlay rather
		/// than this object as the source.
		/// </summary>
		void m_overlay_Stroke(object sender, SMARTInkAcetateLayer.Events.StrokeEventArgs e)
		{
			if (Stroke != null)
			{
				Stroke(sender, e);
			}
		}

		/// <summary>
		/// Gestures pass on only while ReportGestures is configured.
		/// </summary>
		void m_overlay_Gesture(object sender, SMARTInkAcetateLayer.Events.GestureEventArgs e)
		{
			if ((_overlayOptions & OverlayOptions.ReportGestures) > 0 && Gesture != null)
			{
				Gesture(sender, e);
			}
		}

		void m_overlay_Group(object sender, SMARTInkAcetateLayer.Events.GroupIDCompletedEventArgs e)
		{
			if (Group != null)
			{
				Group(sender, e);
			}
		}

		/// <summary>
		/// Returns null when no overlay exists; otherwise whatever the overlay recognises for those
		/// stroke ids.
		/// </summary>
		public string GetTextForStrokes(List<int> strokeIds)
		{
			string recognizedText = null;
			if (m_overlay != null)
			{
				recognizedText = m_overlay.GetTextForStrokes(strokeIds);
			}
			return recognizedText;
		}

		public void RemoveStrokes(List<int> strokeIds)
		{
			if (m_overlay != null)
			{
				m_overlay.RemoveStrokes(strokeIds);
			}
		}

		/// <summary>
		/// Creates the overlay on demand; if the mode is Disabled creation is skipped and the
		/// stroke is dropped.
		/// </summary>
		public void AddStroke(Color color, double penWidth, bool isCalligraphic, bool isHighlighter, IEnumerable<InkPoint> inkPoints, System.Windows.Media.Matrix matrix, DoubleCollection dashArray)
		{
			if (m_overlay == null)
			{
				CreateAcetate();
			}
			if (m_overlay != null)
			{
				m_overlay.AddStroke(color, penWidth, isCalligraphic, isHighlighter, inkPoints, matrix, dashArray);
			}
		}

		/// <summary>
		/// Null, not an empty list, when no overlay exists.
		/// </summary>
		public List<int> GetAllStrokeIds()
		{
			if (m_overlay != null)
			{
				return m_overlay.GetAllStrokeIds();
			}
			return null;
		}

		public InkBase GetStroke(int strokeId)
		{
			if (m_overlay != null)
			{
				return m_overlay.GetStroke(strokeId);
			}
			return null;
		}

		/// <summary>
		/// -1 stands for no group, including when no overlay exists.
		/// </summary>
		public int GetGroupForStroke(InkBase stroke)
		{
			if (m_overlay != null)
			{
				return m_overlay.GetGroupForStroke(stroke);
			}
			return -1;
		}

		/// <summary>
		/// Falls back to a fixed placeholder name when the lookup throws or returns null or an
		/// empty string.
		/// </summary>
		private string GetAppNameOfAttachedWnd(IntPtr hWnd)
		{
			try
			{
				var procInfo = new ProcessInfo(hWnd);
				string strAppName = procInfo.GetProcessRegistryName();
				if (!string.IsNullOrEmpty(strAppName))
				{
					return strAppName;
				}
			}
			catch (Exception) { }

			return "UnknownAppName";
		}
		/// <summary>
		/// Shows only when the overlay reports ShouldShow; TemporarilyHide,
		/// OnNBTransparentModeChanged and SetDisabledByProcess all show through this gate.
		/// </summary>
		public virtual void ShowOverlayWindow()
		{
			if (m_overlay != null && m_overlay.ShouldShow)
			{
				m_overlay.Show();
			}
		}

		public virtual void HideOverlayWindow()
		{
			if (m_overlay != null)
			{
				m_overlay.Hide();
			}
		}

		/// <summary>
		/// Overrides of SetTransparentNBForOverlayWindow are reached through this entry point.
		/// </summary>
		public void SetTransparentNBForOverlayWindowAndToolbar(bool bTransparentNB)
		{
			SetTransparentNBForOverlayWindow(bTransparentNB);
		}

		public virtual void SetTransparentNBForOverlayWindow(bool bTransparentNB)
		{
			if (m_overlay != null)
			{
				m_overlay.TransparentNB = bTransparentNB;
			}
		}

		/// <summary>
		/// Cached result of the last monitor check; OnNBTransparentModeChanged acts only when it
		/// changes, and the tracker handler refreshes it on every move.
		/// </summary>
		private bool m_bInNBTransparentMonitors = false;
		public virtual void OnNBTransparentModeChanged()
		{
			// Example: cached false and the window now in such monitors, so the cache becomes
			// true, the transparent state is set and the overlay hides; a second call with the
			// same answer does nothing.
			bool bInNBTMs = TransparentNBMonitorInfo.GetInstance()
				.IsInNBTransparentMonitors(m_hWndAttached, null);

			if (bInNBTMs != m_bInNBTransparentMonitors)
			{
				m_bInNBTransparentMonitors = bInNBTMs;
				SetTransparentNBForOverlayWindowAndToolbar(bInNBTMs);

				if (bInNBTMs) { HideOverlayWindow(); }
				else { ShowOverlayWindow(); }
			}
		}

		private bool m_bDisabledByProcess = false;
		/// <summary>
		/// A repeated call with the current value returns early; otherwise the flag goes to the
		/// overlay and it is hidden or shown.
		/// </summary>
		public virtual void SetDisabledByProcess(bool disable)
		{
			if (m_bDisabledByProcess == disable)
				return;

			m_bDisabledByProcess = disable;

			if (m_overlay != null)
			{
				m_overlay.DisabledByProcess = disable;
			}

			if (disable)
				HideOverlayWindow();
			else
				ShowOverlayWindow();
		}

		/// <summary>
		/// Uses the event's board id when positive; for 0 or below it maps the pointer id to a
		/// board through the helper.
		/// </summary>
		void m_helper_OnToolChange(object sender, SMARTInkSBSDKConnector.Events.ToolChangedExEventArgs e)
		{
			int boardId = e.BoardId > 0
				? e.BoardId
				: m_helper.GetBoardIdFromPointerId(e.PointerId);

			// Ignores boards this overlay does not cover and boards that are not non-SB-contact
			// boards.
			if (BoardIds != null
				&& BoardIds.Contains(boardId)
				&& BoardInfo.GetInstance().IsNonSBContactBoard(boardId))
			{
				// Only in Normal mode: Selection sets Interactive, any other tool sets Off.
				if (m_overlay != null && m_overlayMode == OverlayMode.Normal)
				{
					// identify whether the mouse state is interactive on HID-only or mouse-only boards, A6, A55 etc.
					SetOverlayMouseInteractionState(
						(e.Tool.ToolType == ToolType.Selection)
						? MouseInteractionState.Interactive
						: MouseInteractionState.Off);
				}

				// determine whether the A55 users use the forth tool
				if (BoardInfo.GetInstance().IsBoardOnlySupportMouse(boardId))
				{
					// The mouse setter also recomputes the interaction state from all three slots,
					// which can replace the state set just above.
					MouseAssignedTool = e.Tool;
				}
			}
		}

		/// <summary>
		/// A no-op until boards are known; only Normal mode with an overlay is forced to
		/// Interactive.
		/// </summary>
		protected virtual void UpdateInteractionState()
		{
			if (BoardIds == null)
				return;

			if (m_overlayMode == OverlayMode.Normal && m_overlay != null)
			{
				m_overlay.MouseInteractionST = MouseInteractionState.Interactive;
			}
		}

		protected virtual void MarkerInkLayer_VisibleInkStateChanged(object sender, SMARTInkAcetateLayer.Events.VisibleInkStateChangedEventArgs e)
		{
		}

		/// <summary>
		/// The first part runs only before any overlay and boards exist and creates the overlay if
		/// the window now lies on an HID-only board. An existing overlay then refreshes BoardIds
		/// from the window's current rectangle.
		/// </summary>
		void m_helper_BoardNumberChanged(object sender, EventArgs e)
		{
			if (m_overlay == null && (BoardIds == null || BoardIds.Count == 0))
			{
				BoardInfo boardInfo = BoardInfo.GetInstance();
				if (boardInfo != null)
				{
					Rect nativeRect = WindowMonitor.GetInstance().GetWindowRect(m_hWndAttached);
					var attachedBoards = boardInfo.WindowLocation(nativeRect);
					foreach (int boardNum in attachedBoards)
					{
						if (boardInfo.IsHIDModeOnly(boardNum) && m_overlay == null)
						{
							CreateAcetate();
							break;
						}
					}
				}
			}

			if (m_overlay != null)
			{
				Rect nativeRect = WindowMonitor.GetInstance().GetWindowRect(m_hWndAttached);
				updateCurrentBoards(nativeRect);
			}
		}

		/// <summary>
		/// Periodic rescan that stops at the first child held by another consumer and disables the
		/// overlay; children checked before it that were not yet registered are registered to this
		/// consumer.
		/// </summary>
		private void windowRegisteredTimer_Tick(object sender, EventArgs args)
		{
			List<int> childWindows = m_childWindowMonitor.GetCurrentChildWindowList(m_hWndAttached.ToInt32());
			bool anyIsRegisteredByOther = false;
			foreach (int wnd in childWindows)
			{
				if (m_helper.GetSBSDKConnector().IsWindowRegisteredByOther(wnd))
				{
					anyIsRegisteredByOther = true;
					break;
				}

				if (!m_helper.GetSBSDKConnector().IsWindowRegistered(wnd))
				{
					m_helper.GetSBSDKConnector().RegisterWindow(_overlayConsumer, wnd, true);
				}
			}

			if (anyIsRegisteredByOther)
			{
				windowRegistrationChanged(true);
			}
		}

		/// <summary>
		/// Matches against the child list captured at the previous unregistration and then
		/// refreshes it; on the first event the list is null, so only the attached handle can
		/// match.
		/// </summary>
		private void SMARTDefaultOverlay_WindowUnregistered(object sender, SMARTInkSBSDKConnector.Events.WindowUnregisteredEventArgs e)
		{
			if (m_hWndAttached.ToInt32() == e.HWND ||
				(_lastChildWindowList != null && _lastChildWindowList.Contains(e.HWND)))
			{
				windowRegistrationChanged(false);
			}

			_lastChildWindowList = NativeInteropHelpers.GetChildWindows(m_hWndAttached);
		}

		/// <summary>
		/// Reacts only to the attached window or one of its current children.
		/// </summary>
		protected void OverlaySBSDKConsumer_WindowRegistrationChanged(int hWnd, bool bWindowWasAttached)
		{
			List<int> childWindows = m_childWindowMonitor.GetCurrentChildWindowList(m_hWndAttached.ToInt32());
			if (m_hWndAttached.ToInt32() == hWnd || childWindows.Contains(hWnd))
			{
				windowRegistrationChanged(bWindowWasAttached);
			}
		}

		/// <summary>
		/// true means another consumer took a window, so this consumer is dropped, the overlay
		/// window stays registered and the mode becomes Disabled. false re-enables only when
		/// neither the attached window nor any child is held by another consumer.
		/// </summary>
		protected void windowRegistrationChanged(bool bWindowWasAttached)
		{
			if (bWindowWasAttached)
			{
				UnregisterUnderlyingWindows();
				SetOverlayMode(OverlayMode.Disabled);
			}
			else
			{
				if (m_helper.GetSBSDKConnector().IsWindowRegisteredByOther(m_hWndAttached.ToInt32()))
					return;

				List<int> childWindows = m_childWindowMonitor.GetCurrentChildWindowList(m_hWndAttached.ToInt32());
				foreach (int wnd in childWindows)
				{
					if (m_helper.GetSBSDKConnector().IsWindowRegisteredByOther(wnd))
						return;
				}

				RegisterUnderlyingWindows();
				SetOverlayMode(OverlayMode.Normal);
			}
		}

		/// <summary>
		/// Reshows only while not closing and in Normal mode.
		/// </summary>
		private void rollUpAnimation_Completed(object sender, EventArgs e)
		{
			if (!bIsClosing && m_overlayMode == OverlayMode.Normal)
			{
				ShowOverlayWindow();
			}
		}

		/// <summary>
		/// Stores the mode even without an overlay; CreateAcetate applies it later.
		/// </summary>
		public void SetOverlayMode(OverlayMode mode)
		{
			m_overlayMode = mode;

			UpdateFromOverlayMode();
		}

		protected virtual void UpdateFromOverlayMode()
		{
			if (m_overlay != null)
			{
				m_overlay.SetOverlayMode(m_overlayMode);
			}
		}

		/// <summary>
		/// Keeps child registrations in step while the consumer is registered: Added registers the
		/// child with default flags, and every other change type unregisters it.
		/// </summary>
		protected virtual void ChildWindowChanged(int hWndParent, int hWndChild, ChildWindowStateChangeType changeType)
		{
			if (_overlayConsumer == null)
				return;
			if (_overlayConsumer.IsRegistered)
			{
				if (changeType == ChildWindowStateChangeType.Added)
				{
					m_helper.GetSBSDKConnector().RegisterWindow(_overlayConsumer, hWndChild, true);
				}
				else
				{
					m_helper.GetSBSDKConnector().UnregisterWindow(_overlayConsumer, hWndChild);
				}
			}
		}

		/// <summary>
		/// Does nothing without a connector; registers the underlying windows first, then the
		/// overlay window.
		/// </summary>
		private void RegisterAllWindows()
		{
			if (m_helper.GetSBSDKConnector() != null)
			{
				RegisterUnderlyingWindows();
				RegisterAcetateWindow();
			}
		}

		/// <summary>
		/// Stops the rescan timer first, so its ticks do not register children again after the
		/// consumer has been removed.
		/// </summary>
		private void UnregisterAllWindows()
		{
			windowRegisteredTimer.Stop();
			if (m_helper.GetSBSDKConnector() != null)
			{
				m_helper.GetSBSDKConnector().UnregisterConsumer(_overlayConsumer);
			}
		}

		/// <summary>
		/// Starts monitoring children and takes the current list; if any child is held by another
		/// consumer the overlay is disabled instead and the rescan timer is not started.
		/// </summary>
		protected virtual void RegisterUnderlyingWindows()
		{
			List<int> childWindows = m_childWindowMonitor.RegisterWindowToMonitor(m_hWndAttached.ToInt32(), ChildWindowChanged);
			bool anyIsRegisteredByOther = false;
			foreach (int wnd in childWindows)
			{
				if (m_helper.GetSBSDKConnector().IsWindowRegisteredByOther(wnd))
				{
					anyIsRegisteredByOther = true;
					break;
				}
			}

			if (anyIsRegisteredByOther)
			{
				windowRegistrationChanged(true);
				return;
			}

			// Example: options that include ReportWindowTouches give Sense | Translate, and
			// without it only Translate; gestures are always sensed.
			var props = ((_overlayOptions & OverlayOptions.ReportWindowTouches) > 0)
				? SBSDKWindowContactProperties.Sense | SBSDKWindowContactProperties.Translate
				: SBSDKWindowContactProperties.Translate;

			m_helper.GetSBSDKConnector().RegisterWindows(_overlayConsumer, childWindows, true, props, SBSDKWindowGestureProperties.Sense);
			m_helper.GetSBSDKConnector().RegisterWindow(_overlayConsumer, m_hWndAttached.ToInt32(), true, props, SBSDKWindowGestureProperties.Sense);
			windowRegisteredTimer.Start();
		}

		/// <summary>
		/// Leaves only the overlay window registered, so ink drawn on it still reaches this
		/// consumer while the app's windows belong to another.
		/// </summary>
		protected virtual void UnregisterUnderlyingWindows()
		{
			UnregisterAllWindows();
			RegisterAcetateWindow();
		}

		/// <summary>
		/// The overlay window uses flags opposite to the underlying windows: contacts are sensed
		/// and gestures translated.
		/// </summary>
		private void RegisterAcetateWindow()
		{
			if (m_overlay != null)
			{
				m_helper.GetSBSDKConnector().RegisterWindow(_overlayConsumer, m_overlay.DefaultOverlayHandle.ToInt32(), true,
					SBSDKWindowContactProperties.Sense, SBSDKWindowGestureProperties.Translate);
			}
		}

		/// <summary>
		/// Runs once until DoDetach: listens for unregistrations, registers all windows and, when
		/// no board at all is attached, runs the disconnect check at once to stop the rescan timer.
		/// </summary>
		private void DoAttach()
		{
			if (bDoAttachCalled)
				return;

			bDoAttachCalled = true;

			m_helper.GetSBSDKConnector().WindowUnregistered += new SMARTInkSBSDKConnector.Events.WindowUnregisteredHandler(SMARTDefaultOverlay_WindowUnregistered);

			RegisterAllWindows();

			if (!BoardInfo.GetInstance().HasAttachedBoard())
			{
				timerDisconnect_Tick(null, null);
			}
		}

		/// <summary>
		/// Handlers are removed with new delegates for the same methods, which match the originals;
		/// the overlay is marked closing so Show no longer shows it.
		/// </summary>
		protected void DoDetach()
		{
			if (m_helper != null)
			{
				m_helper.OnToolChange -= new SMARTInkSBSDKConnector.Events.ToolChangedExHandler(m_helper_OnToolChange);
				SBSDKConnector sbsdkConn = m_helper.GetSBSDKConnector();
				if (sbsdkConn != null)
				{
					sbsdkConn.WindowUnregistered -= new SMARTInkSBSDKConnector.Events.WindowUnregisteredHandler(SMARTDefaultOverlay_WindowUnregistered);
				}
				m_helper.BoardNumberChanged -= new SMARTInkSBSDKConnector.Events.BoardNumberChangeHandler(m_helper_BoardNumberChanged);
			}

			if (m_tracker != null)
			{
				m_windowData.LocationAndZOrderUpdate -= new LocationAndZOrderUpdateHandler(tracker_LocationAndZOrderUpdate);
				m_tracker.DetachWindow(m_windowData);
			}

			if (m_overlay != null)
			{
				m_overlay.OverlayClosing = true;
				m_overlay.Loaded -= new RoutedEventHandler(m_overlay_Loaded);
				m_overlay.Activated -= new EventHandler(m_overlay_Activated);
				m_overlay.PreviewMouseDown -= MouseButtonEventHandler;
			}

			MouseHook.GlobalMouseDown -= new MouseHook.GlobalMouseDownHandler(overlay_GlobalMouseDown);

			// Checked because Close sets timer to null before calling here.
			if (timer != null)
				timer.Tick -= new EventHandler(timerDisconnect_Tick);

			bDoAttachCalled = false;
		}

		/// <summary>
		/// Shows without activating and queues a position refresh on the overlay's dispatcher;
		/// DoAttach runs even when no overlay exists yet, provided Init has run.
		/// </summary>
		public void Show()
		{
			if (m_overlay != null && m_overlay.IsLoaded && !m_overlay.OverlayClosing)
			{
				m_overlay.ShowActivated = false;				//don't cause activation (A55 firmware problem)
				m_overlay.Show();

				m_overlay.Dispatcher.BeginInvoke(new Action(updateWindowPos));
			}

			if (_initCalled)
				DoAttach();
		}

		/// <summary>
		/// Does not hide the window; it only queues the same bounds and z-order refresh that Show
		/// does.
		/// </summary>
		public void Hide()
		{
			if (m_overlay != null)
			{
				m_overlay.Dispatcher.BeginInvoke(new Action(updateWindowPos));
			}
		}

		/// <summary>
		/// Re-reads the attached window and pushes bounds and z-order; errors are logged, then
		/// rethrown on the dispatcher.
		/// </summary>
		private void updateWindowPos()
		{
			try
			{
				m_windowData.GetAttachedWindowRectAndState();
				m_windowData.UpdateOverlayBoundsAndZOrder(true);
			}
			catch (Exception ex)
			{
				Logger.LogException("SMARTDefaultOverlay:updateWindowPos", ex);
				throw;
			}
		}

		/// <summary>
		/// Order: mark closed, resend the foreground window, raise Closing while members still
		/// work, then stop the timer, unregister from the SDK, reset and drop the consumer, stop
		/// child monitoring, unsubscribe and close the window.
		/// </summary>
		public virtual void Close()
		{
			Logger.Log(LogLevel.INFO, "SMARTDefaultOverlay:Close", "Closing SMARTDefaultOverlay for {0}", new object[] { GetAppNameOfAttachedWnd(m_hWndAttached) });
			_closed = true;

			WindowMonitor.GetInstance().ResendForegroundWindow();

			m_helper.GetSBSDKConnector().MultiPointerModeChanged -= SMARTDefaultOverlay_MultiPointerModeChanged;

			if (Closing != null)
			{
				Closing(this, EventArgs.Empty);
			}

			bIsClosing = true;

			if (timer != null)
			{
				timer.Stop();
				timer.Tick -= new EventHandler(timerDisconnect_Tick);
				// Nulled so DoDetach sees there is no timer left to unhook.
				timer = null;
			}

			UnregisterAllWindows();
			if (_overlayConsumer != null)
				_overlayConsumer.Reset();
			_overlayConsumer = null;

			m_childWindowMonitor.UnregisterWindow(m_hWndAttached.ToInt32());

			m_childWindowMonitor.Shutdown();

			windowRegisteredTimer.Tick -= new EventHandler(windowRegisteredTimer_Tick);

			DoDetach();
			if (m_overlay != null)
			{
				m_overlay.Close();
			}
		}
		public bool IsClosed
		{
			get { return _closed; }
		}

		public bool IsDisabled { get { return m_overlayMode == OverlayMode.Disabled; } }
		/// <summary>
		/// True only while the overlay captures input (interaction Off).
		/// </summary>
		public bool IsNonTransparent { get { return m_overlay != null && m_overlay.MouseInteractionST == MouseInteractionState.Off; } }

		/// <summary>
		/// Number of consecutive tracker updates that count as the start or the end of a drag on
		/// Windows XP; see tracker_LocationAndZOrderUpdate.
		/// </summary>
		private const int DragRecognitionCount = 2;
		int m_startDragging = 0;
		int m_stopDragging = 0;
		bool m_bhidden = false;
		/// <summary>
		/// Set once SetWindowPos fails and the privileged client says it should be tried; it is
		/// never cleared, so every later z-order move goes through that client.
		/// </summary>
		private bool m_bPrivileged = false;

		/// <summary>
		/// Starts Interactive, then lets the current tool of the first non-SB-contact board decide,
		/// with any non-selection tool turning interaction Off. Registers the overlay window if the
		/// consumer is already registered.
		/// </summary>
		protected void m_overlay_Loaded(object sender, RoutedEventArgs e)
		{
			// Because of this decrement the first drag after load needs one extra move update: the
			// counter goes -1, 0, 1, 2 and hides on the third move.
			m_startDragging--;

			m_overlayLoaded = true;

			m_windowData.UpdateOverlayBoundsAndZOrder(true);

			SetOverlayMouseInteractionState(MouseInteractionState.Interactive);
			BoardInfo boardInfo = BoardInfo.GetInstance();
			if (boardInfo != null)
			{
				foreach (int boardId in BoardIds)
				{
					//Only make this overlay mouseInteractable when the top tool is in mouse mode.
					if (boardInfo.IsNonSBContactBoard(boardId))
					{
						InkTool tool = m_helper.GetToolForPointerId(boardId);
						if (tool != null && tool.ToolType != ToolType.Selection)
						{
							SetOverlayMouseInteractionState(MouseInteractionState.Off);
						}

						// determine whether the A55 users use the forth tool
						if (boardInfo.IsBoardOnlySupportMouse(boardId))
						{
							// This setter recomputes the interaction state from all three slots,
							// so on mouse-only boards its result is the one that stays.
							MouseAssignedTool = tool;
						}

						break;
					}
				}
			}
			if (_overlayConsumer.IsRegistered)
			{
				RegisterAcetateWindow();
			}
		}

		/// <summary>
		/// If the overlay is activated while the attached window is not in front, the overlay is
		/// restacked just above that window.
		/// </summary>
		protected void m_overlay_Activated(object sender, EventArgs e)
		{
			if (m_overlayLoaded && NativeInterop.GetInstance(null).GetForegroundWindow() != m_hWndAttached)
			{
				overlayLocationAndZOrderUpdate(m_windowData.AttachedWindowRect, true);
			}
		}

		/// <summary>
		/// Makes sure the overlay exists, converts the point from hWnd's client space to screen
		/// space and, for non-mouse contacts, hands it to the overlay's GlobalMouseDown with false.
		/// Example: client (10,20) in a window whose client origin sits at screen (100,200) gives
		/// (110,220).
		/// </summary>
		protected virtual void overlay_MouseDownOrSBInkStart(int hWnd, int contactId, Point inkPoint)
		{
			if (m_overlay == null)
			{
				CreateAcetate();
			}
			var ptScreen = PointHelper.PointToDrawingPoint(inkPoint);
			NativeInterop.GetInstance(null).ClientToScreen((IntPtr)hWnd, ref ptScreen);
			var pointInAcetateScreen = PointHelper.DrawingPointToPoint(ptScreen);
			NativeInterop.GetInstance(null).ScreenToClient(m_hWndAttached, ref ptScreen);
			if (m_overlay != null && contactId != -5)
			{
				m_overlay.GlobalMouseDown(pointInAcetateScreen, false);
			}
		}

		/// <summary>
		/// Replaces BoardIds only when the set differs, meaning a different count or a new id
		/// missing from the old list. Example: old [1,2] and new [2,1] keep the old list, while new
		/// [1] replaces it.
		/// </summary>
		private void updateCurrentBoards(Rect windowRect)
		{
			try
			{
				BoardInfo boardInfo = BoardInfo.GetInstance();
				if (boardInfo != null)
				{
					List<int> boards = boardInfo.WindowLocation(windowRect);
					bool bSameBoards = true;
					if (BoardIds == null || boards.Count != BoardIds.Count)
						bSameBoards = false;
					else
					{
						foreach (int i in boards)
						{
							if (!BoardIds.Contains(i))
							{
								bSameBoards = false;
							}
						}
					}
					if (!bSameBoards)
						BoardIds = boards;

					bool bHasAttachedBoard = boardInfo.HasAttachedBoard();

					// With no boards under the window, the disconnect timer runs only if no board
					// is attached at all; when boards are present the timer is left as it is.
					if (boards.Count == 0)
					{
						if (!bHasAttachedBoard)
						{
							if (!timer.IsEnabled)
								timer.Start();
						}
						else
						{
							if (timer.IsEnabled)
								timer.Stop();
						}
					}
				}
			}
			catch
			{
				// Any exception inside is replaced by an ArgumentException whose message names
				// BoardInfo and the rectangle; the original exception is not attached.
				throw new ArgumentException(string.Format("something in UpdateCurrentBoards() is null, check {0} and {1} ", BoardInfo.GetInstance(), windowRect));
			}
		}

		/// <summary>
		/// Runs from the 5 s timer and from DoAttach: with a board attached the rescan timer is
		/// enabled, otherwise it is disabled, and the shared timer is stopped either way.
		/// </summary>
		private void timerDisconnect_Tick(object sender, EventArgs e)
		{
			_preNoBoardsState = m_overlayMode;
			if (BoardInfo.GetInstance().HasAttachedBoard())
			{
				m_overlayMode = _preNoBoardsState;
				windowRegisteredTimer.IsEnabled = true;
			}
			else
			{
				windowRegisteredTimer.IsEnabled = false;
			}
			timer.Stop();
		}

		/// <summary>
		/// A negative left or top rejects the viewport and keeps the old one, while Rect.Empty
		/// clears it. Bounds are recomputed from the stored rectangle with the parent treated as
		/// not maximised.
		/// </summary>
		public void SetViewport(Rect viewport)
		{
			if (viewport != Rect.Empty)
			{
				if (viewport.Left < 0 || viewport.Top < 0)
				{
					return;
				}
			}
			m_viewport = viewport;
			// Example: a stored left of 300 with DPIUtils.DPIX at 1.5 gives 200.
			double left = m_rcAttachedWnd.Left / DPIUtils.DPIX;
			double top = m_rcAttachedWnd.Top / DPIUtils.DPIY;
			double width = m_rcAttachedWnd.Width / DPIUtils.DPIX;
			double height = m_rcAttachedWnd.Height / DPIUtils.DPIY;
			updateOverlay(left, top, width, height, false);
		}

		/// <summary>
		/// Clips the bounds to the viewport, which is measured from the window's top-left corner.
		/// Example: an 800x600 window with viewport (100,50,300,200) adds 100 and 50 to left and
		/// top and sets the size to 300x200; a viewport wholly outside gives all zeros.
		/// </summary>
		protected void updateOverlay(double left, double top, double width, double height, bool parentMaximized)
		{
			if (m_overlay != null)
			{
				if (m_viewport != Rect.Empty)
				{
					Rect intersection = Rect.Intersect(new Rect(0, 0, width, height), m_viewport);
					if (intersection != Rect.Empty)
					{
						left += intersection.Left;
						top += intersection.Top;
						width = intersection.Width;
						height = intersection.Height;
					}
					else
					{
						left = 0;
						top = 0;
						width = 0;
						height = 0;
					}
				}

				// Values are truncated to int, not rounded.
				m_overlay.SetWindowPosition((int)left, (int)top, (int)width, (int)height, parentMaximized);
				m_overlay.UpdateLayout();
			}
		}

		protected virtual void tracker_LocationAndZOrderUpdate(object sender, LocationAndZOrderUpdateEventArgs e)
		{
			tracker_LocationAndZOrderUpdate(sender, e, e.WindowRect);
		}

		/// <summary>
		/// Per update: Windows XP drag hiding, transparent-monitor check, visibility, board
		/// refresh, bounds, then restacking.
		/// </summary>
		protected virtual void tracker_LocationAndZOrderUpdate(object sender, LocationAndZOrderUpdateEventArgs e, Rect frameRect)
		{
			m_bIsMaximized = e.IsMaximized;

			// On Windows XP the overlay is hidden while the window is dragged and brought back
			// after the moves stop.
			if (_isWinXP)
			{
				//check for moving
				if (!e.LocationChange)
				{
					// Example: after two move updates hid it, three non-move updates in a row
					// (stop count 1, 2, then 3 > 2) queue a position refresh and reset both
					// counters.
					if (m_startDragging >= DragRecognitionCount)
					{
						m_stopDragging++;
						if (m_stopDragging > DragRecognitionCount)
						{
							if (m_overlay != null)
							{
								m_overlay.Dispatcher.BeginInvoke(new Action(updateWindowPos));
							}
							m_bhidden = false;
							m_stopDragging = 0;
							m_startDragging = 0;
						}
					}
				}
				else
				{
					// Any move cancels the stop count.
					m_stopDragging = 0;

					if (m_startDragging < DragRecognitionCount)
						m_startDragging++;

					if (m_startDragging >= DragRecognitionCount && !m_bhidden)
					{
						HideOverlayWindow();
						m_bhidden = true;
					}
				}

				// While hidden for a drag, nothing else in this handler runs.
				if (m_bhidden)
					return;
			}

			if (e.LocationChange && m_overlay != null)
			{
				m_bInNBTransparentMonitors = TransparentNBMonitorInfo.GetInstance()
					.IsInNBTransparentMonitors(m_hWndAttached, null);

				SetTransparentNBForOverlayWindowAndToolbar(m_bInNBTransparentMonitors);
			}

			if (m_overlay != null && m_overlay.IsLoaded)
			{
				// Hidden while minimised or whenever the overlay should not show.
				m_overlay.Visibility = (e.IsIconic || !m_overlay.ShouldShow)
									   ? Visibility.Hidden : Visibility.Visible;
			}

			// A null BoardIds forces a board lookup even when the window has not moved.
			if (e.LocationChange || BoardIds == null)
			{
				m_rcAttachedWnd = e.WindowRect;
				updateCurrentBoards(e.WindowRect);
			}

			if (e.LocationChange && m_overlay != null)
			{
				// Tracker rectangles are divided by the DPI factors before positioning, the same
				// conversion SetViewport uses.
				double left = e.WindowRect.Left / DPIUtils.DPIX;
				double top = e.WindowRect.Top / DPIUtils.DPIY;
				double width = e.WindowRect.Width / DPIUtils.DPIX;
				double height = e.WindowRect.Height / DPIUtils.DPIY;
				updateOverlay(left, top, width, height, e.IsMaximized);
			}

			// Minimised windows skip restacking but still notify WindowPositionsUpdated.
			if (e.IsIconic)
			{
				WindowPositionsUpdated(e.IsIconic);
				return;
			}

			overlayLocationAndZOrderUpdate(e.WindowRect);

			WindowPositionsUpdated(e.IsIconic);
		}

		/// <summary>
		/// Returns the visible window of class MozillaDropShadowWindowClass owned by the stored
		/// process id, or the window just above it when that one has class wisptis_feedback_window;
		/// otherwise IntPtr.Zero.
		/// </summary>
		private IntPtr FindFireFoxMenuWindow()
		{
			IntPtr hwndFFMenu = NativeInterop.GetInstance(null).FindWindow("MozillaDropShadowWindowClass", null);
			if (hwndFFMenu != IntPtr.Zero)
			{
				uint processId = 0;
				NativeInterop.GetInstance(null).GetWindowThreadProcessId(hwndFFMenu, out processId);

				if (NativeInterop.GetInstance(null).IsWindowVisible(hwndFFMenu)
					&& (int)processId == ffProcessId) //double check
				{
					IntPtr hwndPossibleTooltip = NativeInterop.GetInstance(null).GetWindow(hwndFFMenu, NativeInteropDefinitions.GetWindow_Cmd.GW_HWNDPREV);
					string classNameActual = NativeInteropHelpers.GetClassNameWrapper(hwndPossibleTooltip);
					if (classNameActual == "wisptis_feedback_window")
					{
						return hwndPossibleTooltip;
					}

					return hwndFFMenu;
				}
			}
			return IntPtr.Zero;
		}

		private List<int> _lastChildWindowList = null;

		/// <summary>
		/// Puts the overlay directly above the attached window: GW_HWNDPREV gives the window just
		/// above it, and SetWindowPos inserts the overlay right below that window. Nothing changes
		/// when the overlay is already there, even with a hidden SMARTInk window between them.
		/// </summary>
		protected void overlayLocationAndZOrderUpdate(Rect windowRect, bool bForce = false)
		{
			if (m_overlay == null)
				return;

			var hwndInOurZ = NativeInterop.GetInstance(null).GetWindow(m_hWndAttached, NativeInteropDefinitions.GetWindow_Cmd.GW_HWNDPREV);
			// With no window above, or with the overlay already there, there is nothing to change.
			if (hwndInOurZ == IntPtr.Zero
				|| m_overlay.DefaultOverlayHandle == hwndInOurZ)
			{
				return;
			}
			else if (NativeInteropHelpers.IsSMARTInkHiddenWindow(hwndInOurZ))
			{
				var hwndBelow = NativeInterop.GetInstance(null).GetWindow(hwndInOurZ, NativeInteropDefinitions.GetWindow_Cmd.GW_HWNDPREV);
				if (m_overlay.DefaultOverlayHandle == hwndBelow)
					return;
			}

			// SWP_NOMOVE keeps the position, so only size and z-order change; when the overlay
			// should not show, NOSIZE and NOZORDER are added as well.
			NativeInteropDefinitions.SetWindowPosFlags flags =
				   NativeInteropDefinitions.SetWindowPosFlags.SWP_NOMOVE
				   | NativeInteropDefinitions.SetWindowPosFlags.SWP_NOACTIVATE;

			if (m_overlay.ShouldShow)
			{
				flags = flags | NativeInteropDefinitions.SetWindowPosFlags.SWP_SHOWWINDOW;
			}
			else
			{
				flags = flags | NativeInteropDefinitions.SetWindowPosFlags.SWP_NOSIZE | NativeInteropDefinitions.SetWindowPosFlags.SWP_NOZORDER;
			}

			// The size comes from the overlay, which may replace the window's own size.
			var overridesize = m_overlay.GetOverrideSize(windowRect.Width, windowRect.Height);

			if (m_bPrivileged) // use cached value, but if management of this window goes beyond SetWindowPos into show/hide/size, check this variable
			{
				PrivilegedAccessClient paClient = m_helper.GetPrivilegedAccessClient();
				if (paClient != null)
				{
					paClient.SetWindowPos(m_overlay.DefaultOverlayHandle, hwndInOurZ, (int)windowRect.Left, (int)windowRect.Top, (int)overridesize.Width, (int)overridesize.Height, flags);
				}
			}
			else
			{
				// A non-zero result together with ShouldTryPAC switches every later call to the
				// privileged client.
				int hr = NativeInterop.GetInstance(null).SetWindowPos(m_overlay.DefaultOverlayHandle, hwndInOurZ,
					(int)windowRect.Left, (int)windowRect.Top, (int)overridesize.Width, (int)overridesize.Height, flags);
				if (hr != 0)
				{
					if (m_helper.GetPrivilegedAccessClient().ShouldTryPAC)
					{
						m_bPrivileged = true;
					}
				}
			}
		}

		protected virtual void WindowPositionsUpdated(bool isIconic)
		{
		}

		/// <summary>
		/// Hook events are queued on the overlay's dispatcher with the toolbar-click flag false.
		/// </summary>
		private void overlay_GlobalMouseDown(object sender, GlobalMouseEventArgs e)
		{
			if (m_overlay != null)
			{
				m_overlay.Dispatcher.BeginInvoke(new Action<Point, bool>(GlobalMouseDown), new object[] { e.MousePoint, false });
			}
		}
		/// <summary>
		/// Passes true as the second argument, unlike the SDK ink-start path, which passes false;
		/// exceptions are logged and rethrown.
		/// </summary>
		private void GlobalMouseDown(Point point, bool bIsSMARTInkToolbarClick = false)
		{
			try
			{
				if (m_overlay != null)
				{
					m_overlay.GlobalMouseDown(point, true, bIsSMARTInkToolbarClick);
				}
			}
			catch (Exception ex)
			{
				Logger.LogException("SMARTDefaultOverlay:GlobalMouseDown", ex);
				throw;
			}
		}

		/// <summary>
		/// Creates the overlay on demand; in Disabled mode the call has no effect.
		/// </summary>
		public void ForceGrouping(bool bForceGrouping)
		{
			if (m_overlay == null)
			{
				CreateAcetate();
			}
			if (m_overlay != null)
			{
				m_overlay.ForceGrouping(bForceGrouping);
			}
		}

		public void EnablePointFiltering(bool bEnablePointFiltering)
		{
			if (m_overlay == null)
			{
				CreateAcetate();
			}
			if (m_overlay != null)
			{
				m_overlay.SetPointFilteringEnabled(bEnablePointFiltering);
			}
		}

		private const string identifier = "SMARTDefaultOverlay";
		private const double version = 1.0;

		public OverlayInfo GetOverlayInfo()
		{
			return new OverlayInfo(identifier, version);
		}

		/// <summary>
		/// Builds a new instance from the given dependencies; overrides can return another type.
		/// </summary>
		public virtual IOverlay CreateOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker windowTracker)
		{
			return new SMARTDefaultOverlay(helper, processInfo, windowTracker);
		}

		public void ClearInk()
		{
			if (m_overlay != null)
			{
				m_overlay.ClearAll();
			}
		}
		public virtual bool HasVisibleInk()
		{
			return m_overlay != null && m_overlay.HasVisibleInk();
		}

		public virtual bool IsContextMenuShown()
		{
			return m_overlay != null && m_overlay.IsContextMenuShown();
		}

		public virtual void SettingUpdated(string settingSubtype, Object newValue)
		{

		}

		/// <summary>
		/// ReportGestures always adds ReportWindowTouches. When the effective ReportWindowTouches
		/// bit changes, all windows are unregistered and registered again so the new contact flags
		/// apply. Example: going from no options to ReportGestures sets both bits, so a
		/// re-registration follows.
		/// </summary>
		public void Configure(OverlayOptions opts)
		{
			OverlayOptions oldOpts = _overlayOptions;
			_overlayOptions = opts;
			if ((_overlayOptions & OverlayOptions.ReportGestures) == OverlayOptions.ReportGestures)
			{
				// implied
				_overlayOptions |= OverlayOptions.ReportWindowTouches;
			}

			if (m_overlay != null)
			{
				m_overlay.Configure(_overlayOptions);
			}

			if ((oldOpts & OverlayOptions.ReportWindowTouches) != (_overlayOptions & OverlayOptions.ReportWindowTouches))
			{
				// ReportWindowTouches added or removed; Register/Unregister underlying windows to update flags
				UnregisterAllWindows();
				RegisterAllWindows();
			}
		}

		public IntPtr GetWindowHandle()
		{
			if (m_overlay != null)
			{
				return m_overlay.DefaultOverlayHandle;
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// Returns 0 while BoardIds is null.
		/// </summary>
		private int GetCurrentBoardCountForOverlay()
		{
			if (BoardIds == null)
				return 0;
			return BoardIds.Count;
		}

		/// <summary>
		/// True when HIDHelper finds no non-HID board among BoardIds; the current BoardInfo is used
		/// when none is passed.
		/// </summary>
		private bool NoBoardsOrHIDOnly(BoardInfo boardInfo = null)
		{
			return !HIDHelper.HasNonHIDAttachedBoard(boardInfo ?? BoardInfo.GetInstance(), BoardIds);
		}

		/// <summary>
		/// Mouse pointer first; then, on setups without non-HID boards, the tool is chosen by HID
		/// input type, and otherwise the helper decides.
		/// </summary>
		public InkTool GetToolForPointerId(int pointerId)
		{
			InkTool tool = null;

			// -5 is the mouse pointer; if the mouse slot is empty the lookup falls through to the
			// board logic.
			if (pointerId == -5
				&& MouseAssignedTool != null)
			{
				tool = MouseAssignedTool;
			}
			else
			{
				if (NoBoardsOrHIDOnly())
				{
					InputType inputType = SBSDKContactTypeHelper.GetInstance().InputTypeForHIDDeviceId(pointerId);
					switch (inputType)
					{
						case InputType.Mouse:
							tool = MouseAssignedTool;
							break;
						// Fingers take the tool of the first HID-only board the window overlaps,
						// asked of the helper by board id; the result is null when there is none.
						case InputType.Fingers:
							if (BoardIds == null || BoardIds.Count == 0)
								break;
							var boardInfo = BoardInfo.GetInstance();
							if (boardInfo == null)
								break;

							foreach (int boardId in BoardIds)
							{
								if (boardInfo.IsHIDModeOnly(boardId))
								{
									tool = m_helper.GetToolForPointerId(boardId);
									break;
								}
							}
							break;
						case InputType.Pen:
							tool = HIDPenAssignedTool;
							break;
						case InputType.Eraser:
							// Eraser contacts always get a fresh eraser tool.
							tool = new EraserInkTool();
							break;
						case InputType.TouchForPen:
							tool = m_helper.GetToolForPointerId(pointerId);
							break;
						default:
							break;
					}
				}
				else
				{
					tool = m_helper.GetToolForPointerId(pointerId);
				}
			}
			return tool;
		}

		protected virtual void SetOverlayMouseInteractionState(MouseInteractionState newState)
		{
			if (m_overlay != null)
			{
				m_overlay.MouseInteractionST = newState;
			}
		}

		/// <summary>
		/// Any non-selection tool in any slot makes the overlay capture input (Off) and creates it
		/// if needed; selections in all slots make it Interactive.
		/// </summary>
		private void UpdateOverlayStateForToolAssignment()
		{
			bool bShouldBeOn = (mouseAssignedTool != null && mouseAssignedTool.ToolType != ToolType.Selection)
				|| (hidFingerAssignedTool != null && hidFingerAssignedTool.ToolType != ToolType.Selection)
				|| (hidPenAssignedTool != null && hidPenAssignedTool.ToolType != ToolType.Selection);

			if (m_overlay == null && bShouldBeOn)
				CreateAcetate();

			if (m_overlay != null)
				SetOverlayMouseInteractionState(bShouldBeOn ? MouseInteractionState.Off : MouseInteractionState.Interactive);
		}

		/// <summary>
		/// Setter order: promote a newer selection to all slots, store the value, then recompute
		/// the interaction state.
		/// </summary>
		protected InkTool MouseAssignedTool
		{
			get { return mouseAssignedTool; }
			set
			{
				IsToolAppliedToAllHIDTypes(value);
				mouseAssignedTool = value;
				UpdateOverlayStateForToolAssignment();
			}
		}

		/// <summary>
		/// A selection tool newer by CreationTimestamp than every non-null tool in the three slots
		/// is written to all three. Example: slots stamped 5, 7 and 9 with a selection at 10 fill
		/// all three; at 8 none are filled and only the setter's own slot changes.
		/// </summary>
		private bool IsToolAppliedToAllHIDTypes(InkTool value)
		{
			if (value != null
				&& value.ToolType == ToolType.Selection)
			{
				if (MouseAssignedTool == null || value.CreationTimestamp > MouseAssignedTool.CreationTimestamp)
				{
					if (HIDPenAssignedTool == null || value.CreationTimestamp > HIDPenAssignedTool.CreationTimestamp)
					{
						if (HIDFingerAssignedTool == null || value.CreationTimestamp > HIDFingerAssignedTool.CreationTimestamp)
						{
							AssignToAllHIDTools(value);
							return true;
						}
					}
				}
			}
			return false;
		}

		private void AssignToAllHIDTools(InkTool tool)
		{
			hidFingerAssignedTool = tool;
			hidPenAssignedTool = tool;
			mouseAssignedTool = tool;
		}

		protected InkTool HIDFingerAssignedTool
		{
			get { return hidFingerAssignedTool; }
			set
			{
				IsToolAppliedToAllHIDTypes(value);
				hidFingerAssignedTool = value;
				UpdateOverlayStateForToolAssignment();
			}
		}

		protected InkTool HIDPenAssignedTool
		{
			get { return hidPenAssignedTool; }
			set
			{
				IsToolAppliedToAllHIDTypes(value);
				hidPenAssignedTool = value;
				UpdateOverlayStateForToolAssignment();
			}
		}

		/// <summary>
		/// When the request is true, the process is added to the null overlay list and the helper
		/// is asked to remove overlays for it; otherwise only this overlay closes. The cast throws
		/// if _processInfo is another IProcessInfo type.
		/// </summary>
		protected void m_overlay_TurnOffInkRequested(object sender, SMARTInkAcetateLayer.Events.TurnOffInkRequestEventArgs args)
		{
			if (args.IsTrue)
			{
				if (NullOverlay.UserAddProcessToNullOverlayList(_processInfo, false))
				{
					// Null overlay list has changed. Manager may need to create Null overlays.
					// But only if the list changes; otherwise this wipes out manager state.
					NullOverlay.Reinitialize();
				}
				// Use overlay helper to get the PIs, otherwise we won't recognize them in close.
				m_helper.RemoveOverlaysByRequest((ProcessInfo)_processInfo);
			}
			else
			{
				Close();
			}
		}

		/// <summary>
		/// True with no boards, when every board is HID-only, or when BoardInfo is unavailable.
		/// Example: boards [1,2] with only board 1 HID-only give false.
		/// </summary>
		private bool OnHIDOnlyBoards()
		{
			bool onHIDOnly = BoardIds == null || BoardIds.Count == 0;

			if (!onHIDOnly)
			{
				onHIDOnly = true;
				BoardInfo boardInfo = BoardInfo.GetInstance();
				if (boardInfo != null)
				{
					foreach (int boardId in BoardIds)
					{
						onHIDOnly = onHIDOnly && boardInfo.IsHIDModeOnly(boardId);
					}
				}
			}
			return onHIDOnly;
		}

		/// <summary>
		/// On HID-only setups the tool is built and stored locally for mouse, fingers or pen; other
		/// input types build a tool but store none, and a selection is also passed up to the helper
		/// for fingers. Other setups forward the call unchanged.
		/// </summary>
		public void SetSBSDKTool(InputType inputType, ToolType tool, int width = 0, Color color = default(Color), bool isHighlighter = false)
		{
			if (OnHIDOnlyBoards())
			{
				// Ink with the highlighter flag becomes Highlight before the tool is built.
				if (tool == ToolType.Ink //highlighter/pen?
					&& isHighlighter)
				{
					tool = ToolType.Highlight;
				}
				InkTool newInkTool = InkTool.FromProperties(tool, width, color, m_bDefaultCalligraphic);
				if (inputType == InputType.Mouse)
				{
					MouseAssignedTool = newInkTool;
				}
				else if (inputType == InputType.Fingers)
				{
					HIDFingerAssignedTool = newInkTool;
				}
				else if (inputType == InputType.Pen)
				{
					HIDPenAssignedTool = newInkTool;
				}

				if (newInkTool.ToolType == ToolType.Selection)
				{
					// HID-only needs to force Selection type to all HID types, so call local assignment
					// before passing up the chain.
					m_helper.SetSBSDKTool(InputType.Fingers, tool, 0, default(Color), false);
				}
			}
			else
			{
				m_helper.SetSBSDKTool(inputType, tool, width, color, isHighlighter);
			}
		}

		/// <summary>
		/// Mouse input on a board that is not mouse-only sets the local mouse slot, HID-only boards
		/// go through SetSBSDKTool, and everything else goes to the helper for that board.
		/// </summary>
		public void SetSBSDKToolEx(int boardNum, InputType inputType, ToolType tool, int width = 0, Color color = default(Color), bool isHighlighter = false)
		{
			var boardInfo = BoardInfo.GetInstance();
			if (inputType == InputType.Mouse
				&& boardInfo != null
				&& !boardInfo.IsBoardOnlySupportMouse(boardNum))
			{
				if (tool == ToolType.Ink //highlighter/pen?
					&& isHighlighter)
				{
					tool = ToolType.Highlight;
				}
				MouseAssignedTool = InkTool.FromProperties(tool, width, color, m_bDefaultCalligraphic);
			}
			else if (boardInfo != null && boardInfo.IsHIDModeOnly(boardNum))
			{
				SetSBSDKTool(inputType, tool, width, color, isHighlighter);
			}
			else
			{
				m_helper.SetSBSDKToolEx(boardNum, inputType, tool, width, color, isHighlighter);
			}
		}

		/// <summary>
		/// Maps the pointer to an input type, with -5 as the mouse. TouchForPen is resolved by the
		/// tool for the pointer's board: selection as fingers, eraser as eraser, anything else as
		/// pen.
		/// </summary>
		public void SetToolForInputStream(int pointerId, ToolType tool, int width = 0, Color color = default(Color), bool isHighlighter = false)
		{
			if (m_helper != null)
			{
				InputType inputType = pointerId == -5
					? InputType.Mouse
					: SBSDKContactTypeHelper.GetInstance().InputTypeForHIDDeviceId(pointerId);

				if (inputType == InputType.TouchForPen)
				{
					int boardId = m_helper.GetSBSDKConnector().GetBoardIdFromPointerId(pointerId);
					if (tool == ToolType.Selection)
						inputType = InputType.Fingers;
					else if (tool == ToolType.Eraser)
						inputType = InputType.Eraser;
					else
						inputType = InputType.Pen;

					SetSBSDKToolEx(boardId, inputType, tool, width, color, isHighlighter);
				}
				else
				{
					SetSBSDKTool(inputType, tool, width, color, isHighlighter);
				}
			}
		}

		/// <summary>
		/// "clearall" clears the overlay here; any other non-null request goes to
		/// HandleMenuActionRequest.
		/// </summary>
		public virtual void MenuActionRequest(string requestType, params object[] args)
		{
			if (requestType == null)
				return;

			switch (requestType)
			{
				case "clearall":
					if (m_overlay != null)
						m_overlay.ClearAll();
					break;
				default:
					HandleMenuActionRequest(requestType, args);
					break;
			}
		}

		protected virtual void HandleMenuActionRequest(string requestType, params object[] args) { }

		/// <summary>
		/// Gets the privileged client from the helper on each call, unlike SendMouseInput, which
		/// uses the one cached at construction.
		/// </summary>
		public void SendTextInput(string s)
		{
			if (m_helper != null)
			{
				m_helper.GetPrivilegedAccessClient().SendTextInput(s);
			}
		}

		public void SendMouseInput(SendInputUtils.MouseEventFlags flags, System.Drawing.Point ptScreen)
		{
			if (_pac != null)
				_pac.SendMouseInput(flags, ptScreen);
		}

		public void SendMouseInput(SendInputUtils.MouseEventFlags flags, System.Windows.Point ptScreen)
		{
			if (_pac != null)
				_pac.SendMouseInput(flags, ptScreen);
		}

		public BrushPattern.BrushPatternMap GetPatternMap(int pointerId)
		{
			return m_helper.GetBrushPatternMap(pointerId);
		}

		/// <summary>
		/// Computed once for all instances; selects the drag handling in
		/// tracker_LocationAndZOrderUpdate.
		/// </summary>
		static bool _isWinXP = OSUtilities.IsWindowsXP();
	}
}
