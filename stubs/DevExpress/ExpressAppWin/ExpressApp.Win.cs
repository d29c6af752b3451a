// Stand-in for the DevExpress XAF WinForms host (DevExpress.ExpressApp.Win): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Win.ApplicationBuilder;
using DevExpress.ExpressApp.Win.Templates;

namespace DevExpress.ExpressApp.Win
{
    /// <summary>The XAF application for Windows Forms.</summary>
    public partial class WinApplication : XafApplication
    {
        private static DevExpress.ExpressApp.Win.Core.Messaging messaging;
        private readonly List<OverlayHandle> overlays = new List<OverlayHandle>();

        public WinApplication()
        {
        }

        /// <summary>Starts the fluent configuration of a WinForms application.</summary>
        public static IWinApplicationBuilder CreateBuilder() => new WinApplicationBuilder();

        /// <summary>The message boxes used by the application (shared by all instances).</summary>
        public static DevExpress.ExpressApp.Win.Core.Messaging Messaging
        {
            get => messaging ??= DevExpress.ExpressApp.Win.Core.Messaging.DefaultMessaging;
            set => messaging = value;
        }

        /// <summary>The show-view strategy, typed for the WinForms host.</summary>
        public new WinShowViewStrategyBase ShowViewStrategy
        {
            get
            {
                if (base.ShowViewStrategy == null)
                {
                    base.ShowViewStrategy = CreateDefaultShowViewStrategy();
                }
                return base.ShowViewStrategy as WinShowViewStrategyBase;
            }
            set => base.ShowViewStrategy = value;
        }

        protected virtual WinShowViewStrategyBase CreateDefaultShowViewStrategy() => new MdiShowViewStrategy(this);

        public DevExpress.ExpressApp.Win.Utils.ISplashScreen SplashScreen { get; set; }

        /// <summary>Folder that holds the user's model differences (Model.User.xafml) and logon parameters.</summary>
        public string UserModelDifferenceFilePath { get; set; } = System.Windows.Forms.Application.LocalUserAppDataPath;

        /// <summary>Raised when the path of the user model differences is determined.</summary>
        public event EventHandler<CustomGetUserModelDifferencesPathEventArgs> CustomGetUserModelDifferencesPath;

        protected virtual void OnCustomGetUserModelDifferencesPath(CustomGetUserModelDifferencesPathEventArgs args)
        {
            CustomGetUserModelDifferencesPath?.Invoke(this, args);
        }

        /// <summary>Returns the folder for the user model differences, letting the application adjust it.</summary>
        public string GetUserModelDifferencesPath()
        {
            var args = new CustomGetUserModelDifferencesPathEventArgs(UserModelDifferenceFilePath);
            OnCustomGetUserModelDifferencesPath(args);
            return args.Path;
        }

        public void StartSplash()
        {
            SplashScreen?.Start();
        }

        public void StopSplash()
        {
            SplashScreen?.Stop();
        }

        public void UpdateSplash(string caption, string description)
        {
            SplashScreen?.SetDisplayText(string.IsNullOrEmpty(description) ? caption : caption + Environment.NewLine + description);
        }

        /// <summary>Shows a wait overlay over <paramref name="owner"/> until the handle is passed to <see cref="StopOverlayForm"/>.</summary>
        public DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle StartOverlayForm(Control owner)
        {
            var handle = new OverlayHandle(this, owner);
            overlays.Add(handle);
            return handle;
        }

        public void StopOverlayForm(DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle handle)
        {
            handle?.Dispose();
        }

        // Start (database check, logon, main form, message loop) is in ExpressApp.Win.Runtime.cs.

        private sealed partial class OverlayHandle : DevExpress.XtraSplashScreen.IOverlaySplashScreenHandle
        {
            private readonly WinApplication application;
            private readonly Control owner;
            private readonly Cursor previousCursor;

            public OverlayHandle(WinApplication application, Control owner)
            {
                this.application = application;
                this.owner = owner;
                if (owner != null)
                {
                    previousCursor = owner.Cursor;
                    owner.Cursor = Cursors.WaitCursor;
                }
            }

            public void Dispose()
            {
                if (!application.overlays.Remove(this))
                {
                    return;
                }
                if (owner != null && !owner.IsDisposed)
                {
                    owner.Cursor = previousCursor;
                }
            }

            public bool IsActive => application.overlays.Contains(this);

            public void Close() => Dispose();
        }
    }

    /// <summary>A window hosted in a Windows form.</summary>
    public partial class WinWindow : Window
    {
        public WinWindow(XafApplication application, TemplateContext context, ICollection<Controller> controllers, bool isMain, bool activateControllersImmediately)
            : base(application, context, controllers, isMain, activateControllersImmediately)
        {
        }

        /// <summary>The form that shows this window, or null before it is created.</summary>
        public Form Form { get; private set; }

        public event CancelEventHandler Closing;
        public event EventHandler Closed;

        /// <summary>Binds the window to its form and forwards the form's closing events.</summary>
        public void SetForm(Form form)
        {
            if (Form != null)
            {
                Form.FormClosing -= Form_FormClosing;
                Form.FormClosed -= Form_FormClosed;
            }
            Form = form;
            SetTemplate(form as DevExpress.ExpressApp.Templates.IFrameTemplate);
            if (form != null)
            {
                form.FormClosing += Form_FormClosing;
                form.FormClosed += Form_FormClosed;
            }
        }

