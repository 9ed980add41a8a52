using System;
using System.Windows;
using SMARTInkBase;
using SMARTInkSBSDKConnector.Events;

namespace LorlaLia
{
  public partial class LyncWBOverlay
  {
    /// <summary>
    /// When a pen or highlighter is picked up on a board that covers at least half of the Lync window,
    /// posts its colour (a COLORREF) and width to that window in a message registered by name
    /// </summary>
    void helper_OnToolChange(object sender, ToolChangedExEventArgs e)
    {
      if (e.Tool.ToolType != ToolType.Ink && e.Tool.ToolType != ToolType.Highlight)
        return;

      int boardId = e.BoardId > 0 ? e.BoardId : m_helper.GetBoardIdFromPointerId(e.PointerId);
      Int32Rect boardRect = BoardInfo.GetInstance().GetBoardRect(boardId, false);
      Rect winRect = NativeInteropHelpers.GetWindowRectEx(m_hWndAttached, null);

      if (IsIntersect50percentOrMore(winRect, new Rect(boardRect.X, boardRect.Y, boardRect.Width, boardRect.Height)))
      {
        INativeInterop nativeInterop = NativeInterop.GetInstance(null);
        nativeInterop.PostMessage(m_hWndAttached, nativeInterop.RegisterWindowMessage("SMARTInkLyncWBToolChange"),
          new IntPtr(ConvertColor2UINT(e.Tool.Color)), new IntPtr(e.Tool.Width));
      }
    }
  }
}
