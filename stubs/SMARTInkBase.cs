// Stand-in for SMART's SMARTInkBase assembly (SMARTInkBase, .SBSDK, .Tracker, .Configuration, .Logging):
// the overlay contracts the SMART Ink shell calls and hands in, the tools, the boards the host reports,
// and thin user32 wrappers. Only what the overlays call is here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using SMARTInkBase.SBSDK;
using SMARTInkSBSDKConnector;
using SMARTInkSBSDKConnector.Events;
using SMARTInkSDK;
using SMARTInkWindowTracker;

namespace SMARTInkBase
{
  /// <summary>
  /// What the shell calls on every overlay; it keeps one prototype of each and asks it for each application window.
  /// </summary>
  public interface IOverlay
  {
    OverlayInfo GetOverlayInfo();
    IOverlay CreateOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker windowTracker);
    void Close();
    void Show();
    void Hide();
    void SetOverlayMode(OverlayMode mode);
    void ClearInk();
    bool HasVisibleInk();
    bool IsContextMenuShown();
    bool IsNonTransparent { get; }
    void OnNBTransparentModeChanged();
    void SettingUpdated(string settingSubtype, object newValue);
    void Configure(OverlayOptions opts);
    void SetViewport(Rect viewport);
    IntPtr GetWindowHandle();
    bool IsClosed { get; }
    bool IsDisabled { get; }
  }

  /// <summary>
  /// Handed in by the shell: tools, boards and the driver connection.
  /// </summary>
  public interface IOverlayHelper
  {
    event ToolChangedExHandler OnToolChange;
    event BoardNumberChangeHandler BoardNumberChanged;
    PrivilegedAccessClient GetPrivilegedAccessClient();
    bool GetBoardDriversCalligraphicInkSetting();
    SBSDKConnector GetSBSDKConnector();
    void HIDOrMouseContactDown(int boardId, int pointerId, IntPtr hWnd, Point ptScreen);
    int GetBoardIdFromPointerId(int pointerId);
    InkTool GetToolForPointerId(int pointerId);
    void RemoveOverlaysByRequest(ProcessInfo processInfo);
    void SetSBSDKTool(InputType inputType, ToolType tool, int width, Color color, bool isHighlighter);
    void SetSBSDKToolEx(int boardNum, InputType inputType, ToolType tool, int width, Color color, bool isHighlighter);
    BrushPattern.BrushPatternMap GetBrushPatternMap(int pointerId);
  }

  public interface IProcessInfo
  {
    IntPtr HWND { get; }
    string ClassName { get; }
    string ProcessName { get; }
    int ProcessId { get; }
    string GetProcessRegistryName();
  }

  /// <summary>
  /// The window's class, process id and process name, read from the window.
  /// </summary>
  public class ProcessInfo : IProcessInfo
  {
    public ProcessInfo(IntPtr hWnd)
    {
      uint processId;
      NativeInterop.GetInstance().GetWindowThreadProcessId(hWnd, out processId);
      HWND = hWnd;
      ClassName = NativeInteropHelpers.GetClassNameWrapper(hWnd);
      ProcessId = (int)processId;
      ProcessName = Process.GetProcessById(ProcessId).ProcessName;
    }

    public IntPtr HWND { get; private set; }
    public string ClassName { get; private set; }
    public string ProcessName { get; private set; }
    public int ProcessId { get; private set; }

    /// <summary>
    /// The process's executable name, under which settings are kept for it.
    /// </summary>
    public string GetProcessRegistryName()
    {
      return ProcessName + ".exe";
    }

    public static bool IsModernApp(IProcessInfo processInfo)
    {
      return processInfo.ProcessName == "ApplicationFrameHost" || processInfo.ClassName == "Windows.UI.Core.CoreWindow";
    }
  }

  public interface IToolSource
  {
    InkTool GetToolForPointerId(int pointerId);
  }

  /// <summary>
  /// Marker that the shell's helper may carry.
  /// </summary>
  public interface ITouchMonitor
  {
  }

  public class OverlayInfo
  {
    public OverlayInfo(string identifier, double version)
    {
      Identifier = identifier;
      Version = version;
    }

    public string Identifier { get; private set; }
    public double Version { get; private set; }
  }

  public enum OverlayMode { Normal, Disabled }

  public enum MouseInteractionState { Interactive, NonInteractive, Off }

  public enum ToolType { Selection, Ink, Highlight, Eraser }

  /// <summary>
  /// A tool: its type, width, colour and nib, and the moment it was made.
  /// </summary>
  public class InkTool
  {
    public ToolType ToolType { get; protected set; }
    public int Width { get; private set; }
    public Color Color { get; private set; }
    public bool IsCalligraphic { get; private set; }
    public long CreationTimestamp { get; private set; } = Stopwatch.GetTimestamp();

    public static InkTool FromProperties(ToolType toolType, int width, Color color, bool isCalligraphic)
    {
      if (toolType == ToolType.Selection)
        return new SelectionTool();
      if (toolType == ToolType.Eraser)
        return new EraserInkTool();
      return new InkTool { ToolType = toolType, Width = width, Color = color, IsCalligraphic = isCalligraphic };
    }
  }

  public class SelectionTool : InkTool
  {
    public SelectionTool() { ToolType = ToolType.Selection; }
  }

  public class EraserInkTool : InkTool
  {
    public EraserInkTool() { ToolType = ToolType.Eraser; }
  }

  /// <summary>
  /// The boards the host reports; every answer is computed from that list.
  /// </summary>
  public class BoardInfo
  {
    class Board
    {
      public int Id;
      public Rect ScreenRect;
      public bool HIDModeOnly;
      public bool MouseOnly;
    }

    static readonly BoardInfo s_instance = new BoardInfo();
    readonly List<Board> _boards = new List<Board>();

    public static BoardInfo GetInstance() { return s_instance; }

    /// <summary>
    /// Reports an attached board and the screen rectangle (in pixels) that it covers.
    /// </summary>
    public void AddBoard(int boardId, Rect screenRect, bool hidModeOnly, bool mouseOnly)
    {
      _boards.Add(new Board { Id = boardId, ScreenRect = screenRect, HIDModeOnly = hidModeOnly, MouseOnly = mouseOnly });
    }

    public bool HasAttachedBoard() { return _boards.Count > 0; }

    public bool HasAttachedHIDBoard() { return _boards.Any(b => b.HIDModeOnly); }

    /// <summary>
    /// The boards that the rectangle overlaps.
    /// </summary>
    public List<int> WindowLocation(Rect windowRect)
    {
      return _boards.Where(b => b.ScreenRect.IntersectsWith(windowRect)).Select(b => b.Id).ToList();
    }

    public Int32Rect GetBoardRect(int boardId, bool scaled)
    {
      Board board = _boards.FirstOrDefault(b => b.Id == boardId);
      if (board == null)
        return Int32Rect.Empty;
      Rect r = board.ScreenRect;
      double sx = scaled ? DPIUtils.DPIX : 1, sy = scaled ? DPIUtils.DPIY : 1;
      return new Int32Rect((int)(r.X / sx), (int)(r.Y / sy), (int)(r.Width / sx), (int)(r.Height / sy));
    }

    public bool IsBoardOnlySupportMouse(int boardId) { return _boards.Any(b => b.Id == boardId && b.MouseOnly); }

    public bool IsHIDModeOnly(int boardId) { return _boards.Any(b => b.Id == boardId && b.HIDModeOnly); }

    /// <summary>
    /// A board whose contacts don't come through the SMART Board driver: HID-only and mouse-only boards.
    /// </summary>
    public bool IsNonSBContactBoard(int boardId) { return IsHIDModeOnly(boardId) || IsBoardOnlySupportMouse(boardId); }
  }

  public static class HIDHelper
  {
    public static bool HasNonHIDAttachedBoard(BoardInfo boardInfo, List<int> boardIds)
    {
      return boardIds != null && boardIds.Any(id => !boardInfo.IsHIDModeOnly(id));
    }
  }

  /// <summary>
  /// No privileged service here: the calls are made in-process.
  /// </summary>
  public class PrivilegedAccessClient
  {
    /// <summary>
    /// Whether a call that failed is worth making again through this client: it has no more rights than the caller.
    /// </summary>
    public bool ShouldTryPAC { get; } = false;

    public void SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, NativeInteropDefinitions.SetWindowPosFlags flags)
    {
      NativeInterop.GetInstance().SetWindowPos(hWnd, hWndInsertAfter, x, y, cx, cy, flags);
    }

    public void SendTextInput(string text)
    {
      System.Windows.Forms.SendKeys.SendWait(Regex.Replace(text, @"[+^%~(){}\[\]]", "{$0}"));
    }

    public void SendMouseInput(SendInputUtils.MouseEventFlags flags, System.Drawing.Point ptScreen)
    {
      User32.SetCursorPos(ptScreen.X, ptScreen.Y);
      User32.mouse_event((uint)(flags & ~(SendInputUtils.MouseEventFlags.Move | SendInputUtils.MouseEventFlags.Absolute)), 0, 0, 0, IntPtr.Zero);
    }

    public void SendMouseInput(SendInputUtils.MouseEventFlags flags, Point ptScreen)
    {
      SendMouseInput(flags, PointHelper.PointToDrawingPoint(ptScreen));
    }
  }

  public static class SendInputUtils
  {
    [Flags]
    public enum MouseEventFlags { Move = 0x1, LeftDown = 0x2, LeftUp = 0x4, RightDown = 0x8, RightUp = 0x10, Absolute = 0x8000 }
  }

  public class BrushPattern
  {
    public class BrushPatternMap
    {
    }
  }

  public interface INativeInterop
  {
    int GetWindowLong(IntPtr hWnd, int index);
    IntPtr GetParent(IntPtr hWnd);
    IntPtr GetWindow(IntPtr hWnd, NativeInteropDefinitions.GetWindow_Cmd cmd);
    IntPtr GetForegroundWindow();
    bool SetForegroundWindow(IntPtr hWnd);
    bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point pt);
    bool ScreenToClient(IntPtr hWnd, ref System.Drawing.Point pt);
    IntPtr FindWindow(string className, string windowName);
    uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    bool IsWindowVisible(IntPtr hWnd);
    bool IsIconic(IntPtr hWnd);
    bool IsZoomed(IntPtr hWnd);
    Rect GetWindowRect(IntPtr hWnd);
    IntPtr WindowFromPoint(Point ptScreen);
    IntPtr GetAncestor(IntPtr hWnd, uint flags);
    /// <summary>0 on success, else the HRESULT of the Win32 error.</summary>
    int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, NativeInteropDefinitions.SetWindowPosFlags flags);
    uint RegisterWindowMessage(string name);
    bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
  }

  public class NativeInterop : INativeInterop
  {
    static readonly INativeInterop s_instance = new NativeInterop();

    /// <summary>
    /// The one given, else the shared instance.
    /// </summary>
    public static INativeInterop GetInstance(INativeInterop nativeInterop = null) { return nativeInterop ?? s_instance; }

    public int GetWindowLong(IntPtr hWnd, int index) { return User32.GetWindowLong(hWnd, index); }
    public IntPtr GetParent(IntPtr hWnd) { return User32.GetParent(hWnd); }
    public IntPtr GetWindow(IntPtr hWnd, NativeInteropDefinitions.GetWindow_Cmd cmd) { return User32.GetWindow(hWnd, (uint)cmd); }
    public IntPtr GetForegroundWindow() { return User32.GetForegroundWindow(); }
    public bool SetForegroundWindow(IntPtr hWnd) { return User32.SetForegroundWindow(hWnd); }
    public bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point pt) { return User32.ClientToScreen(hWnd, ref pt); }
    public bool ScreenToClient(IntPtr hWnd, ref System.Drawing.Point pt) { return User32.ScreenToClient(hWnd, ref pt); }
    public IntPtr FindWindow(string className, string windowName) { return User32.FindWindow(className, windowName); }
    public uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId) { return User32.GetWindowThreadProcessId(hWnd, out processId); }
    public bool IsWindowVisible(IntPtr hWnd) { return User32.IsWindowVisible(hWnd); }
    public bool IsIconic(IntPtr hWnd) { return User32.IsIconic(hWnd); }
    public bool IsZoomed(IntPtr hWnd) { return User32.IsZoomed(hWnd); }
    public IntPtr GetAncestor(IntPtr hWnd, uint flags) { return User32.GetAncestor(hWnd, flags); }
    public uint RegisterWindowMessage(string name) { return User32.RegisterWindowMessage(name); }
    public bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) { return User32.PostMessage(hWnd, msg, wParam, lParam); }

    public Rect GetWindowRect(IntPtr hWnd)
    {
      User32.RECT rc;
      return User32.GetWindowRect(hWnd, out rc) ? new Rect(rc.Left, rc.Top, rc.Right - rc.Left, rc.Bottom - rc.Top) : Rect.Empty;
    }

    public IntPtr WindowFromPoint(Point ptScreen)
    {
      return User32.WindowFromPoint(PointHelper.PointToDrawingPoint(ptScreen));
    }

    public int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, NativeInteropDefinitions.SetWindowPosFlags flags)
    {
      return User32.SetWindowPos(hWnd, hWndInsertAfter, x, y, cx, cy, (uint)flags) ? 0 : Marshal.GetHRForLastWin32Error();
    }
  }

  public static class NativeInteropDefinitions
  {
    public const int WS_EX_LAYERED = 0x80000;

    public enum GetWindow_Cmd : uint { GW_HWNDPREV = 3 }

    [Flags]
    public enum SetWindowPosFlags : uint { SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40 }
  }

  public static class NativeInteropHelpers
  {
    const uint GA_ROOT = 2;

    public static IntPtr GetTopLevelWindowFromPoint(Point ptScreen, INativeInterop nativeInterop)
    {
      INativeInterop interop = NativeInterop.GetInstance(nativeInterop);
      return interop.GetAncestor(interop.WindowFromPoint(ptScreen), GA_ROOT);
    }

    public static Rect GetWindowRectEx(IntPtr hWnd, INativeInterop nativeInterop)
    {
      return NativeInterop.GetInstance(nativeInterop).GetWindowRect(hWnd);
    }

    public static void ForceWindowIntoForeground(IntPtr hWnd, INativeInterop nativeInterop)
    {
      NativeInterop.GetInstance(nativeInterop).SetForegroundWindow(hWnd);
    }

    public static List<int> GetChildWindows(IntPtr hWndParent)
    {
      var children = new List<int>();
      User32.EnumChildWindows(hWndParent, (hWnd, lParam) => { children.Add(hWnd.ToInt32()); return true; }, IntPtr.Zero);
      return children;
    }

    public static string GetClassNameWrapper(IntPtr hWnd)
    {
      var name = new System.Text.StringBuilder(256);
      User32.GetClassName(hWnd, name, name.Capacity);
      return name.ToString();
    }

    /// <summary>
    /// A window of this process that is not shown.
    /// </summary>
    public static bool IsSMARTInkHiddenWindow(IntPtr hWnd)
    {
      uint processId;
      INativeInterop interop = NativeInterop.GetInstance();
      interop.GetWindowThreadProcessId(hWnd, out processId);
      return processId == (uint)Process.GetCurrentProcess().Id && !interop.IsWindowVisible(hWnd);
    }
  }

  public static class PointHelper
  {
    public static System.Drawing.Point PointToDrawingPoint(Point pt) { return new System.Drawing.Point((int)pt.X, (int)pt.Y); }
    public static Point DrawingPointToPoint(System.Drawing.Point pt) { return new Point(pt.X, pt.Y); }
  }

  /// <summary>
  /// The screen's DPI over 96.
  /// </summary>
  public static class DPIUtils
  {
    static readonly Lazy<System.Drawing.SizeF> s_dpi = new Lazy<System.Drawing.SizeF>(() =>
    {
      using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
        return new System.Drawing.SizeF(g.DpiX / 96, g.DpiY / 96);
    });

    public static double DPIX { get { return s_dpi.Value.Width; } }
    public static double DPIY { get { return s_dpi.Value.Height; } }
  }

  public static class OSUtilities
  {
    public static bool IsWindowsXP()
    {
      OperatingSystem os = Environment.OSVersion;
      return os.Platform == PlatformID.Win32NT && os.Version.Major == 5;
    }
  }

  public enum LogLevel { INFO }

  public static class Logger
  {
    public static void Log(LogLevel level, string source, string format, params object[] args)
    {
      Trace.WriteLine(string.Format(format, args), level + " " + source);
    }

    public static void LogException(string source, Exception ex)
    {
      Trace.WriteLine(ex.ToString(), "ERROR " + source);
    }
  }

  /// <summary>
  /// A low-level mouse hook, installed while anyone listens, that reports each button press on the screen.
  /// </summary>
  public static class MouseHook
  {
    public delegate void GlobalMouseDownHandler(object sender, GlobalMouseEventArgs e);

    const int WH_MOUSE_LL = 14;
    static readonly User32.HookProc s_hookProc = HookCallback;
    static GlobalMouseDownHandler s_globalMouseDown;
    static IntPtr s_hook = IntPtr.Zero;

    public static event GlobalMouseDownHandler GlobalMouseDown
    {
      add
      {
        if (s_globalMouseDown == null)
          s_hook = User32.SetWindowsHookEx(WH_MOUSE_LL, s_hookProc, User32.GetModuleHandle(null), 0);
        s_globalMouseDown += value;
      }
      remove
      {
        s_globalMouseDown -= value;
        if (s_globalMouseDown == null && s_hook != IntPtr.Zero)
        {
          User32.UnhookWindowsHookEx(s_hook);
          s_hook = IntPtr.Zero;
        }
      }
    }

    static IntPtr HookCallback(int code, IntPtr wParam, IntPtr lParam)
    {
      int message = wParam.ToInt32();
      // WM_LBUTTONDOWN, WM_RBUTTONDOWN, WM_MBUTTONDOWN; lParam starts with the point on the screen
      if (code >= 0 && (message == 0x201 || message == 0x204 || message == 0x207) && s_globalMouseDown != null)
      {
        s_globalMouseDown(null, new GlobalMouseEventArgs(new Point(Marshal.ReadInt32(lParam), Marshal.ReadInt32(lParam, 4))));
      }
      return User32.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
    }
  }

  public class GlobalMouseEventArgs : EventArgs
  {
    public GlobalMouseEventArgs(Point mousePoint) { MousePoint = mousePoint; }
    public Point MousePoint { get; private set; }
  }

  static class User32
  {
    public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
    public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    public struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr hWnd, ref System.Drawing.Point pt);
    [DllImport("user32.dll")] public static extern bool ScreenToClient(IntPtr hWnd, ref System.Drawing.Point pt);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string className, string windowName);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool IsZoomed(IntPtr hWnd);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
    [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(System.Drawing.Point pt);
    [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc proc, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder name, int maxCount);
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] public static extern void mouse_event(uint flags, int dx, int dy, int data, IntPtr extraInfo);
    [DllImport("user32.dll")] public static extern IntPtr SetWindowsHookEx(int hookId, HookProc proc, IntPtr hMod, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hHook);
    [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hHook, int code, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string moduleName);
  }
}

