using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SMARTInkBase;
using SMARTInkSDK;
using SMARTInkWindowTracker;
using System.Windows;

namespace LorlaLia
{
  /// <summary>
  /// The overlay for an application on which the user turned ink off: it shows nothing, so that no ink layer
  /// covers that application from then on
  /// </summary>
  public class NullOverlay : IOverlay
  {
    static List<string> _processRegistryNames;
    static List<string> _sessionOnlyNames = new List<string>();
    private bool _closed = false;
    const string identifier = "SMARTNullOverlay";
    const double version = 1.0;

    /// <summary>
    /// The user's list: one process registry name a line
    /// </summary>
    internal static string ListFilePath = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorlaLia", "NullOverlayList.txt");

    /// <summary>
    /// Adds the process to the user's list, and saves the list unless only this session should keep it
    /// </summary>
    /// <returns>true when the list changed</returns>
    public static bool UserAddProcessToNullOverlayList(IProcessInfo processInfo, bool sessionOnly)
    {
      string name = processInfo.GetProcessRegistryName();
      // Reading the property loads the list on first use, so the field is set by the time the name
      // is added below. A name already listed changes nothing and writes no file.
      if (ProcessRegistryNames.Contains(name))
        return false;

      _processRegistryNames.Add(name);
      if (sessionOnly)
        _sessionOnlyNames.Add(name);
      else
      {
        Directory.CreateDirectory(Path.GetDirectoryName(ListFilePath));
        // Only the names meant to outlast the session are written, and the file is rewritten whole
        // each time.
        File.WriteAllLines(ListFilePath, _processRegistryNames.Except(_sessionOnlyNames));
      }
      return true;
    }

    /// <summary>
    /// Reads the user's list again; the names added for this session only stay
    /// </summary>
    public static void Reinitialize()
    {
      // With no file yet, the list starts empty. The session-only names are added back so that a
      // reload keeps them.
      _processRegistryNames = (File.Exists(ListFilePath) ? File.ReadAllLines(ListFilePath) : new string[0]).Concat(_sessionOnlyNames).ToList();
    }

    static List<string> ProcessRegistryNames
    {
      get
      {
        if (_processRegistryNames == null)
          Reinitialize();
        return _processRegistryNames;
      }
    }

    public OverlayInfo GetOverlayInfo()
    {
      return new OverlayInfo(identifier, version);
    }

    public IOverlay CreateOverlay(IOverlayHelper helper, IProcessInfo processInfo, IWindowTracker windowTracker)
    {
      if (ProcessRegistryNames.Contains(processInfo.GetProcessRegistryName()))
      {
        return new NullOverlay();
      }
      return null;
    }

    public void Close()
    {
      // This overlay has no window to tear down, so closing only sets IsClosed.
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