        private void Form_FormClosing(object sender, FormClosingEventArgs e) => OnClosing(e);
        private void Form_FormClosed(object sender, FormClosedEventArgs e) => OnClosed(EventArgs.Empty);

        protected virtual void OnClosing(CancelEventArgs e) => Closing?.Invoke(this, e);
        protected virtual void OnClosed(EventArgs e) => Closed?.Invoke(this, e);

        public void Show()
        {
            Form?.Show();
        }

        public void Activate()
        {
            Form?.Activate();
        }
    }

    /// <summary>Base of the WinForms show-view strategies: keeps the open windows.</summary>
    // The forms of the windows (XafWindowForm, XafListGrid, XafDetailPropertyGrid) are in ExpressApp.Win.Runtime.cs.
    public abstract partial class WinShowViewStrategyBase : ShowViewStrategyBase
    {
        private readonly List<WinWindow> windows = new List<WinWindow>();

        protected WinShowViewStrategyBase(XafApplication application) : base(application)
        {
        }

        /// <summary>All open windows, the main window first.</summary>
        public ReadOnlyCollection<WinWindow> Windows => windows.AsReadOnly();

        /// <summary>The open windows that are not the main window.</summary>
        public ReadOnlyCollection<WinWindow> Inspectors => windows.Where(w => !w.IsMain).ToList().AsReadOnly();

        public WinWindow MainWindow => windows.FirstOrDefault(w => w.IsMain);

        public Form MainForm => MainWindow?.Form;

        /// <summary>Raised when the main form has loaded.</summary>
        public event EventHandler StartupWindowLoad;

        /// <summary>Raised before an alert window is shown, so its control can be customized.</summary>
        public event EventHandler<CustomizeAlertControlEventArgs> CustomizeAlertControl;

        protected virtual void OnStartupWindowLoad() => StartupWindowLoad?.Invoke(this, EventArgs.Empty);

        protected virtual void OnCustomizeAlertControl(CustomizeAlertControlEventArgs e) => CustomizeAlertControl?.Invoke(this, e);

        /// <summary>Adds a window to <see cref="Windows"/>; it is removed again when its form closes.</summary>
        protected void AddWindow(WinWindow window)
        {
            if (window == null || windows.Contains(window))
            {
                return;
            }
            windows.Add(window);
            window.Closed += (sender, e) => windows.Remove(window);
        }

        /// <summary>Creates the main window (with all controllers) and its form: navigation, the current view and the
        /// tool strip of the frame's actions (see ExpressApp.Win.Runtime.cs). The main window's (UI) thread runs in the
        /// application's value-manager context from here on.</summary>
        public virtual void ShowStartupWindow()
        {
            if (!AmbientContext.ValueManagerContext.IsActive) AmbientContext.ValueManagerContext.Enter();
            var window = (WinWindow)Application.CreateWindow(TemplateContext.ApplicationWindow, null, true, true);
            var form = new XafWindowForm(window, true)
            {
                Text = Application.Model?.Title ?? Application.ApplicationName,
                WindowState = FormWindowState.Maximized,
            };
            form.Load += (sender, e) => OnStartupWindowLoad();
            AddWindow(window);
            form.ShowStartupNavigationItem();
        }
    }

    /// <summary>Shows views as MDI children (tabs) of the main form.</summary>
    public partial class MdiShowViewStrategy : WinShowViewStrategyBase
    {
        public MdiShowViewStrategy(XafApplication application) : this(application, MdiMode.Tabbed)
        {
        }

        public MdiShowViewStrategy(XafApplication application, MdiMode mdiMode) : base(application)
        {
            MdiMode = mdiMode;
        }

        public MdiMode MdiMode { get; }

        /// <summary>Where a view opens when the user holds modifier keys while opening it.</summary>
        protected virtual NewWindowTarget GetPreferredNewWindowTargetByKeys()
        {
            Keys modifiers = Control.ModifierKeys;
            if ((modifiers & Keys.Shift) == Keys.Shift)
            {
                return NewWindowTarget.Separate;
            }
            if ((modifiers & Keys.Control) == Keys.Control)
            {
                return NewWindowTarget.MdiChild;
            }
            return NewWindowTarget.Default;
        }
    }

    public partial class CustomGetUserModelDifferencesPathEventArgs : EventArgs
    {
        public CustomGetUserModelDifferencesPathEventArgs(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public partial class CustomizeAlertControlEventArgs : EventArgs
    {
        public CustomizeAlertControlEventArgs(DevExpress.XtraBars.Alerter.AlertControl alertControl)
        {
            AlertControl = alertControl;
        }

        public DevExpress.XtraBars.Alerter.AlertControl AlertControl { get; }
    }

    /// <summary>Model options for restoring the tabbed MDI layout at startup.</summary>
    public partial interface IModelOptionsTabbedMdiLayout : IModelNode
    {
        bool RestoreTabbedMdiLayout { get; set; }
    }
}