namespace SMARTInkBase.SBSDK
{
  public enum InputType { Mouse, Fingers, Pen, Eraser, TouchForPen }

  public interface ISBSDKToolChanger
  {
    void SetSBSDKTool(InputType inputType, ToolType tool, int width = 0, Color color = default(Color), bool isHighlighter = false);
    void SetSBSDKToolEx(int boardNum, InputType inputType, ToolType tool, int width = 0, Color color = default(Color), bool isHighlighter = false);
  }

  /// <summary>
  /// A link in a chain of consumers of the board driver's events: each call is handed on to the next.
  /// </summary>
  public class SBSDKConsumer
  {
    protected SBSDKConsumer _nextInChain;

    public SBSDKConsumer(SBSDKConsumer nextConsumerInChain)
    {
      _nextInChain = nextConsumerInChain;
    }

    /// <summary>
    /// Whether the driver connection holds a window for this consumer.
    /// </summary>
    public bool IsRegistered { get; internal set; }

    public virtual void OnContactDown(int hWnd, int contactId, Point pt, Size size)
    {
      if (_nextInChain != null)
        _nextInChain.OnContactDown(hWnd, contactId, pt, size);
    }

    public virtual void WindowRegistrationUpdated(int hWnd, bool bWasAttached)
    {
      if (_nextInChain != null)
        _nextInChain.WindowRegistrationUpdated(hWnd, bWasAttached);
    }
  }

