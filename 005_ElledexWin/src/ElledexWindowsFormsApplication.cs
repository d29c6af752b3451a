/*
 * Subclasses WinApplication to show a splash screen, set the application name and, in preview
 * builds, the About version text. Its constructor hooks three events: a database version mismatch
 * runs the updater or fails with a detailed German message, the current UI culture is added to the
 * language list, and any handled exception is shown only as its message. It also appends a logon
 * window controller and, when asked, stores user model differences in a subfolder per connection
 * string.
 */
using System;
using System.Collections.Generic;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.SystemModule;
using System.ComponentModel;
using Elledex.Module;
using System.Threading;
using DevExpress.ExpressApp.Win.Utils;
using System.IO;
using Elledex.Extensions;
using Elledex.Module.Win.Controllers;
using Elledex.Module.Win.Helpers;

namespace Elledex.Win
{
    public class ElledexWindowsFormsApplication : WinApplication
    {
        public ElledexWindowsFormsApplication()
        {
            // The splash is started here so it is visible while the rest of setup runs.
            SplashScreen = new DXSplashScreen(typeof(XafSplashScreen), new DefaultOverlayFormOptions());
            SplashScreen.Start();
            this.ApplicationName = "Elledex";
            // Für Preview-Builds den im About-Formular angezeigten Versionstext ersetzen,
            // sodass Preview und Stable unterscheidbar sind.
            if (BuildChannelInfo.IsPreview)
            {
                AboutInfo.Instance.Version = BuildChannelInfo.AboutVersionText;
            }
            CheckCompatibilityType = CheckCompatibilityType.ModuleInfo;
            DatabaseVersionMismatch += ElledexWindowsFormsApplication_DatabaseVersionMismatch;
            CustomizeLanguagesList += ElledexWindowsFormsApplication_CustomizeLanguagesList;
            CustomHandleException += ElledexWindowsFormsApplication_CustomHandleException;
        }
        private void ElledexWindowsFormsApplication_CustomizeLanguagesList(object sender, CustomizeLanguagesListEventArgs e) {
            string userLanguageName = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            // Adds the current UI culture unless it is en-US or already listed, e.g. de-DE is
            // added once.
            if(userLanguageName != "en-US" && e.Languages.IndexOf(userLanguageName) == -1) {
                e.Languages.Add(userLanguageName);
            }
        }
        private void ElledexWindowsFormsApplication_DatabaseVersionMismatch(object sender, DatabaseVersionMismatchEventArgs e) {
            try {
                // The schema is updated automatically; Handled marks the mismatch as dealt with.
                e.Updater.Update();
                e.Handled = true;
            }
            catch (Exception ex) {
                // On failure both the original compatibility error and the update error are added
                // to the message, and the update exception is kept as the inner exception.
                string errorMessage = "Die Datenbank konnte nicht aktualisiert werden, die Anwendung kann nicht "
                    + "gestartet werden. Mögliche Ursachen: Dem angemeldeten Benutzer fehlen die Rechte für "
                    + "Schemaänderungen, der Datenbankserver ist nicht erreichbar oder die Datenbank ist gesperrt.";
                if(e.CompatibilityError?.Exception != null) {
                    errorMessage += "\r\n\r\nAusgangsfehler: " + e.CompatibilityError.Exception.Message;
                }
                errorMessage += "\r\n\r\nFehlermeldung: " + ex.Message;
                throw new InvalidOperationException(errorMessage, ex);
            }
        }

        protected override List<DevExpress.ExpressApp.Controller> CreateLogonWindowControllers()
        {
            List<Controller> logonWindowControllers = base.CreateLogonWindowControllers();

            // The extra controller is appended after the base logon controllers.
            logonWindowControllers.Add(new AdditionalLogonActionsCustomizationController());

            return logonWindowControllers;
        }
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool UseOtherModelAssemblyFilePath { get; set; }
        protected override void OnCustomGetUserModelDifferencesPath(
        CustomGetUserModelDifferencesPathEventArgs args)
        
        {
            var basePath = args.Path;
            // Applies only when the base path is non-empty and the flag is set; the subfolder is
            // the SHA1 hash of the connection string with invalid directory characters replaced,
            // so each database keeps separate model differences.
            if (basePath.IsNotEmpty() && UseOtherModelAssemblyFilePath)
            {
                args.Path = Path.Combine(basePath, ConnectionString.GetSHA1Hash().ReplaceInvalidDirectoryNameChars());
            }
            // The base call runs after the path change, so it receives the adjusted path.
            base.OnCustomGetUserModelDifferencesPath(args);
        }
        private void ElledexWindowsFormsApplication_CustomHandleException(object sender, CustomHandleExceptionEventArgs e)
        {
            // Only the exception message is shown; Handled suppresses the default exception
            // handling.
            WinApplication.Messaging.ShowException(e.Exception.Message);
            e.Handled = true;
        }
    }
}
