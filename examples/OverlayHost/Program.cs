// Stands in for the SMART Ink shell, which loads the overlays as a plug-in: it keeps one prototype of each
// overlay, asks them in turn for the main window of the process named on the command line, and runs the WPF
// application until that overlay closes. It feeds the stand-ins the board and the HID pointer types. Windows only.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LorlaLia;
using SMARTInkBase;
using SMARTInkBase.SBSDK;
using SMARTInkSBSDKConnector;
using SMARTInkSBSDKConnector.Events;
using SMARTInkSDK;
using SMARTInkWindowTracker;

using InputType = SMARTInkBase.SBSDK.InputType;

namespace OverlayHost
{
  /// <summary>
  /// The helper the shell hands to the overlays: tools, the board driver's connection, and the overlays it made.
  /// </summary>
  class OverlayHelper : IOverlayHelper
  {
    const int MousePointerId = -5;

    readonly IOverlay[] _prototypes;
    readonly IWindowTracker _windowTracker;
    readonly Application _application;
    readonly Dictionary<IOverlay, int> _processIdOfOverlay = new Dictionary<IOverlay, int>();
    readonly Dictionary<Tuple<int, InputType>, ToolChangedExEventArgs> _tools = new Dictionary<Tuple<int, InputType>, ToolChangedExEventArgs>();
    readonly SBSDKConnector _connector = new SBSDKConnector();
    readonly PrivilegedAccessClient _privilegedAccessClient = new PrivilegedAccessClient();

    public OverlayHelper(IOverlay[] prototypes, IWindowTracker windowTracker, Application application)
    {
      _prototypes = prototypes;
      _windowTracker = windowTracker;
      _application = application;
    }

    public event ToolChangedExHandler OnToolChange;

    /// <summary>
    /// The boards are reported once, at the start, so their number doesn't change.
    /// </summary>
    public event BoardNumberChangeHandler BoardNumberChanged { add { } remove { } }

    /// <summary>
    /// The first prototype that serves the window makes its overlay, which is configured and shown.
    /// </summary>
    public IOverlay CreateOverlay(IProcessInfo processInfo)
    {
      foreach (IOverlay prototype in _prototypes)
      {
        IOverlay overlay = prototype.CreateOverlay(this, processInfo, _windowTracker);
        if (overlay == null)
          continue;

        Console.WriteLine("{0} serves {1}", overlay.GetOverlayInfo().Identifier, processInfo.ProcessName);
        _processIdOfOverlay[overlay] = processInfo.ProcessId;
        var defaultOverlay = overlay as SMARTDefaultOverlay;
        if (defaultOverlay != null)
          defaultOverlay.Closing += (sender, e) => { if (_processIdOfOverlay.Remove(defaultOverlay)) _application.Shutdown(); };
        overlay.Configure(OverlayOptions.ReportGestures);
        overlay.Show();
        return overlay;
      }
      return null;
    }

    public void RemoveOverlaysByRequest(ProcessInfo processInfo)
    {
      foreach (IOverlay overlay in _processIdOfOverlay.Where(o => o.Value == processInfo.ProcessId).Select(o => o.Key).ToList())
      {
        _processIdOfOverlay.Remove(overlay);
        overlay.Close();
      }
      CreateOverlay(processInfo);
    }

    public void SetSBSDKTool(InputType inputType, ToolType tool, int width, Color color, bool isHighlighter)
    {
      RecordTool(0, inputType == InputType.Mouse ? MousePointerId : 0, inputType, tool, width, color, isHighlighter);
    }

    /// <summary>
    /// A board's tool is that of its pointer, whose id is the board's number.
    /// </summary>
    public void SetSBSDKToolEx(int boardNum, InputType inputType, ToolType tool, int width, Color color, bool isHighlighter)
    {
      RecordTool(boardNum, boardNum, inputType, tool, width, color, isHighlighter);
    }

    public InkTool GetToolForPointerId(int pointerId)
    {
      ToolChangedExEventArgs recorded = LatestTool(pointerId);
      return recorded == null ? null : recorded.Tool;
    }

