// Stand-in for SMART's SMARTInkSBSDKConnector assembly (and .Events, .SettingsClasses): the connection to the
// SMART Board driver. No driver here: it keeps in memory which consumer holds which window, which windows other
// SBSDK applications hold, and on which board each pointer went down.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SMARTInkBase;
using SMARTInkBase.SBSDK;
using SMARTInkSBSDKConnector.Events;
using SMARTInkSBSDKConnector.SettingsClasses;

namespace SMARTInkSBSDKConnector
{
  public class SBSDKConnector
  {
    readonly Dictionary<int, SBSDKConsumer> _windows = new Dictionary<int, SBSDKConsumer>();
    readonly Dictionary<int, SBSDKConsumer> _windowsOfOthers = new Dictionary<int, SBSDKConsumer>();
    readonly Dictionary<int, int> _boardOfPointer = new Dictionary<int, int>();

    /// <summary>
    /// The driver's DViT multi-pointer mode; no driver here changes it.
    /// </summary>
    public event EventHandler<DViTMultiPointerModeEventArgs> MultiPointerModeChanged;
    public event WindowUnregisteredHandler WindowUnregistered;

    public void RegisterWindow(SBSDKConsumer consumer, int hWnd, bool register, SBSDKWindowContactProperties contactProperties = SBSDKWindowContactProperties.None, SBSDKWindowGestureProperties gestureProperties = SBSDKWindowGestureProperties.AllTouches)
    {
      SBSDKConsumer previous;
      _windows.TryGetValue(hWnd, out previous);
      _windows[hWnd] = consumer;
      consumer.IsRegistered = true;
      if (previous != null && previous != consumer)
        previous.IsRegistered = _windows.ContainsValue(previous);
    }

    public void RegisterWindows(SBSDKConsumer consumer, List<int> hWnds, bool register, SBSDKWindowContactProperties contactProperties, SBSDKWindowGestureProperties gestureProperties)
    {
      foreach (int hWnd in hWnds)
        RegisterWindow(consumer, hWnd, register, contactProperties, gestureProperties);
    }

    public void UnregisterWindow(SBSDKConsumer consumer, int hWnd)
    {
      SBSDKConsumer holder;
      if (_windows.TryGetValue(hWnd, out holder) && holder == consumer)
      {
        _windows.Remove(hWnd);
        consumer.IsRegistered = _windows.ContainsValue(consumer);
        if (WindowUnregistered != null)
          WindowUnregistered(this, new WindowUnregisteredEventArgs(hWnd));
      }
    }

    public void UnregisterConsumer(SBSDKConsumer consumer)
    {
      foreach (int hWnd in _windows.Where(w => w.Value == consumer).Select(w => w.Key).ToList())
        UnregisterWindow(consumer, hWnd);
    }

    public bool IsWindowRegistered(int hWnd) { return _windows.ContainsKey(hWnd) || _windowsOfOthers.ContainsKey(hWnd); }

    public bool IsWindowRegisteredByOther(int hWnd) { return _windowsOfOthers.ContainsKey(hWnd); }

    /// <summary>
    /// What the driver reports when another SBSDK application registers or frees a window: the consumer that held
    /// the window here is told that it was taken, and told again when it is freed.
    /// </summary>
    public void WindowRegisteredByOtherApplication(int hWnd, bool registered)
    {
      SBSDKConsumer consumer = null;
      if (registered)
      {
        if (_windows.TryGetValue(hWnd, out consumer))
        {
          _windows.Remove(hWnd);
          consumer.IsRegistered = _windows.ContainsValue(consumer);
        }
        _windowsOfOthers[hWnd] = consumer;
      }
      else if (_windowsOfOthers.TryGetValue(hWnd, out consumer))
      {
        _windowsOfOthers.Remove(hWnd);
      }
      if (consumer != null)
        consumer.WindowRegistrationUpdated(hWnd, registered);
    }

    /// <summary>
    /// A contact of a pointer went down on a board at a point of the screen: the consumer that holds the window
    /// under it gets it, in the window's client coordinates.
    /// </summary>
    public void ContactDown(int boardId, int pointerId, int hWnd, Point ptScreen)
    {
      _boardOfPointer[pointerId] = boardId;
      SBSDKConsumer consumer;
      if (_windows.TryGetValue(hWnd, out consumer))
      {
        System.Drawing.Point pt = PointHelper.PointToDrawingPoint(ptScreen);
        NativeInterop.GetInstance().ScreenToClient(new IntPtr(hWnd), ref pt);
        consumer.OnContactDown(hWnd, pointerId, PointHelper.DrawingPointToPoint(pt), new Size());
      }
    }

    public int GetBoardIdFromPointerId(int pointerId)
    {
      int boardId;
      return _boardOfPointer.TryGetValue(pointerId, out boardId) ? boardId : 0;
    }

    /// <summary>
    /// The toolbar scale for the largest of the boards: 1 for a 1080-pixel-high board.
    /// </summary>
    public ToolbarSize GetMaxScaledToolbarSize(List<int> boards)
    {
      BoardInfo boardInfo = BoardInfo.GetInstance();
      int height = boards == null ? 0 : boards.Select(b => boardInfo.GetBoardRect(b, false).Height).DefaultIfEmpty(0).Max();
      return new ToolbarSize(height > 0 ? height / 1080.0 : 1.0);
    }
  }
}

namespace SMARTInkSBSDKConnector.Events
{
  public delegate void ToolChangedExHandler(object sender, ToolChangedExEventArgs e);
  public delegate void BoardNumberChangeHandler(object sender, EventArgs e);
  public delegate void WindowUnregisteredHandler(object sender, WindowUnregisteredEventArgs e);

  public class ToolChangedExEventArgs : EventArgs
  {
    public ToolChangedExEventArgs(int boardId, int pointerId, InkTool tool)
    {
      BoardId = boardId;
      PointerId = pointerId;
      Tool = tool;
    }

    public int BoardId { get; private set; }
    public int PointerId { get; private set; }
    public InkTool Tool { get; private set; }
  }

  public class DViTMultiPointerModeEventArgs : EventArgs
  {
    public DViTMultiPointerModeEventArgs(bool isOn) { IsOn = isOn; }
    public bool IsOn { get; private set; }
  }

  public class WindowUnregisteredEventArgs : EventArgs
  {
    public WindowUnregisteredEventArgs(int hWnd) { HWND = hWnd; }
    public int HWND { get; private set; }
  }
}

namespace SMARTInkSBSDKConnector.SettingsClasses
{
  public class ToolbarSize
  {
    public ToolbarSize(double scale) { Scale = scale; }
    public double Scale { get; private set; }
  }
}
