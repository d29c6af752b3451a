/*
 * Adds two actions to the main window. One copies a remote-support executable shipped beside this
 * assembly into the temp folder and starts it. The other builds an email message file (.msg) with
 * MsgKit, addressed to support with the zipped application log attached, and opens it in the
 * default program. Both turn failures into a user-facing error through
 * ShowAndThrowUserFriendlyException.
 */
using DevExpress.Compression;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Xpo;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers.BaseControllers;
using MsgKit;
using MsgKit.Enums;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using static DevExpress.ExpressApp.SystemModule.AboutInfo;
using static DevExpress.Persistent.Base.Tracing;
using Control = System.Windows.Forms.Control;
using Email = MsgKit.Email;

namespace Elledex.Module.Win.Controllers
{
    public class SupportController : MainWinWindowController
    {
        private SimpleAction StartSupport;
        private SimpleAction SendSupportMail;
    
        /// <summary>
        /// The same file name is used for the shipped executable and for its temp copy.
        /// </summary>
        const string STR_PcvisitExe = "pcvisit.exe";
        public SupportController() : base()
        {
            // Action ids combine class and field names; Independent selection keeps the action
            // available with no object selected.
            StartSupport = new SimpleAction(this, nameof(SupportController) + "." + nameof(StartSupport), DevExpress.Persistent.Base.PredefinedCategory.Export)
            {
                Caption = "Fernwartung starten",
                ImageName = "pcvisit",
                SelectionDependencyType = SelectionDependencyType.Independent,
            };
            StartSupport.Execute += StartSupport_Execute;
            SendSupportMail = new SimpleAction(this, nameof(SupportController) + "." + nameof(SendSupportMail), DevExpress.Persistent.Base.PredefinedCategory.Export)
            {
                Caption = "Supportanfrage",
                ImageName = "Support",
                SelectionDependencyType = SelectionDependencyType.Independent,
            };
            SendSupportMail.Execute += SendSupportMail_Execute;
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        protected override void OnActivated()
        {
            base.OnActivated();
        }

        private void StartSupport_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                // The folder is that of the assembly holding the runtime type, so a subclass in
                // another assembly looks next to that assembly instead.
                var path = Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(GetType()).Location), STR_PcvisitExe);
                var tempPath = Path.Combine(Path.GetTempPath(), STR_PcvisitExe);
                // When the executable is absent, nothing is started and no message is shown.
                if (File.Exists(path))

                {
                    // If the copy fails, for example because the temp copy is still in use, path
                    // keeps pointing at the original file, which is started instead.
                    try
                    {
                        File.Copy(path, tempPath, true);
                        path = tempPath;
                    }
                    catch
                    {
                    }

                    Process.Start(path);
                }
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException();
            }
        }

        private void SendSupportMail_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                // Init must run before Version is read.
                AboutInfo.Instance.Init(Application);
                var subject = "Supportanfrage Elledex" + " - " + AboutInfo.Instance.Version;
                var body = "Bitte beschreiben Sie den aufgetretenen Fehler:";
                // LogName comes from Tracing; ".log" is appended unless the name already ends with
                // it.
                var logfilePath = LogName.EnsureEndsWith(".log");
                var recipient = "support@vendor.example";
                using (Email email = new Email(null, subject, true, false, false))
                {
                    email.Recipients.AddTo(recipient, "",AddressType.Smtp);
                    email.BodyHtml = body;
                    // Without a log file the message is still created, just with no attachment.
                    if (File.Exists(logfilePath))
                    {
                        // The log is zipped from a temp copy rather than the file itself; for a
                        // log named app.log this gives %TEMP%\app.log and %TEMP%\app.zip.
                        string tempLogfile = Path.Combine(Path.GetTempPath(), Path.GetFileName(logfilePath));
                        string zippedLogFile = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetFileName(tempLogfile), "zip"));
                        File.Copy(logfilePath, tempLogfile, true);
                        using (ZipArchive archive = new ZipArchive())
                        {
                            // "/" places the log at the archive root.
                            archive.AddFile(tempLogfile, "/");
                            archive.Save(zippedLogFile);
                        }


                        email.Attachments.Add(zippedLogFile);
                    }
                    // GetTempFileName creates an empty .tmp file, and the message is saved under
                    // the same name with the extension changed to .msg.
                    string messageFilePath = Path.ChangeExtension(Path.GetTempFileName(), "msg");
                    email.Save(messageFilePath);
                    // Runs inside the using block, after Save has written the file.
                    FileLinkObject.OpenFileWithDefaultProgram(messageFilePath);
                }
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException();
            }
        }
    }
}