  /// <summary>
  /// The input type that the host reports for each HID pointer id.
  /// </summary>
  public class SBSDKContactTypeHelper
  {
    static readonly SBSDKContactTypeHelper s_instance = new SBSDKContactTypeHelper();
    readonly Dictionary<int, InputType> _inputTypes = new Dictionary<int, InputType>();

    public static SBSDKContactTypeHelper GetInstance() { return s_instance; }

    public void SetInputTypeForHIDDeviceId(int pointerId, InputType inputType) { _inputTypes[pointerId] = inputType; }

    /// <summary>
    /// A pointer that no HID device reported is the mouse.
    /// </summary>
    public InputType InputTypeForHIDDeviceId(int pointerId)
    {
      InputType inputType;
      return _inputTypes.TryGetValue(pointerId, out inputType) ? inputType : InputType.Mouse;
    }
  }

  [Flags]
  public enum SBSDKWindowContactProperties { None = 0, BlockMouse = 1, Sense = 2, Translate = 4 }

  public enum SBSDKWindowGestureProperties { AllTouches, Sense, Translate }
}

namespace SMARTInkBase.Tracker
{
  public enum ChildWindowStateChangeType { Added, Removed }

  /// <summary>
  /// Polls the child windows of each registered parent and reports the ones added or removed.
  /// </summary>
  public class ChildWindowMonitor
  {
    readonly Dictionary<int, Action<int, int, ChildWindowStateChangeType>> _callbacks = new Dictionary<int, Action<int, int, ChildWindowStateChangeType>>();
    readonly Dictionary<int, List<int>> _children = new Dictionary<int, List<int>>();
    readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

