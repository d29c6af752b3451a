// Stand-in for DevExpress splash and wait forms (DevExpress.XtraSplashScreen, DevExpress.XtraWaitForm): only the members Elledex calls.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DevExpress.XtraWaitForm
{
    /// <summary>A panel showing a caption and a description under it.</summary>
    public partial class ProgressPanel : Panel
    {
        private readonly Label caption = new Label { Dock = DockStyle.Top, AutoSize = true, Font = new Font(Control.DefaultFont, FontStyle.Bold) };
        private readonly Label description = new Label { Dock = DockStyle.Top, AutoSize = true };

        public ProgressPanel()
        {
            Padding = new Padding(12);
            Controls.Add(description);
            Controls.Add(caption);
        }

        public string Caption { get => caption.Text; set => caption.Text = value; }
        public string Description { get => description.Text; set => description.Text = value; }
        public bool AutoWidth { get; set; }
        public bool AutoHeight { get; set; }
        public bool ShowCaption { get; set; } = true;
        /// <summary>
        /// DevExpress hides the caption or description when ShowCaption or ShowDescription is
        /// false, and sizes the panel to its text when AutoWidth or AutoHeight is set. In this stub
        /// all four flags are only stored, and both labels always show.
        /// </summary>
        public bool ShowDescription { get; set; } = true;

        public override Size GetPreferredSize(Size proposedSize)
        {
            var c = caption.GetPreferredSize(Size.Empty);
            var d = description.GetPreferredSize(Size.Empty);
            return new Size(Math.Max(c.Width, d.Width) + Padding.Horizontal, c.Height + d.Height + Padding.Vertical);
        }
    }

    /// <summary>A wait form; the splash screen manager forwards caption, description and commands to it.</summary>
    public partial class WaitForm : Form
    {
        public WaitForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        public virtual void SetCaption(string caption) { }

        public virtual void SetDescription(string description) { }

        public virtual void ProcessCommand(Enum cmd, object arg) { }
    }

    /// <summary>The default wait form: a progress panel.</summary>
    public partial class DemoWaitForm : WaitForm
    {
        private readonly ProgressPanel panel = new ProgressPanel { Dock = DockStyle.Fill, Caption = "Bitte warten", Description = "Wird geladen…" };

        public DemoWaitForm()
        {
            Controls.Add(panel);
            ClientSize = new Size(260, 66);
        }

        public override void SetCaption(string caption) => panel.Caption = caption;

        public override void SetDescription(string description) => panel.Description = description;
    }
}

namespace DevExpress.XtraSplashScreen
{
    using DevExpress.XtraWaitForm;

    public enum SplashFormStartPosition { Default, Manual }

    /// <summary>The handle of an overlay form shown over a control (returned when an overlay starts, passed back to close it).</summary>
    public partial interface IOverlaySplashScreenHandle : IDisposable
    {
        bool IsActive { get; }
        void Close();
    }

    public enum FluentLoadingIndicatorType { Dots, Ring, DoubleCircle, Line }

    public enum FluentSplashScreenCommand { UpdateOptions, SubscribeToCustomDrawEvent }

