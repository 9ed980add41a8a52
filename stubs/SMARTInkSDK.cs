// Stand-in for SMART's SMARTInkSDK assembly: the options that the shell configures an overlay with.
using System;

namespace SMARTInkSDK
{
  [Flags]
  public enum OverlayOptions { ReportGestures = 1, ReportWindowTouches = 2, EnableMouse = 4 }
}
