/*
 * Attaches one overlay per process to an application whose interface is spread over several
 * top-level windows. A static map keyed by process id lets CreateOverlay hand each later window of
 * a known process to the existing overlay instead of building a new one. Windows that arrive
 * before the parentless layered root window are queued as pending. When the root arrives it
 * becomes the primary window, base setup runs, acetate creation is enabled and the queued windows
 * are registered. Each secondary window and its children are registered with the connector for
 * touch, and location and z-order updates are measured against the topmost secondary window.
 */
namespace LorlaLia
{
  using System;
  using System.Collections.Generic;
  using SMARTInkBase;
  using SMARTInkBase.Logging;
  using SMARTInkBase.SBSDK;
  using SMARTInkSBSDKConnector;
  using SMARTInkSBSDKConnector.Events;
  using SMARTInkSDK;
  using SMARTInkWindowTracker;

  using Timer = System.Threading.Timer;
  using Rectangle = System.Drawing.Rectangle;
  using Graphics = System.Drawing.Graphics;

  ///<summary>
  ///Provides an overlay for Google Earth 
  ///</summary>
  public class GoogleEarthOverlay : SMARTDefaultOverlay
  {
    /// <summary>
    /// Static lock shared by every instance; it guards the process-id map used by the constructor,
    /// Close and CreateOverlay.
    /// </summary>
    static object _activeOverlaysSync = new object();
    static Dictionary<int, GoogleEarthOverlay> _activeOverlays = new Dictionary<int, GoogleEarthOverlay>();
    /// <summary>
    /// Parentless layered root window; HWNDAttached is set back to it after each location update.
    /// </summary>
    IntPtr _hWndPrimary;
    /// <summary>
    /// Stays false until a primary window is found; until then new windows only go to the pending
    /// list.
    /// </summary>
    bool _created;
    bool _allowCreateAcetate;
    object _secondaryWinsSync = new object();
    /// <summary>
    /// Created on first use and holds windows seen before the primary window exists.
    /// </summary>
    List<IntPtr> _pendingWindows;
    /// <summary>
    /// Guarded by _secondaryWinsSync; a handle is added only if it is not already in the list.
    /// </summary>
    List<IntPtr> _secondaryHWNDs = new List<IntPtr>();

    public GoogleEarthOverlay()
      : base()
    {

    }

    public GoogleEarthOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker windowTracker, INativeInterop nativeInterop)
      : base(helper, processInfo, windowTracker)
    {
      // The overlay is put in the map before any window is handled, so a later window from the
      // same process is routed to this instance.
      lock (_activeOverlaysSync)
      {
        _activeOverlays[processInfo.ProcessId] = this;
      }
      AddSecondaryWindow(helper, processInfo, windowTracker);
    }

    private void AddSecondaryWindow(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker windowTracker, INativeInterop nativeInterop = null)
    {
      if (!_created)
      {
        INativeInterop localInterop = NativeInterop.GetInstance(nativeInterop);
        // Reads a window long for the window and tests it for the layered flag below.
        int nExStyle = localInterop.GetWindowLong(processInfo.HWND, -20);
        IntPtr hWndParent = localInterop.GetParent(processInfo.HWND);
        // Only a window with no parent and the layered flag becomes primary; a window that has a
        // parent is queued instead.
        if (hWndParent == IntPtr.Zero && (nExStyle & NativeInteropDefinitions.WS_EX_LAYERED) != 0)
        {
          _hWndPrimary = processInfo.HWND; //primary window is root layered window
          _allowCreateAcetate = true;
          // Base setup runs here rather than in the constructor, so it uses the primary window's
          // process info.
          ConstructorInit(helper, processInfo, windowTracker);
          _created = true;
          if (_pendingWindows != null)
          {
            // Queued windows are registered only after the primary window and the base setup
            // exist.
            foreach (IntPtr pendingWindow in _pendingWindows)
            {
              AddSecondaryWindowAfterCreation(pendingWindow);
            }
          }
        }
        else
        {
          _pendingWindows = _pendingWindows ?? new List<IntPtr>();
          _pendingWindows.Add(processInfo.HWND);
          return;
        }
      }
      else
      {
        AddSecondaryWindowAfterCreation(processInfo.HWND);
      }
    }

    /// <summary>
    /// Records the window once, starts watching its children, then registers the children and the
    /// window itself with the connector for all touches.
    /// </summary>
    void AddSecondaryWindowAfterCreation(IntPtr secondaryWin)
    {
      lock (_secondaryWinsSync)
      {
        if (!_secondaryHWNDs.Contains(secondaryWin))
        {
          _secondaryHWNDs.Add(secondaryWin);
        }
      }
      var childWindows = m_childWindowMonitor.RegisterWindowToMonitor(secondaryWin.ToInt32(), ChildWindowChanged);
      // Mouse input is blocked only when the EnableMouse option is set.
      SBSDKWindowContactProperties winProps = ((_overlayOptions & OverlayOptions.EnableMouse) > 0) ? SBSDKWindowContactProperties.BlockMouse : SBSDKWindowContactProperties.None;
      m_helper.GetSBSDKConnector().RegisterWindows(_overlayConsumer, childWindows, true, winProps, SBSDKWindowGestureProperties.AllTouches);
      m_helper.GetSBSDKConnector().RegisterWindow(_overlayConsumer, secondaryWin.ToInt32(), true, winProps, SBSDKWindowGestureProperties.AllTouches);
    }