    public partial class FluentSplashScreenOptions
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string LeftFooter { get; set; }
        public string RightFooter { get; set; }
        public FluentLoadingIndicatorType LoadingIndicatorType { get; set; }
        public Color OpacityColor { get; set; }
        public int Opacity { get; set; }
    }

    /// <summary>The form shown by ShowFluentSplashScreen: title, subtitle and footers.</summary>
    internal sealed class FluentSplashForm : WaitForm
    {
        private readonly ProgressPanel panel = new ProgressPanel { Dock = DockStyle.Fill };
        private readonly Label footer = new Label { Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleRight, Height = 20 };

        public FluentSplashForm()
        {
            Controls.Add(panel);
            Controls.Add(footer);
            ClientSize = new Size(420, 140);
            StartPosition = FormStartPosition.CenterScreen;
        }

        public void Apply(FluentSplashScreenOptions options, bool onlySetValues)
        {
            if (options == null) return;
            if (!onlySetValues || options.Title != null) panel.Caption = options.Title;
            if (!onlySetValues || options.Subtitle != null) panel.Description = options.Subtitle;
            if (!onlySetValues || options.RightFooter != null) footer.Text = options.RightFooter;
            // The DevExpress fluent splash screen also draws the left footer and the chosen
            // loading indicator. This stub ignores LeftFooter and LoadingIndicatorType, and shows
            // only the right footer.
            if (!onlySetValues && options.OpacityColor != Color.Empty) BackColor = options.OpacityColor;
        }

        public override void ProcessCommand(Enum cmd, object arg)
        {
            if (cmd is FluentSplashScreenCommand c && c == FluentSplashScreenCommand.UpdateOptions) Apply(arg as FluentSplashScreenOptions, true);
        }
    }

    /// <summary>Shows one splash or wait form at a time; calls from other threads are marshalled to the form.</summary>
    public partial class SplashScreenManager : IDisposable
    {
        private static SplashScreenManager defaultManager;
        private readonly Form parentForm;
        private readonly Type formType;
        private readonly SplashFormStartPosition startPosition;
        private readonly Point location;
        private WaitForm form;

        public SplashScreenManager() : this(null, typeof(DemoWaitForm), true, true) { }

        /// <summary>
        /// In DevExpress, useFadeIn and useFadeOut fade the form in and out. This stub ignores
        /// both.
        /// </summary>
        public SplashScreenManager(Form parentForm, Type splashFormType, bool useFadeIn, bool useFadeOut)
            : this(parentForm, splashFormType, useFadeIn, useFadeOut, SplashFormStartPosition.Default, Point.Empty) { }

        public SplashScreenManager(Form parentForm, Type splashFormType, bool useFadeIn, bool useFadeOut, SplashFormStartPosition startPos, Point loc)
        {
            this.parentForm = parentForm;
            formType = splashFormType ?? typeof(DemoWaitForm);
            startPosition = startPos;
            location = loc;
        }

        /// <summary>The manager of the form shown with the static Show methods (null when none is shown).</summary>
        public static SplashScreenManager Default => defaultManager;

        public bool IsSplashFormVisible => form != null && !form.IsDisposed && form.Visible;

        private void Invoke(Action action)
        {
            if (form != null && !form.IsDisposed && form.InvokeRequired) form.BeginInvoke(action);
            else action();
        }

        public void ShowWaitForm()
        {
            if (IsSplashFormVisible) return;
            form = (WaitForm)Activator.CreateInstance(formType);
            Show(form);
        }

        private void Show(WaitForm waitForm)
        {
            if (startPosition == SplashFormStartPosition.Manual)
            {
                waitForm.StartPosition = FormStartPosition.Manual;
                waitForm.Location = location;
            }
            else if (parentForm == null) waitForm.StartPosition = FormStartPosition.CenterScreen;
            waitForm.TopMost = parentForm == null;
            // DevExpress shows splash and wait forms on a thread of their own, so they keep
            // painting while the caller works. This stub shows the form on the calling thread,
            // where it repaints only through the Refresh below or when that thread pumps messages.
            if (parentForm != null && !parentForm.IsDisposed) waitForm.Show(parentForm);
            else waitForm.Show();
            waitForm.Refresh();
        }

        public void CloseWaitForm()
        {
            var f = form;
            form = null;
            if (f == null || f.IsDisposed) return;
            if (f.InvokeRequired) f.BeginInvoke(new Action(f.Close));
            else f.Close();
        }

        public void SetWaitFormCaption(string caption) => Invoke(() => form?.SetCaption(caption));

        public void SetWaitFormDescription(string description) => Invoke(() => form?.SetDescription(description));

        public void SendCommand(Enum cmd, object arg) => Invoke(() => form?.ProcessCommand(cmd, arg));

        public static void ShowForm(Type type) => ShowForm(null, type, true, true);

        public static void ShowForm(Form parentForm, Type type, bool useFadeIn, bool useFadeOut)
        {
            CloseForm(false);
            defaultManager = new SplashScreenManager(parentForm, type, useFadeIn, useFadeOut);
            defaultManager.ShowWaitForm();
        }

        public static void ShowFluentSplashScreen(FluentSplashScreenOptions fluentOptions, Form parentForm = null)
        {
            CloseForm(false);
            var splash = new FluentSplashForm();
            splash.Apply(fluentOptions, false);
            defaultManager = new SplashScreenManager(parentForm, typeof(FluentSplashForm), true, true);
            defaultManager.form = splash;
            defaultManager.Show(splash);
        }

        public static void CloseForm() => CloseForm(false);

        public static void CloseForm(bool throwExceptionIfAlreadyClosed)
        {
            var manager = defaultManager;
            defaultManager = null;
            if (manager == null)
            {
                if (throwExceptionIfAlreadyClosed) throw new InvalidOperationException("Splash form has not been displayed.");
                return;
            }
            manager.CloseWaitForm();
        }

        public void Dispose() => CloseWaitForm();
    }
}
