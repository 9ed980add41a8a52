// Stand-in for SMART's SMARTInkWindowTracker assembly: what an overlay knows of the window it sits on.
// The shell hands in the IWindowTracker that asks each attached window data to update.
using System;
using System.Windows;
using SMARTInkBase;

namespace SMARTInkWindowTracker
{
  public interface IWindowTracker
  {
    void AttachWindow(IWindowData windowData);
    void DetachWindow(IWindowData windowData);
  }

  public interface IWindowData
  {
    IntPtr WndAttached { get; set; }
    Rect AttachedWindowRect { get; }
    event LocationAndZOrderUpdateHandler LocationAndZOrderUpdate;
    void GetAttachedWindowRectAndState();
    void UpdateOverlayBoundsAndZOrder(bool force);
  }

  public delegate void LocationAndZOrderUpdateHandler(object sender, LocationAndZOrderUpdateEventArgs e);

  public class LocationAndZOrderUpdateEventArgs : EventArgs
  {
    public LocationAndZOrderUpdateEventArgs(Rect windowRect, bool isMaximized, bool isIconic, bool locationChange)
    {
      WindowRect = windowRect;
      IsMaximized = isMaximized;
      IsIconic = isIconic;
      LocationChange = locationChange;
    }

    public Rect WindowRect { get; private set; }
    public bool IsMaximized { get; private set; }
    public bool IsIconic { get; private set; }
    public bool LocationChange { get; private set; }
  }

  /// <summary>
  /// Reads the attached window's rectangle, state and the window above it, and tells when they changed.
  /// </summary>
  public class WindowData : IWindowData
  {
    readonly INativeInterop _nativeInterop;
    bool _isMaximized, _isIconic;
    IntPtr _hWndAbove;
    Rect _reportedRect = Rect.Empty;
    bool _reportedMaximized, _reportedIconic;
    IntPtr _reportedAbove;

    public WindowData(INativeInterop nativeInterop)
    {
      _nativeInterop = nativeInterop;
    }

    public IntPtr WndAttached { get; set; }
    public Rect AttachedWindowRect { get; private set; }
    public event LocationAndZOrderUpdateHandler LocationAndZOrderUpdate;

    public void GetAttachedWindowRectAndState()
    {
      AttachedWindowRect = _nativeInterop.GetWindowRect(WndAttached);
      _isMaximized = _nativeInterop.IsZoomed(WndAttached);
      _isIconic = _nativeInterop.IsIconic(WndAttached);
      _hWndAbove = _nativeInterop.GetWindow(WndAttached, NativeInteropDefinitions.GetWindow_Cmd.GW_HWNDPREV);
    }

    /// <summary>
    /// Raises LocationAndZOrderUpdate when the window moved, changed state or got another window above it since
    /// the last time, or when forced; a forced update counts as a move.
    /// </summary>
    public void UpdateOverlayBoundsAndZOrder(bool force)
    {
      GetAttachedWindowRectAndState();
      bool locationChange = force || AttachedWindowRect != _reportedRect;
      if (locationChange || _isMaximized != _reportedMaximized || _isIconic != _reportedIconic || _hWndAbove != _reportedAbove)
      {
        _reportedRect = AttachedWindowRect;
        _reportedMaximized = _isMaximized;
        _reportedIconic = _isIconic;
        _reportedAbove = _hWndAbove;
        if (LocationAndZOrderUpdate != null)
          LocationAndZOrderUpdate(this, new LocationAndZOrderUpdateEventArgs(AttachedWindowRect, _isMaximized, _isIconic, locationChange));
      }
    }
  }
}
