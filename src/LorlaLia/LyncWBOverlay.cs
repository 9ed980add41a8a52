/*
 * Overlay for a conversation window class, in which nearly every IOverlay member is empty or
 * returns a fixed value. The constructor keeps the helper and the attached window handle and
 * subscribes to tool changes. Close unsubscribes and marks the overlay closed, which IsClosed then
 * reports.
 */
using System;
using SMARTInkBase;
using SMARTInkBase.Logging;
using SMARTInkSBSDKConnector.Events;
using SMARTInkSDK;
using SMARTInkWindowTracker;
using System.Windows;

namespace LorlaLia
{
  public partial class LyncWBOverlay : IOverlay
  {
    protected IOverlayHelper m_helper;
    private IntPtr m_hWndAttached = IntPtr.Zero;
    private bool _closed = false;
    /// <summary>
    /// Identifier and version are returned together by GetOverlayInfo.
    /// </summary>
    const string identifier = "SMARTLyncWBOverlay";
    const double version = 1.0;

    public LyncWBOverlay()
    {

    }
    public LyncWBOverlay(IOverlayHelper helper, IProcessInfo processInfo)
    {
      m_helper = helper;
      m_hWndAttached = processInfo.HWND;
      // Close removes this handler with a new delegate of the same target and method, which C#
      // treats as equal.
      m_helper.OnToolChange += new ToolChangedExHandler(helper_OnToolChange);
    }

    /// <summary>
    /// Determines whether the intersection covers at least half of the window rectangle
    /// </summary>
    private bool IsIntersect50percentOrMore(Rect winRec, Rect boardRec)
    {
      Rect intersectRect = Rect.Intersect(winRec, boardRec);

      // Compares the intersection area to the window area. Example: a 100x100 window overlapping
      // the board by 60x100 gives 6000/10000 = 0.6, so the result is true.
      if (!intersectRect.IsEmpty && (intersectRect.Width * intersectRect.Height / winRec.Width / winRec.Height >= 0.5))
        return true;
      else
        return false;
    }


    /// <summary>
    /// ink color convert from color to uint32 format
    /// </summary>
    uint ConvertColor2UINT(System.Windows.Media.Color color)
    {
      uint red = color.R;
      uint green = color.G;
      uint blue = color.B;

      // Red goes in the low byte, green in the next byte and blue in the third, and alpha is
      // dropped. Example: R=0x12, G=0x34, B=0x56 gives 0x563412.
      return red | (green << 8) | (blue << 16);
    }

    public OverlayInfo GetOverlayInfo()
    {
      return new OverlayInfo(identifier, version);
    }
    public IOverlay CreateOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker windowTracker)
    {
      // Only the class name is checked, not the process name.
      if (processInfo.ClassName == "LyncConversationWindowClass")
      {
        return new LyncWBOverlay(helper, processInfo);
      }
      return null;
    }

    public void Close()
    {
      m_helper.OnToolChange -= new ToolChangedExHandler(helper_OnToolChange);
      _closed = true;
    }

    public void Show()
    {
    }

    public void Hide()
    {
    }

    public void SetOverlayMode(OverlayMode mode)
    {
    }

    public void ClearInk()
    {
    }

    /// <summary>
    /// Both stubs report that there is no ink and no context menu.
    /// </summary>
    public bool HasVisibleInk()
    {
      return false;
    }
    public bool IsContextMenuShown()
    {
      return false;
    }

    public bool IsNonTransparent { get { return false; } }
    public void OnNBTransparentModeChanged()
    {
    }

    public void SettingUpdated(string settingSubtype, object newValue)
    {
    }


    public void Configure(OverlayOptions opts)
    {
    }

    public void SetViewport(Rect viewport)
    {
    }

    public IntPtr GetWindowHandle()
    {
      return IntPtr.Zero;
    }
    public bool IsClosed { get { return _closed; } }
    public bool IsDisabled { get { return false; } }
  }
}
