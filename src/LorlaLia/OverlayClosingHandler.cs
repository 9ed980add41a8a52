using System;
namespace LorlaLia
{
    /// <summary>
    /// Handler to announce to Shell that overlay is closing. Close confirmation provided as Overlay
    /// doesn't save annotations. User should be given chance to save annotations.
    /// </summary>
    public delegate void OverlayClosingHandler(Object sender, EventArgs e);
}
