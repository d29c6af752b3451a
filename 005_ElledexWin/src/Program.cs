/*
 * Starts the WinForms XAF application. It first lets two protocol controllers handle the command
 * line and exit, or prints help and exits. Otherwise it applies process-wide framework settings
 * and gets a connection string from an encrypted argument, the config file or the registry, with a
 * dialog as fallback. It then sets up tracing and builds the application. With --updateDatabase it
 * returns the updater's exit code; otherwise it checks the license and starts the UI.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.SystemModule;
using DevExpress.ExpressApp.Win.Utils;
using DevExpress.Persistent.Base;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Win.Controllers;
using Elledex.Phone.Module.Win.Controllers;
using Elledex.Xpo;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using static DevExpress.Persistent.Base.Tracing;

namespace Elledex.Win;

static class Program
{
    /// <summary>
    /// Matches by prefix, ignoring case, after stripping leading '/', '\' and '-'. So "h" is true
    /// for "-help", and "Connection" is true for "-Connection:xyz".
    /// </summary>
    static bool ContainsArgument(this string[] args, string argument) => args.Any(arg => arg.TrimArgumentValue().StartsWith(argument, StringComparison.CurrentCultureIgnoreCase));
    /// <summary>
    /// Takes the first argument that starts with the key, cuts the key text out, strips prefixes,
    /// whitespace and the leading ':'. Example: "-Connection:abc" becomes "-:abc", then ":abc",
    /// then "abc". Returns null when no argument matches.
    /// </summary>
    static string GetArgumentValue(this string[] args, string key) => args.FirstOrDefault(a => a.TrimArgumentValue().StartsWith(key.TrimArgumentValue(), StringComparison.OrdinalIgnoreCase))?.Replace($"{key}", "")?.TrimArgumentValue().Trim()?.TrimStart(':');
    /// <summary>
    /// Strips in a fixed order: all '/', then all '\', then all '-'. So "/-x" becomes "x", but
    /// "-/x" stays "/x". A null argument stays null.
    /// </summary>
    static string TrimArgumentValue(this string arg) => arg?.TrimStart('/').TrimStart('\\').TrimStart('-');

    [STAThread]
    public static int Main(string[] args)
    {
        PostgreSqlCitextConnectionProvider.Register();
        // When either controller reports that it handled the arguments, the process exits with 0
        // before any settings, tracing or connection work.
        if (IOpenProtocolController.CheckCommandlineArgsIfIOpen())
            return 0;

        if (InComingCallProtocolController.CheckCommandlineArgsIfIOpen())
            return 0;

        // Help prints usage and returns 0 without building the application.
        if (args.ContainsArgument("help") || args.ContainsArgument("h") || args.ContainsArgument("?"))
        {
            Console.WriteLine($"Updates the database when its version does not match the application's version.");
            Console.WriteLine();
            Console.WriteLine($"    {Assembly.GetExecutingAssembly().GetName().Name}.exe --updateDatabase [--forceUpdate --silent]");
            Console.WriteLine();
            Console.WriteLine($"--forceUpdate - Marks that the database must be updated whether its version matches the application's version or not.");
            Console.WriteLine($"--silent - Marks that database update proceeds automatically and does not require any interaction with the user.");
            Console.WriteLine();
            Console.WriteLine("Exit codes: 0 - Database update completed successfully.");
            Console.WriteLine("            1 - The database can't be updated.");
            Console.WriteLine("            2 - The database is up to date.");
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Weitere Optionen:");
            Console.WriteLine("-cst - Ruft das ConnectionString-Tool auf.");
            Console.WriteLine("-profiler - Aktiviert die Profiler-Funktion 'XpoProfilerNamedPipe'.");
            Console.WriteLine("-trl2 (-trl3, -trl4) - Setzt das TraceLevel.");
            Console.WriteLine("-nocache - Setzt den PermissionsReloadMode = NoCache");
            Console.WriteLine("-permonitordpi - Aktiviert PerMonitorV2 (Modul HighDpi) unabhängig von DPIAwarenessMode in der App.config.");
            Console.WriteLine("-Connection:Verschlüsselter ConnectionString");
            return 0;
        }

        if (args.ContainsArgument("profiler"))
        {
            // Sends XPO log output to the named pipe "XpoProfilerNamedPipe".
            DevExpress.Xpo.Logger.LogManager.SetTransport(new DevExpress.Xpo.Logger.Transport.NamedPipeLogger("XpoProfilerNamedPipe"));
        }

        // Catches exceptions that reach the UI message loop: it logs them and shows the message
        // instead of ending the process. Tracer is called through a null check, so a failure
        // before tracing is configured below still shows the message.
        Application.ThreadException += (sender, e) =>
        {
            Tracer?.LogError(e.Exception);
            e.Exception.Message.ShowMsgBox(MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // These static defaults are set before ApplicationBuilder.BuildApplication creates the
        // application below.
        FrameworkSettings.DefaultSettingsCompatibilityMode = FrameworkSettingsCompatibilityMode.Latest;
        SecurityStrategy.AutoAssociationReferencePropertyMode = ReferenceWithoutAssociationPermissionsMode.AllowWithFullAccess;
        DefaultSkinListGenerator.AllowRegisterBonusSkins = false;
        ChooseSkinController.ChooseSkinActionItemsInitializationMode = ChooseSkinActionItemsInitializationMode.AllCollection;
        XpoDefault.TrackPropertiesModifications = true;
        XpoDefault.OptimisticLockingReadBehavior = OptimisticLockingReadBehavior.LoadLatestCommittedDisregardingConcurrentModifications;
        DevExpress.Persistent.Base.ValueManager.ValueManagerType = typeof(DevExpress.ExpressApp.AmbientContext.AsyncValueManager<>).GetGenericTypeDefinition();
        try
        {
            // With -permonitordpi, per-monitor DPI awareness is set before the app settings are
            // loaded. It is set again right after loading.
            if (args.ContainsArgument("permonitordpi"))
            {
                WindowsFormsSettings.SetPerMonitorDpiAware();
            }
            WindowsFormsSettings.LoadApplicationSettings();
            WindowsFormsSettings.SetPerMonitorDpiAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            DevExpress.Utils.ToolTipController.DefaultController.ToolTipType = DevExpress.Utils.ToolTipType.SuperTip;
            WindowsFormsSettings.AllowAutoFilterConditionChange = DefaultBoolean.False;
            string connectionString = null;
            // The -Connection argument carries a Base64 encrypted connection string and takes
            // priority over the config file and the registry.
            var connectionStringEncrypted = args.GetArgumentValue("Connection");
            if (connectionStringEncrypted != null)
            {
                connectionString = connectionStringEncrypted.DecryptFromBase64String();
            }

            connectionString ??= GetConnectionString();
            // When the string is still empty, or -cst is given, the dialog runs. The string is
            // then re-read from config or registry, so a value passed with -Connection is replaced
            // at this point.
            if (connectionString.IsEmpty() || args.ContainsArgument("cst"))
            {
                using (var f = new CSForm())
                {
                    f.ShowDialog();
                    connectionString = GetConnectionString();
                }
            }
            // Throws when the dialog still left no connection string; the outer catch then logs it
            // and, unless a silent database update runs, shows the message.
            ArgumentNullException.ThrowIfNull(connectionString, nameof(connectionString));

            // Keeps a secure-string copy on the module; the plain string is still passed to
            // BuildApplication below.
            ElledexModule.CS = connectionString.ToSecureString(true);

            // Passes the first argument that starts with "trl" after stripping '/' and '-', still
            // in its raw form such as "-trl3".
            ElledexTracing.ConfigureAndInitTrace(Application.LocalUserAppDataPath, args.FirstOrDefault(x => x.TrimStart('/').TrimStart('-').StartsWithInvariantCultureIgnoreCase("trl")));

            Tracer.LogError($"Version: {Application.ProductVersion.GetBefore("+")}{Environment.NewLine.Repeat(2)}");

            // Permissions are reloaded on every access when a debugger is attached or -nocache is
            // given; otherwise they are cached on first access.
            ApplicationBuilder.PermissionsReloadMode = Debugger.IsAttached || args.ContainsArgument("nocache") ? PermissionsReloadMode.NoCache : PermissionsReloadMode.CacheOnFirstAccess;
            var application = ApplicationBuilder.BuildApplication(connectionString, args.ContainsArgument("pwa"), args.ContainsArgument("Connection"));
            // A null application gives exit code 1 without starting anything.
            if (application is null)
            {
                return 1;
            }
            if (args.ContainsArgument("updateDatabase"))
            {
                // The update path returns the updater's result (0, 1 or 2 in the help text). It
                // skips the license check and the UI start, and the updater is disposed on return.
                using var updater = new WinDBUpdater(() => application, null);
                return updater.Update(args.ContainsArgument("forceUpdate"), args.ContainsArgument("silent"));
            }

            try
            {
                // An invalid or expired license only shows a warning; setup and start still run.
                var lhc = ElledexModule.GetLhc();
                if (lhc.IsNull() || !lhc.IsDateValid())
                    XtraMessageBox.Show("Die Lizenz ist ungültig oder abgelaufen. Bitte melden Sie sich als Administrator an und tragen Sie eine neue Lizenz ein oder wenden Sie sich an den Support.", "Lizenz ungültig", MessageBoxButtons.OK, MessageBoxIcon.Error);

                application.Setup();
                application.Start();
            }
            catch (Exception e)
            {
                // Failures during setup or start go to the application's own exception handling
                // after the splash closes. If that throws too, only a plain message box remains.
                try
                {
                    application.StopSplash();
                    application.HandleException(e);
                }
                catch
                {
                    e.Message.ShowMsgBox(MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        catch (Exception e)
        {
            // A silent database update logs the error without a dialog. Any failed update returns
            // 1; other failures fall through to exit code 0.
            Tracer?.LogError(e);
            if (!(args.ContainsArgument("updateDatabase") && args.ContainsArgument("silent")))
                e.Message.ShowMsgBox(MessageBoxButtons.OK, MessageBoxIcon.Error);
            if (args.ContainsArgument("updateDatabase"))
                return 1;
        }

        // Returned after a normal run and also after an error caught here outside a database update.
        return 0;
    }

    /// <summary>
    /// Looks in three places in turn: the config entry "ConnectionString", then the "Connection"
    /// value under the current-user registry subkey, then the same value under the local-machine
    /// subkey. Registry values are Base64 decrypted. The local-machine result is returned as-is, so
    /// it may be null or empty.
    /// </summary>
    private static string GetConnectionString()
    {
        string connectionString = ConfigurationManager.ConnectionStrings["ConnectionString"]?.ConnectionString;
        if (connectionString.IsNotEmpty())
        {
            return connectionString;
        }
        using var cuRKey = Registry.CurrentUser.GetSubKeyElledex(false);
        connectionString = cuRKey?.GetValue("Connection")?.ToString()?.DecryptFromBase64String();
        if (connectionString.IsNotEmpty())
        {
            return connectionString;
        }

        using var lmRKey = Registry.LocalMachine.GetSubKeyElledex(false);
        connectionString = lmRKey?.GetValue("Connection")?.ToString()?.DecryptFromBase64String();
        return connectionString;
    }
}
