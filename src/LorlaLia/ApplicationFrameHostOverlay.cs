namespace LorlaLia
{
  using System;
  using SMARTInkBase;
using SMARTInkSBSDKConnector;
  using SMARTInkSBSDKConnector.Events;
  using SMARTInkWindowTracker;

  using Timer = System.Threading.Timer;
  using Rectangle = System.Drawing.Rectangle;
  using Graphics = System.Drawing.Graphics;
  using SMARTInkBase.Logging;
  using System.Windows;
  

  /// <summary>
  /// This class is derived from the SMARTDefaultOverlay class, and is only used if launching app
  /// is applicationframehost.exe. This class differs from the SMARTDefaultOverlay in that it verifies
  /// the overlay is actually visible before making it visible, rather than relying on visibility of a child window.
  /// This is because on SURFACE devices, applicationframehost.exe is always running in background, even if the
  /// actual app isn't running - this is how it makes launching apps appear "instant".
  /// </summary>
  public class ApplicationFrameHostOverlay : SMARTDefaultOverlay
  {
    public ApplicationFrameHostOverlay()
      : base()
    {

    }
    public ApplicationFrameHostOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker wndTracker)
      : base(helper, processInfo, wndTracker)
    {

    }

    /// <summary>
    /// Creates the overlay - only create overlay for the ApplicationFrameHost application
    /// </summary>
    /// <param name="helper">The overlay helper</param>
    /// <param name="processInfo">Process running this overlay</param>
    /// <param name="windowTracker">The window tracker</param>
    /// <returns>The new Acetate Overlay</returns>
    public override IOverlay CreateOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker windowTracker)
    {
      // Both the process name and the window class must match exactly, case-sensitively. Any other
      // window gets null, meaning this overlay does not apply to it.
      if (processInfo != null
          && (processInfo.ProcessName != null) && (processInfo.ProcessName == "ApplicationFrameHost")
          && (processInfo.ClassName != null) && (processInfo.ClassName == "ApplicationFrameWindow"))
      {
        return new ApplicationFrameHostOverlay(helper, processInfo, windowTracker);
      }
      return null;
    }

    /// <summary>
    /// Sets the overlay mouse interaction state.
    /// </summary>
    /// <param name="newState">The new state of the overlay.</param>
    protected override void SetOverlayMouseInteractionState(MouseInteractionState newState)
    {
      //if we are being told to become non interactive, but we are still not actually visible on screen, hide us.
      if (newState == MouseInteractionState.NonInteractive && !IsWindowActuallyVisible())
      {
        // Hides the overlay instead of handing the state to the base class, so a frame host that
        // is not really on screen never keeps a non-interactive overlay shown.
        HideOverlayWindow();
      }
      else
      {
        base.SetOverlayMouseInteractionState(newState);
      }

    }

    /// <summary>
    /// Shows the overlay window - 
    /// </summary>
    public override void ShowOverlayWindow()
    {
      //if our current mouse interaction state is Interactive, but we are not actually visible, don't show us so the click falls through
      if (m_overlay != null && m_overlay.MouseInteractionST == MouseInteractionState.Interactive && !IsWindowActuallyVisible())
      {
        // Skipping the base call keeps the overlay hidden while its frame is not really on screen.
        return;
      }
      base.ShowOverlayWindow();
    }

    /// <summary>
    /// Returns true if Window is actually visible on screen - this is different than IsWindowVisible() as that just checks if the top level window is visible,
    /// and on SURFACE devices, applicationframehost.exe is always running in background, even if the actual app isn't running (how it makes launching apps appear "instant")
    /// </summary>
    private bool IsWindowActuallyVisible()
    {
      // Insets are 10% of the frame size. For an 800x600 frame they are 80 and 60, so the first
      // probe is at TopLeft + (80, 60).
      double cornerInsetX = AttachedWndFrame.Width * 0.1;
      double cornerInsetY = AttachedWndFrame.Height * 0.1;

      //make sure we can actually measure these points
      if (cornerInsetX != 0 && cornerInsetY != 0)
      {
        //test 4 "corners" which are actually 10% in from the corners of the attached window
        Point testPoint = AttachedWndFrame.TopLeft;
        testPoint.Offset(cornerInsetX, cornerInsetY);
        // One probe hitting the attached window is enough. A partly covered window counts as
        // visible, and false comes back only when all four probes miss.
        if (IsTopLevelWindowAtPoint(testPoint)) { return true; }

        testPoint = AttachedWndFrame.TopRight;
        testPoint.Offset(-cornerInsetX, cornerInsetY);
        if (IsTopLevelWindowAtPoint(testPoint)) { return true; }

        testPoint = AttachedWndFrame.BottomRight;
        testPoint.Offset(-cornerInsetX, -cornerInsetY);
        if (IsTopLevelWindowAtPoint(testPoint)) { return true; }

        testPoint = AttachedWndFrame.BottomLeft;
        testPoint.Offset(cornerInsetX, -cornerInsetY);
        if (IsTopLevelWindowAtPoint(testPoint)) { return true; }
      }
      return false;
    }

    /// <summary>
    /// Is Top Level Window The One We Care About at this point
    /// </summary>
    private bool IsTopLevelWindowAtPoint(Point ptScreen)
    {
      IntPtr hitWindow = NativeInteropHelpers.GetTopLevelWindowFromPoint(ptScreen, null);
      // If another top-level window covers this point, its handle is returned instead, so the
      // probe fails.
      if (this.HWNDAttached == hitWindow) //the topmost window at this location is our window so we are visible
      {
        return true;
      }
      return false;
    }


  }
}
