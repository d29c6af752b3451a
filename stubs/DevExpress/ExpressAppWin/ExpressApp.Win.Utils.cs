// Stand-in for the DevExpress XAF WinForms utilities (DevExpress.ExpressApp.Win.Utils): only the members Elledex calls.
using System;
using System.IO;
using System.Windows.Forms;

namespace DevExpress.ExpressApp.Win.Utils
{
    /// <summary>A splash screen shown while the application starts.</summary>
    public partial interface ISplashScreen
    {
        void Start();

        void Stop();

        void SetDisplayText(string displayText);
    }

    /// <summary>Options of the wait overlay shown over a busy control.</summary>
    public partial class DefaultOverlayFormOptions
    {
        public DefaultOverlayFormOptions()
        {
        }

        /// <summary>Opacity of the overlay, 0 (transparent) to 255.</summary>
        public int Opacity { get; set; } = 128;

        public bool UseDirectX { get; set; }
    }

    /// <summary>The form shown as the XAF splash screen.</summary>
    public partial class XafSplashScreen : DevExpress.XtraEditors.XtraForm
    {
        private readonly Label label;

        public XafSplashScreen()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            Width = 450;
            Height = 250;
            label = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            Controls.Add(label);
        }

        /// <summary>The text shown on the splash screen.</summary>
        public string DisplayText
        {
            get => label.Text;
            set => label.Text = value;
        }
    }

    /// <summary>Shows a splash form of the given type while the application starts.</summary>
    public partial class DXSplashScreen : ISplashScreen
    {
        private Form form;

        public DXSplashScreen(Type splashFormType, DefaultOverlayFormOptions options)
        {
            SplashFormType = splashFormType ?? typeof(XafSplashScreen);
            Options = options;
        }

        public DXSplashScreen(Type splashFormType) : this(splashFormType, null)
        {
        }

        public Type SplashFormType { get; }

        public DefaultOverlayFormOptions Options { get; }

        public bool IsStarted => form != null;

        public void Start()
        {
            if (form != null)
            {
                return;
            }
            form = (Form)Activator.CreateInstance(SplashFormType);
            // In this stub the splash form is created and shown on the calling thread and repaints
            // only when Update is called, unlike DevExpress, whose splash screens run on a thread
            // of their own so they keep painting while startup work blocks the main thread.
            form.Show();
            form.Update();
        }

        public void Stop()
        {
            if (form == null)
            {
                return;
            }
            form.Close();
            form.Dispose();
            form = null;
        }

        public void SetDisplayText(string displayText)
        {
            if (form is XafSplashScreen splash)
            {
                splash.DisplayText = displayText;
                splash.Update();
            }
            else if (form != null)
            {
                form.Text = displayText;
            }
        }
    }

    /// <summary>
    /// Updates the database of an application from the command line ("--updateDatabase").
    /// Exit codes: 0 updated, 1 cannot be updated, 2 already up to date.
    /// </summary>
    public partial class WinDBUpdater : IDisposable
    {
        public const int UpdatedExitCode = 0;
        public const int ErrorExitCode = 1;
        public const int UpToDateExitCode = 2;

        private readonly Func<XafApplication> createApplication;
        private readonly TextWriter output;
        private XafApplication application;

        public WinDBUpdater(Func<XafApplication> createApplication, TextWriter output)
        {
            this.createApplication = createApplication ?? throw new ArgumentNullException(nameof(createApplication));
            this.output = output ?? Console.Out;
        }

        /// <summary>Returns the exit code of the update.</summary>
        public int Update(bool forceUpdate, bool silent)
        {
            try
            {
                application = createApplication();
                if (application == null)
                {
                    output.WriteLine("The application could not be created.");
                    return ErrorExitCode;
                }
                application.Setup();
                var updater = application.CreateDatabaseUpdater();
                var error = updater.CheckCompatibility();
                if (error is CompatibilityDatabaseIsNewerError)
                {
                    output.WriteLine(error.Message);
                    return ErrorExitCode;
                }
                if (error == null && !forceUpdate)
                {
                    output.WriteLine("The database is up to date.");
                    return UpToDateExitCode;
                }
                if (!silent && MessageBox.Show((error?.Message ?? "The database update is forced.") + Environment.NewLine + "Update the database now?",
                        "Database update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    output.WriteLine("The database update was canceled.");
                    return ErrorExitCode;
                }
                updater.Update();
                output.WriteLine("The database has been updated.");
                return UpdatedExitCode;
            }
            catch (Exception ex)
            {
                output.WriteLine(ex.Message);
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                if (!silent)
                {
                    MessageBox.Show(ex.Message, "Database update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return ErrorExitCode;
            }
        }

        public void Dispose()
        {
            application?.Dispose();
            application = null;
        }
    }
}
