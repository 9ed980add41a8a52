// Stand-in for SMART's SMARTInkAcetateLayer assembly (and .Events): the acetate, a transparent WPF window over the
// application's window. It holds and shows ink on WPF's own InkCanvas, draws with the tool that its tool source
// gives for the pointer, and raises the overlay's events from what the user does on it and on its context menu.
// No handwriting engine here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using SMARTInkAcetateLayer.Events;
using SMARTInkBase;
using SMARTInkBase.SBSDK;
using SMARTInkSBSDKConnector.SettingsClasses;
using SMARTInkSDK;

namespace SMARTInkAcetateLayer
{
  /// <summary>
  /// A stroke of the acetate, with its id and its group (0 for a stroke that was handed in).
  /// </summary>
  public class InkBase : Stroke
  {
    public InkBase(StylusPointCollection points, DrawingAttributes attributes, int id, int groupId)
      : base(points, attributes)
    {
      Id = id;
      GroupId = groupId;
    }

    public int Id { get; private set; }
    public int GroupId { get; private set; }
  }

  public class InkPoint
  {
    public InkPoint(double x, double y)
    {
      X = x;
      Y = y;
    }

    public double X { get; private set; }
    public double Y { get; private set; }
  }

  public class DefaultOverlayWindow : Window
  {
    const int MousePointerId = -5;
    static readonly Brush TakesInput = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));

    readonly IToolSource _toolSource;
    readonly BoardInfo _boardInfo;
    readonly InkCanvas _canvas = new InkCanvas { Background = Brushes.Transparent, EditingMode = InkCanvasEditingMode.None };
    readonly ContextMenu _menu = new ContextMenu();
    OverlayOptions _options;
    OverlayMode _mode;
    MouseInteractionState _interaction;
    bool _pointFiltering;
    bool _forceGrouping;
    int _lastStrokeId;
    int _groupId = 1;

    /// <param name="isModernApp">A modern app's window sits above the desktop's windows, so the acetate is topmost.</param>
    public DefaultOverlayWindow(IToolSource toolSource, ISBSDKToolChanger toolChanger, BoardInfo boardInfo, bool unusedFlag, bool isModernApp, bool unusedFlag2)
    {
      _toolSource = toolSource;
      _boardInfo = boardInfo;
      EventConsumer = new SBSDKConsumer(null);
      WindowStyle = WindowStyle.None;
      AllowsTransparency = true;
      Background = Brushes.Transparent;
      ShowInTaskbar = false;
      ShowActivated = false;
      ResizeMode = ResizeMode.NoResize;
      Topmost = isModernApp;
      Content = _canvas;
      _canvas.ContextMenu = _menu;
      _canvas.StrokeCollected += Canvas_StrokeCollected;
      _canvas.Gesture += Canvas_Gesture;
      PreviewMouseDown += (sender, e) => { if (e.StylusDevice == null) UseToolOf(MousePointerId); };
      PreviewStylusDown += (sender, e) => UseToolOf(e.StylusDevice.Id);
      AddMenuItem("Turn off ink for this app", () => RaiseTurnOffInk(true));
      AddMenuItem("Close ink layer", () => RaiseTurnOffInk(false));
      AddMenuItem("Capture window", () => { if (WindowCaptureTriggered != null) WindowCaptureTriggered(this, EventArgs.Empty); });
      AddMenuItem("Spotlight", () => RaiseSpotlightMagnifier(true));
      AddMenuItem("Magnifier", () => RaiseSpotlightMagnifier(false));
    }

    public event GestureHandler Gesture;
    public event GroupCompleteIdHandler Group;
    public event StrokeHandler Stroke;
    public event TurnOffInkRequestHandler TurnOffInkRequested;
    public event EventHandler WindowCaptureTriggered;
    public event EventHandler<SpotlightMagnifierTriggeredEventArgs> SpotlightMagnifierTriggered;

    /// <summary>
    /// The last consumer of the overlay's chain; the acetate takes its ink through WPF.
    /// </summary>
    public SBSDKConsumer EventConsumer { get; private set; }
    public IntPtr DefaultOverlayHandle { get { return new WindowInteropHelper(this).EnsureHandle(); } }
    public bool ShouldShow { get { return !TemporarilyHide && !DisabledByProcess && !TransparentNB && _mode != OverlayMode.Disabled; } }
    public bool OverlayClosing { get; set; }
    public bool TemporarilyHide { get; set; }
    public bool TransparentNB { get; set; }
    public bool DisabledByProcess { get; set; }
    public bool EnableFlicks { get { return Stylus.GetIsFlicksEnabled(this); } set { Stylus.SetIsFlicksEnabled(this, value); } }
    public string OverlayAppName { get { return Title; } set { Title = value; } }

    /// <summary>
    /// Off: the acetate takes the input and inks. Otherwise input falls through to the application but for the ink.
    /// </summary>
    public MouseInteractionState MouseInteractionST
    {
      get { return _interaction; }
      set
      {
        _interaction = value;
        _canvas.Background = value == MouseInteractionState.Off ? TakesInput : Brushes.Transparent;
      }
    }

    /// <summary>
    /// The marker is only carried: this acetate takes touch through WPF.
    /// </summary>
    public void SetTouchMonitor(ITouchMonitor touchMonitor)
    {
    }

    public void Configure(OverlayOptions options)
    {
      _options = options;
    }

    public void SetOverlayMode(OverlayMode mode)
    {
      _mode = mode;
      if (IsLoaded)
        Visibility = ShouldShow ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// The acetate's toolbar is its context menu.
    /// </summary>
    public void SetToolbarSize(ToolbarSize toolbarSize, int scaledDocumentSize)
    {
      _menu.FontSize = SystemFonts.MessageFontSize * toolbarSize.Scale;
    }

    public void CaptureStarting()
    {
      _menu.IsOpen = false;
      ContextMenuService.SetIsEnabled(_canvas, false);
    }

    public void CaptureEnded()
    {
      ContextMenuService.SetIsEnabled(_canvas, true);
    }

    /// <summary>
    /// No handwriting engine here: no text.
    /// </summary>
    public string GetTextForStrokes(List<int> strokeIds)
    {
      return null;
    }

    public void RemoveStrokes(List<int> strokeIds)
    {
      _canvas.Strokes.Remove(new StrokeCollection(InkStrokes.Where(s => strokeIds.Contains(s.Id))));
    }

    /// <summary>
    /// Adds a stroke through the matrix; WPF ink has no dashes, so the stroke is solid.
    /// </summary>
    public void AddStroke(Color color, double penWidth, bool isCalligraphic, bool isHighlighter, IEnumerable<InkPoint> inkPoints, Matrix matrix, DoubleCollection dashArray)
    {
      var points = new StylusPointCollection(inkPoints.Select(p => matrix.Transform(new Point(p.X, p.Y))));
      _canvas.Strokes.Add(new InkBase(points, Attributes(color, penWidth, isCalligraphic, isHighlighter), ++_lastStrokeId, 0));
    }

    public List<int> GetAllStrokeIds()
    {
      return InkStrokes.Select(s => s.Id).ToList();
    }

    public InkBase GetStroke(int strokeId)
    {
      return InkStrokes.FirstOrDefault(s => s.Id == strokeId);
    }

    public int GetGroupForStroke(InkBase stroke)
    {
      return stroke.GroupId;
    }

    /// <summary>
    /// A press away from the acetate closes its menu.
    /// </summary>
    public void GlobalMouseDown(Point ptScreen, bool fromMouseHook, bool isSMARTInkToolbarClick = false)
    {
      if (_menu.IsOpen && !isSMARTInkToolbarClick && !ScreenRect.Contains(ptScreen))
        _menu.IsOpen = false;
    }

    public void SetWindowPosition(int left, int top, int width, int height, bool parentMaximized)
    {
      Left = left;
      Top = top;
      Width = width;
      Height = height;
    }

    /// <summary>
    /// The size in pixels for a window of that size: the acetate's own where a viewport made it smaller.
    /// </summary>
    public Size GetOverrideSize(double width, double height)
    {
      if (double.IsNaN(Width))
        return new Size(width, height);
      return new Size(Math.Min(width, Width * DPIUtils.DPIX), Math.Min(height, Height * DPIUtils.DPIY));
    }

    /// <summary>
    /// While grouping is forced, the strokes drawn go into one group, completed when forcing ends.
    /// </summary>
    public void ForceGrouping(bool forceGrouping)
    {
      if (_forceGrouping && !forceGrouping)
        CompleteGroup();
      _forceGrouping = forceGrouping;
    }

    public void SetPointFilteringEnabled(bool enabled)
    {
      _pointFiltering = enabled;
      _canvas.DefaultDrawingAttributes.FitToCurve = enabled;
    }

    public void ClearAll()
    {
      _canvas.Strokes.Clear();
    }

    public bool HasVisibleInk()
    {
      return IsVisible && _canvas.Strokes.Count > 0;
    }

    public bool IsContextMenuShown()
    {
      return _menu.IsOpen;
    }

    IEnumerable<InkBase> InkStrokes { get { return _canvas.Strokes.OfType<InkBase>(); } }

    Rect ScreenRect { get { return new Rect(Left * DPIUtils.DPIX, Top * DPIUtils.DPIY, ActualWidth * DPIUtils.DPIX, ActualHeight * DPIUtils.DPIY); } }

    static DrawingAttributes Attributes(Color color, double width, bool isCalligraphic, bool isHighlighter)
    {
      width = Math.Max(1, width);
      return new DrawingAttributes { Color = color, Width = width, Height = width, IsHighlighter = isHighlighter, StylusTip = isCalligraphic ? StylusTip.Rectangle : StylusTip.Ellipse };
    }

    void UseToolOf(int pointerId)
    {
      InkTool tool = _toolSource.GetToolForPointerId(pointerId);
      if (_interaction != MouseInteractionState.Off || tool == null || tool.ToolType == ToolType.Selection)
      {
        _canvas.EditingMode = InkCanvasEditingMode.None;
      }
      else if (tool.ToolType == ToolType.Eraser)
      {
        _canvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
      }
      else
      {
        _canvas.EditingMode = (_options & OverlayOptions.ReportGestures) != 0 ? InkCanvasEditingMode.InkAndGesture : InkCanvasEditingMode.Ink;
        DrawingAttributes attributes = Attributes(tool.Color, tool.Width, tool.IsCalligraphic, tool.ToolType == ToolType.Highlight);
        attributes.FitToCurve = _pointFiltering;
        _canvas.DefaultDrawingAttributes = attributes;
      }
    }

    void Canvas_StrokeCollected(object sender, InkCanvasStrokeCollectedEventArgs e)
    {
      var ink = new InkBase(e.Stroke.StylusPoints.Clone(), e.Stroke.DrawingAttributes.Clone(), ++_lastStrokeId, _groupId);
      _canvas.Strokes.Replace(e.Stroke, new StrokeCollection { ink });
      if (Stroke != null)
        Stroke(this, new StrokeEventArgs(ink));
      if (!_forceGrouping)
        CompleteGroup();
    }

    void Canvas_Gesture(object sender, InkCanvasGestureEventArgs e)
    {
      ApplicationGesture gesture = e.GetGestureRecognitionResults()[0].ApplicationGesture;
      if (gesture != ApplicationGesture.NoGesture && Gesture != null)
        Gesture(this, new GestureEventArgs(gesture));
      // the stroke stays ink
      e.Cancel = true;
    }

    void CompleteGroup()
    {
      if (Group != null)
        Group(this, new GroupIDCompletedEventArgs(_groupId));
      _groupId++;
    }

    void AddMenuItem(string header, Action action)
    {
      var item = new MenuItem { Header = header };
      item.Click += (sender, e) => action();
      _menu.Items.Add(item);
    }

    void RaiseTurnOffInk(bool isTrue)
    {
      if (TurnOffInkRequested != null)
        TurnOffInkRequested(this, new TurnOffInkRequestEventArgs(isTrue));
    }

    void RaiseSpotlightMagnifier(bool isSpotlight)
    {
      if (SpotlightMagnifierTriggered == null)
        return;
      Rect rect = ScreenRect;
      List<int> boards = _boardInfo.WindowLocation(rect);
      SpotlightMagnifierTriggered(this, new SpotlightMagnifierTriggeredEventArgs(isSpotlight, boards.Count > 0 ? boards[0] : 0, rect, _canvas.DefaultDrawingAttributes.Color));
    }
  }
}