    /// <summary>
    /// Does nothing until a primary window has been found; otherwise it empties the secondary list
    /// and drops the map entry, so the next window from this process builds a new overlay.
    /// </summary>
    public override void Close()
    {
      if (_created)
      {
        lock (_secondaryWinsSync)
        {
          for (int i = _secondaryHWNDs.Count - 1; i >= 0; i--)
          {
            _secondaryHWNDs.RemoveAt(i);
          }
        }
        lock (_activeOverlaysSync)
        {
          if (_activeOverlays.ContainsKey(_processInfo.ProcessId))
          {
            _activeOverlays.Remove(_processInfo.ProcessId);
          }
        }
        base.Close();
      }
    }

    /// <summary>
    /// Stops at the first secondary window that has a child registered by another consumer, reports
    /// the change and returns without registering the remaining windows or calling the base.
    /// </summary>
    protected override void RegisterUnderlyingWindows()
    {
      lock (_secondaryWinsSync)
      {
        foreach (IntPtr secondaryWin in _secondaryHWNDs)
        {
          var childWindows = m_childWindowMonitor.RegisterWindowToMonitor(secondaryWin.ToInt32(), ChildWindowChanged);
          bool skipRegistration = false;
          foreach (int childHWND in childWindows)
          {
            if (m_helper.GetSBSDKConnector().IsWindowRegisteredByOther(childHWND))
            {
              skipRegistration = true;
              break;
            }
          }
          if (skipRegistration)
          {
            windowRegistrationChanged(true);
            return;
          }
          SBSDKWindowContactProperties winProps = ((_overlayOptions & OverlayOptions.EnableMouse) > 0) ? SBSDKWindowContactProperties.BlockMouse : SBSDKWindowContactProperties.None;
          m_helper.GetSBSDKConnector().RegisterWindows(_overlayConsumer, childWindows, true, winProps, SBSDKWindowGestureProperties.AllTouches);
          m_helper.GetSBSDKConnector().RegisterWindow(_overlayConsumer, secondaryWin.ToInt32(), true, winProps, SBSDKWindowGestureProperties.AllTouches);
        }
      }
      base.RegisterUnderlyingWindows();
    }

    /// <summary>
    /// Walks up the z-order from the primary window with GW_HWNDPREV until no window is returned,
    /// keeping the last secondary window met. Example: above P lie S1, X and S2 in that order; the
    /// walk meets S1 and then S2, so S2 is returned. If no secondary window lies above P, P is
    /// returned.
    /// </summary>
    IntPtr findTopmostSecondary(INativeInterop nativeInterop = null)
    {
      INativeInterop localInterop = NativeInterop.GetInstance(nativeInterop);
      IntPtr hWnd = _hWndPrimary;
      IntPtr hFoundSecondary = hWnd;
      while (hWnd != IntPtr.Zero)
      {
        hWnd = localInterop.GetWindow(hWnd, NativeInteropDefinitions.GetWindow_Cmd.GW_HWNDPREV);
        if (_secondaryHWNDs.Contains(hWnd))
        {
          hFoundSecondary = hWnd;
        }
      }
      return hFoundSecondary;
    }

    protected override void tracker_LocationAndZOrderUpdate(object sender, LocationAndZOrderUpdateEventArgs e, System.Windows.Rect frameRect)
    {
      // HWNDAttached is switched so the base update measures against the topmost secondary window,
      // and it is restored to the primary window afterwards.
      if (_secondaryHWNDs.Count > 0)
      {
        HWNDAttached = findTopmostSecondary();
      }
      base.tracker_LocationAndZOrderUpdate(sender, e, frameRect);
      HWNDAttached = _hWndPrimary;
    }

    public override IOverlay CreateOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker windowTracker)
    {
      // Process name and class name are matched without regard to case.
      if (processInfo != null
          && (processInfo.ProcessName != null) && processInfo.ProcessName.Equals("googleearth", StringComparison.CurrentCultureIgnoreCase)
          && (processInfo.ClassName != null) && processInfo.ClassName.Equals("QWidget", StringComparison.CurrentCultureIgnoreCase))
      {
        GoogleEarthOverlay ge = null;
        lock (_activeOverlaysSync)
        {
          if (_activeOverlays.ContainsKey(processInfo.ProcessId))
          {
            ge = _activeOverlays[processInfo.ProcessId];
          }
        }
        // A further window from a process that already has an overlay is added to that overlay,
        // and no new overlay is created.
        if (ge != null)
        {
          ge.AddSecondaryWindow(helper, processInfo, windowTracker);
          return ge;
        }
        return new GoogleEarthOverlay(helper, processInfo, windowTracker, null);
      }
      return null;
    }

    protected override void CreateAcetate()
    {
      // Acetate creation is held back until a primary window has been found.
      if(_allowCreateAcetate)
      {
        base.CreateAcetate();
      }
    }
  }
}