    public ChildWindowMonitor()
    {
      _timer.Tick += (sender, e) => Poll();
    }

    public List<int> RegisterWindowToMonitor(int hWndParent, Action<int, int, ChildWindowStateChangeType> callback)
    {
      _callbacks[hWndParent] = callback;
      _children[hWndParent] = GetCurrentChildWindowList(hWndParent);
      _timer.Start();
      return _children[hWndParent];
    }

    public List<int> GetCurrentChildWindowList(int hWndParent)
    {
      return NativeInteropHelpers.GetChildWindows(new IntPtr(hWndParent));
    }

    public void UnregisterWindow(int hWndParent)
    {
      _callbacks.Remove(hWndParent);
      _children.Remove(hWndParent);
    }

    public void Shutdown()
    {
      _timer.Stop();
      _callbacks.Clear();
      _children.Clear();
    }

    void Poll()
    {
      foreach (var entry in _callbacks.ToList())
      {
        List<int> before = _children[entry.Key];
        List<int> now = GetCurrentChildWindowList(entry.Key);
        _children[entry.Key] = now;
        foreach (int hWnd in now.Except(before))
          entry.Value(entry.Key, hWnd, ChildWindowStateChangeType.Added);
        foreach (int hWnd in before.Except(now))
          entry.Value(entry.Key, hWnd, ChildWindowStateChangeType.Removed);
      }
    }
  }

