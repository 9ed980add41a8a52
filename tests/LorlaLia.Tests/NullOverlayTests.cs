/*
 * Checks that NullOverlay's list decides which processes get a NullOverlay. CreateOverlay gives
 * null for an unlisted process and a NullOverlay once that process is added, and a second add of
 * the same process is refused. Reinitialize reloads the list from the file at ListFilePath. Each
 * test instance points that path into its own temporary folder and restores the real path
 * afterwards.
 */
using System;
using System.IO;
using LorlaLia;
using SMARTInkBase;
using Xunit;

namespace LorlaLia.Tests
{
  public class NullOverlayTests : IDisposable
  {
    class TestProcessInfo : IProcessInfo
    {
      public TestProcessInfo(string name) { ProcessName = name; }
      public IntPtr HWND { get { return new IntPtr(1); } }
      public string ClassName { get { return "Notepad"; } }
      public string ProcessName { get; private set; }
      public int ProcessId { get { return 1; } }
      /// <summary>
      /// The list file stores this name, as the lines read back at the end of the test show.
      /// </summary>
      public string GetProcessRegistryName() { return ProcessName + ".exe"; }
    }

    readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Read before the constructor replaces the path, so Dispose can put it back.
    /// </summary>
    readonly string _realListFilePath = NullOverlay.ListFilePath;

    public NullOverlayTests()
    {
      NullOverlay.ListFilePath = Path.Combine(_folder, "NullOverlayList.txt");
      NullOverlay.Reinitialize();
    }

    public void Dispose()
    {
      NullOverlay.ListFilePath = _realListFilePath;
      Directory.Delete(_folder, true);
    }

    [Fact]
    public void AProcessAddedToTheListGetsTheNullOverlayFromThenOn()
    {
      var prototype = new NullOverlay();
      Assert.Null(prototype.CreateOverlay(null, new TestProcessInfo("notepad"), null));

      Assert.True(NullOverlay.UserAddProcessToNullOverlayList(new TestProcessInfo("notepad"), false));
      Assert.IsType<NullOverlay>(prototype.CreateOverlay(null, new TestProcessInfo("notepad"), null));
      Assert.Null(prototype.CreateOverlay(null, new TestProcessInfo("mspaint"), null));
      Assert.False(NullOverlay.UserAddProcessToNullOverlayList(new TestProcessInfo("notepad"), false));

      NullOverlay.Reinitialize();
      Assert.NotNull(prototype.CreateOverlay(null, new TestProcessInfo("notepad"), null));

      Assert.True(NullOverlay.UserAddProcessToNullOverlayList(new TestProcessInfo("mspaint"), true));
      Assert.True(NullOverlay.UserAddProcessToNullOverlayList(new TestProcessInfo("wordpad"), false));
      // The true flag kept mspaint out of the file, while both false adds were written in the
      // order they were made.
      Assert.Equal(new[] { "notepad.exe", "wordpad.exe" }, File.ReadAllLines(NullOverlay.ListFilePath));
      NullOverlay.Reinitialize();
      Assert.NotNull(prototype.CreateOverlay(null, new TestProcessInfo("mspaint"), null));
    }
  }
}
