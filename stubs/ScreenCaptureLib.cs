// Stand-in for SMART's ScreenCaptureLib assembly: copies a rectangle of the screen to the clipboard, telling
// listeners before and after.
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using SMARTInkSBSDKConnector;

namespace ScreenCaptureLib
{
  /// <summary>
  /// CaptureRectangle raises Starting, waits 100 ms, copies the screen rectangle to the clipboard
  /// as a PNG-decoded image, then raises Inactive from a finally block, so listeners get it even
  /// when copying throws.
  /// </summary>
  public enum ScreenCaptureState { Starting, Inactive }

  public enum CaptureTarget { Clipboard }

  public class ScreenCaptureStateEventArgs : EventArgs
  {
    public ScreenCaptureStateEventArgs(ScreenCaptureState captureState) { CaptureState = captureState; }
    public ScreenCaptureState CaptureState { get; private set; }
  }

  public static class ScreenCapture
  {
    public static event EventHandler<ScreenCaptureStateEventArgs> ScreenCaptureStateChanged;

    /// <summary>
    /// Copies the rectangle (screen pixels) to the target.
    /// </summary>
    public static async Task CaptureRectangle(Rect rectScreen, SBSDKConnector connector, CaptureTarget target, object state)
    {
      RaiseStateChanged(ScreenCaptureState.Starting);
      try
      {
        // let the listeners redraw before the screen is read
        await Task.Delay(100);
        Clipboard.SetImage(CopyScreen(rectScreen));
      }
      finally
      {
        RaiseStateChanged(ScreenCaptureState.Inactive);
      }
    }

    internal static BitmapSource CopyScreen(Rect rectScreen)
    {
      using (var bitmap = new System.Drawing.Bitmap((int)rectScreen.Width, (int)rectScreen.Height))
      {
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
          graphics.CopyFromScreen((int)rectScreen.X, (int)rectScreen.Y, 0, 0, bitmap.Size);
        var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
      }
    }

    static void RaiseStateChanged(ScreenCaptureState state)
    {
      if (ScreenCaptureStateChanged != null)
        ScreenCaptureStateChanged(null, new ScreenCaptureStateEventArgs(state));
    }
  }
}
