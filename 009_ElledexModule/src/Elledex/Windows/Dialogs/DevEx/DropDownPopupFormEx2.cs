using System;
using System.Drawing;
using System.Windows.Forms;

namespace Elledex.Windows.Dialogs.DevEx;

/// <summary>
/// Drop-down form of a lookup editor that can be fitted to its content on demand, inside the
/// working area of the screen it opens on.
/// </summary>
public class DropDownPopupFormEx2 : Form
{
    /// <summary>
    /// Lays the form out now and sizes it to its content (never smaller than its minimum size,
    /// never larger than the working area of its screen).
    /// </summary>
    public void ResizeFormToReleasNow()
    {
        if (IsDisposed) return;
        PerformLayout();
        var working = Screen.FromControl(this).WorkingArea;
        var preferred = GetPreferredSize(working.Size);
        var width = Math.Min(Math.Max(preferred.Width, MinimumSize.Width), working.Width);
        var height = Math.Min(Math.Max(preferred.Height, MinimumSize.Height), working.Height);
        Size = new Size(width, height);
    }
}
