// Stand-in for SMART's SpotlightLib assembly: a spotlight and a magnifier, each a plain window over the target
// rectangle that follows the pointer and closes on a right click or a key.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SMARTInkBase;
using SMARTInkSBSDKConnector;
using ScreenCaptureLib;

namespace SpotlightLib
{
  public abstract class TargetWindow : Window
  {
    protected const double LensRadius = 120;

    protected TargetWindow(Rect targetRectScreen)
    {
      WindowStyle = WindowStyle.None;
      AllowsTransparency = true;
      Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
      Topmost = true;
      ShowInTaskbar = false;
      Left = targetRectScreen.Left / DPIUtils.DPIX;
      Top = targetRectScreen.Top / DPIUtils.DPIY;
      Width = targetRectScreen.Width / DPIUtils.DPIX;
      Height = targetRectScreen.Height / DPIUtils.DPIY;
      MouseMove += (sender, e) => PointerMoved(e.GetPosition(this));
      MouseRightButtonUp += (sender, e) => Close();
      KeyDown += (sender, e) => Close();
    }

    protected abstract void PointerMoved(Point pt);
  }

  /// <summary>
  /// Darkens the target rectangle but for a circle around the pointer, ringed in the pen's colour.
  /// </summary>
  public class SpotlightWindow : TargetWindow
  {
    readonly EllipseGeometry _spot;

    public SpotlightWindow(int displayNum, Rect targetRectScreen, SBSDKConnector connector, Color penColor)
      : base(targetRectScreen)
    {
      _spot = new EllipseGeometry(new Point(Width / 2, Height / 2), LensRadius, LensRadius);
      Content = new Path
      {
        Fill = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
        Stroke = new SolidColorBrush(penColor),
        StrokeThickness = 4,
        Data = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, Width, Height)), _spot)
      };
    }

    protected override void PointerMoved(Point pt)
    {
      _spot.Center = pt;
    }
  }

  /// <summary>
  /// Shows the target rectangle, as it was when the magnifier opened, twice as large in a lens around the pointer.
  /// </summary>
  public class MagnifyWindow : TargetWindow
  {
    readonly ImageBrush _image;
    readonly Ellipse _lens;

    public MagnifyWindow(int displayNum, Rect targetRectScreen, SBSDKConnector connector, Color penColor)
      : base(targetRectScreen)
    {
      _image = new ImageBrush(ScreenCapture.CopyScreen(targetRectScreen)) { ViewboxUnits = BrushMappingMode.Absolute };
      _lens = new Ellipse { Width = 2 * LensRadius, Height = 2 * LensRadius, Fill = _image, Stroke = new SolidColorBrush(penColor), StrokeThickness = 4 };
      var canvas = new Canvas();
      canvas.Children.Add(_lens);
      Content = canvas;
      PointerMoved(new Point(Width / 2, Height / 2));
    }

    protected override void PointerMoved(Point pt)
    {
      Canvas.SetLeft(_lens, pt.X - LensRadius);
      Canvas.SetTop(_lens, pt.Y - LensRadius);
      _image.Viewbox = new Rect(pt.X * DPIUtils.DPIX - LensRadius / 2, pt.Y * DPIUtils.DPIY - LensRadius / 2, LensRadius, LensRadius);
    }
  }
}
