/*
 * Builds a fixed, borderless, white splash window entirely in code, without a designer file: a
 * bold product title, a version line, a static loading text and a progress bar. Nothing here
 * updates the labels after construction, so the status text stays "Wird geladen ..." for as long
 * as the window is shown.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Elledex.Win;

/// <summary>
/// Splash screen shown while the application loads its modules and model (started in
/// ElledexWindowsFormsApplication): product name, version and a running progress bar.
/// </summary>
public class XafSplashScreen : DevExpress.XtraSplashScreen.SplashScreen
{
    public XafSplashScreen()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        BackColor = Color.White;
        ClientSize = new Size(420, 180);

        var title = new Label
        {
            Text = "Elledex",
            Font = new Font(FontFamily.GenericSansSerif, 24f, FontStyle.Bold),
            Location = new Point(20, 30),
            AutoSize = true,
        };
        // Shows the product version cut before "+", so "1.2.3+abc" shows as "1.2.3"; when that
        // part is empty, IfEmpty falls back to the whole product version string.
        var version = new Label
        {
            Text = $"Version {Application.ProductVersion.GetBefore("+").IfEmpty(Application.ProductVersion)}",
            Location = new Point(24, 80),
            AutoSize = true,
        };
        var status = new Label
        {
            Text = "Wird geladen ...",
            Location = new Point(24, 110),
            AutoSize = true,
        };
        // Marquee style ignores Value and only animates, moving a step every 30 milliseconds,
        // because loading reports no measurable progress.
        var progress = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Location = new Point(24, 140),
            Size = new Size(372, 14),
        };

        Controls.Add(title);
        Controls.Add(version);
        Controls.Add(status);
        Controls.Add(progress);
    }
}