  public class WindowMonitor
  {
    static readonly WindowMonitor s_instance = new WindowMonitor();

    public static WindowMonitor GetInstance() { return s_instance; }

    public Rect GetWindowRect(IntPtr hWnd) { return NativeInteropHelpers.GetWindowRectEx(hWnd, null); }

    /// <summary>
    /// Hands the foreground to the window that has it again, so that it is active once a window above it goes.
    /// </summary>
    public void ResendForegroundWindow()
    {
      INativeInterop interop = NativeInterop.GetInstance();
      interop.SetForegroundWindow(interop.GetForegroundWindow());
    }
  }
}

namespace SMARTInkBase.Configuration
{
  /// <summary>
  /// The monitors (screen rectangles, in pixels) that the host says are in Notebook's transparent mode.
  /// </summary>
  public class TransparentNBMonitorInfo
  {
    static readonly TransparentNBMonitorInfo s_instance = new TransparentNBMonitorInfo();

    public static TransparentNBMonitorInfo GetInstance() { return s_instance; }

    public List<Rect> Monitors { get; } = new List<Rect>();

    public bool IsInNBTransparentMonitors(IntPtr hWnd, INativeInterop nativeInterop)
    {
      Rect windowRect = NativeInteropHelpers.GetWindowRectEx(hWnd, nativeInterop);
      return Monitors.Any(m => m.IntersectsWith(windowRect));
    }
  }
}

namespace SMARTInkBase.Logging
{
}