namespace SMARTInkAcetateLayer.Events
{
  public delegate void GroupCompleteIdHandler(object sender, GroupIDCompletedEventArgs e);
  public delegate void GestureHandler(object sender, GestureEventArgs e);
  public delegate void StrokeHandler(object sender, StrokeEventArgs e);
  public delegate void TurnOffInkRequestHandler(object sender, TurnOffInkRequestEventArgs e);

  public class GroupIDCompletedEventArgs : EventArgs
  {
    public GroupIDCompletedEventArgs(int groupId) { GroupId = groupId; }
    public int GroupId { get; private set; }
  }

  public class GestureEventArgs : EventArgs
  {
    public GestureEventArgs(ApplicationGesture gesture) { Gesture = gesture; }
    public ApplicationGesture Gesture { get; private set; }
  }

  public class StrokeEventArgs : EventArgs
  {
    public StrokeEventArgs(InkBase stroke) { Stroke = stroke; }
    public InkBase Stroke { get; private set; }
  }

  public class TurnOffInkRequestEventArgs : EventArgs
  {
    public TurnOffInkRequestEventArgs(bool isTrue) { IsTrue = isTrue; }
    public bool IsTrue { get; private set; }
  }

  public class SpotlightMagnifierTriggeredEventArgs : EventArgs
  {
    public SpotlightMagnifierTriggeredEventArgs(bool isSpotlight, int displayNum, Rect targetRectScreen, Color penColor)
    {
      IsSpotlight = isSpotlight;
      DisplayNum = displayNum;
      TargetRectScreen = targetRectScreen;
      PenColor = penColor;
    }

    public bool IsSpotlight { get; private set; }
    public int DisplayNum { get; private set; }
    public Rect TargetRectScreen { get; private set; }
    public Color PenColor { get; private set; }
  }

  public class VisibleInkStateChangedEventArgs : EventArgs
  {
  }
}