    public int GetBoardIdFromPointerId(int pointerId)
    {
      ToolChangedExEventArgs recorded = LatestTool(pointerId);
      return recorded == null ? 0 : recorded.BoardId;
    }

    public PrivilegedAccessClient GetPrivilegedAccessClient() { return _privilegedAccessClient; }

    public SBSDKConnector GetSBSDKConnector() { return _connector; }

    /// <summary>
    /// No board driver here asks for calligraphic ink.
    /// </summary>
    public bool GetBoardDriversCalligraphicInkSetting() { return false; }

    public void HIDOrMouseContactDown(int boardId, int pointerId, IntPtr hWnd, Point ptScreen) { _connector.ContactDown(boardId, pointerId, hWnd.ToInt32(), ptScreen); }

    /// <summary>
    /// No pen here has a brush pattern.
    /// </summary>
    public BrushPattern.BrushPatternMap GetBrushPatternMap(int pointerId) { return null; }

    void RecordTool(int boardId, int pointerId, InputType inputType, ToolType tool, int width, Color color, bool isHighlighter)
    {
      InkTool inkTool = InkTool.FromProperties(tool == ToolType.Ink && isHighlighter ? ToolType.Highlight : tool, width, color, GetBoardDriversCalligraphicInkSetting());
      var change = new ToolChangedExEventArgs(boardId, pointerId, inkTool);
      _tools[Tuple.Create(pointerId, inputType)] = change;
      if (OnToolChange != null)
        OnToolChange(this, change);
    }

    ToolChangedExEventArgs LatestTool(int pointerId)
    {
      return _tools.Where(t => t.Key.Item1 == pointerId).Select(t => t.Value).OrderByDescending(t => t.Tool.CreationTimestamp).FirstOrDefault();
    }
  }

  /// <summary>
  /// Asks each attached window data, ten times a second, to update its overlay's bounds and z-order.
  /// </summary>
  class WindowTracker : IWindowTracker
  {
    readonly List<IWindowData> _windows = new List<IWindowData>();
    readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

    public WindowTracker()
    {
      _timer.Tick += (sender, e) => { foreach (IWindowData windowData in _windows.ToList()) windowData.UpdateOverlayBoundsAndZOrder(false); };
      _timer.Start();
    }

    public void AttachWindow(IWindowData windowData) { _windows.Add(windowData); }

    public void DetachWindow(IWindowData windowData) { _windows.Remove(windowData); }
  }

  static class Program
  {
    [STAThread]
    static int Main(string[] args)
    {
      var application = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

      BoardInfo.GetInstance().AddBoard(1, new Rect(0, 0, SystemParameters.PrimaryScreenWidth * DPIUtils.DPIX, SystemParameters.PrimaryScreenHeight * DPIUtils.DPIY), true, false);
      foreach (TabletDevice tablet in Tablet.TabletDevices)
      {
        foreach (StylusDevice stylus in tablet.StylusDevices)
          SBSDKContactTypeHelper.GetInstance().SetInputTypeForHIDDeviceId(stylus.Id, tablet.Type == TabletDeviceType.Touch ? InputType.Fingers : InputType.Pen);
      }

      // in the shell's order: the default overlay serves any window, so it comes last
      var prototypes = new IOverlay[] { new NullOverlay(), new ApplicationFrameHostOverlay(), new GoogleEarthOverlay(), new LyncWBOverlay(), new SMARTDefaultOverlay() };

      string processName = args.Length > 0 ? args[0] : "";
      Process process = Process.GetProcessesByName(processName).FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
      if (process == null)
      {
        Console.Error.WriteLine("No process named \"{0}\" has a window. Usage: OverlayHost <process name>", processName);
        return 1;
      }

      var helper = new OverlayHelper(prototypes, new WindowTracker(), application);
      var toolChanger = helper.CreateOverlay(new ProcessInfo(process.MainWindowHandle)) as ISBSDKToolChanger;
      if (toolChanger != null)
      {
        // once the acetate has loaded, as loading sets its interaction from the board's tool
        application.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,
          new Action(() => toolChanger.SetSBSDKTool(InputType.Mouse, ToolType.Ink, 3, Colors.Red)));
      }
      application.Run();
      return 0;
    }
  }
}
