using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;

namespace Elledex.Module.Win.Forms;

/// <summary>
/// Modeless, read-only window for the binding editor's help text, A4 wide and placed
/// on the owner's screen or on the screen under the cursor.
/// </summary>
internal sealed class HelpViewerForm : XtraForm
{
    private const double A4WidthMillimeters = 210d;
    private const int VerticalMarginLogical = 40;
    private const int MinHeightLogical = 400;

    private readonly Screen screen;

    public HelpViewerForm(string title, string html, Form? owner = null)
    {
        Text = title;
        KeyPreview = true;
        IconOptions.ImageUri.Uri = "BindingEditorHelpIcon";

        // Placed manually on the owner's screen, or on the one under the cursor.
        StartPosition = FormStartPosition.Manual;
        // The screen is fixed here; OnLoad sizes and positions against it, not against the screen
        // the form ends up on.
        screen = (owner is not null ? Screen.FromControl(owner) : Screen.FromPoint(Cursor.Position));
        // Sizing waits for OnLoad, where this monitor's DPI is valid.
        Location = screen.WorkingArea.Location;

        RichEditControl richEditControl = new RichEditControl
        {
            Dock = DockStyle.Fill,
            ActiveViewType = RichEditViewType.Simple,
            // Read only, but selectable and copyable.
            ReadOnly = true
        };
        richEditControl.Options.Behavior.Copy = DocumentCapability.Enabled;
        Controls.Add(richEditControl);
        richEditControl.HtmlText = html;

        foreach (Table table in richEditControl.Document.Tables)
        {
            table.TableLayout = TableLayoutType.Fixed;
            table.PreferredWidthType = WidthType.FiftiethsOfPercent;
            // 5000 fiftieths of a percent is 100%, so each table fills the window width.
            table.PreferredWidth = 5000f;
        }

        // Esc closes the window.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        };
    }

    /// <inheritdoc />
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        Rectangle workArea = screen.WorkingArea;
        int margin = LogicalToDeviceUnits(VerticalMarginLogical);
        // A4 width at the current DPI plus a scrollbar; at 96 DPI 210 / 25.4 × 96 ≈ 794 pixels
        // plus the scrollbar.
        int desiredClientWidth = (int)Math.Round(A4WidthMillimeters / 25.4 * DeviceDpi)
            + SystemInformation.GetVerticalScrollBarWidthForDpi(DeviceDpi);
        ClientSize = new Size(Math.Min(desiredClientWidth, workArea.Width), ClientSize.Height);
        int minHeight = Math.Min(LogicalToDeviceUnits(MinHeightLogical), workArea.Height);
        // Fills the work area minus a margin above and below, but never below the minimum height
        // (itself capped by the work area).
        Height = Math.Max(workArea.Height - 2 * margin, minHeight);

        int x = Owner is not null
            ? Owner.Left + (Owner.Width - Width) / 2
            : workArea.Left + (workArea.Width - Width) / 2;
        int y = Math.Min(workArea.Top + margin, workArea.Bottom - Height);
        // Keeps the window inside the work area horizontally; if it is wider than the area, the
        // left edge wins.
        Location = new Point(Math.Clamp(x, workArea.Left, Math.Max(workArea.Left, workArea.Right - Width)),
                             Math.Max(workArea.Top, y));
    }
}
