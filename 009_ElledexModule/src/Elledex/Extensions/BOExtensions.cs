/*
 * Builds a task's status mail from the stored "Statusmail" report and hands it to the mail layer,
 * and also sends saved e-mail drafts and finds the task linked to the selected Outlook mail. For
 * status mails, SendStatusMailIfNotCurrentUser calls SendStatusMail, which calls CreateStatusMail
 * with autosend set. CreateStatusMail picks the recipient, loads the report into its own object
 * space and limits it to the task. It can also limit which entries appear, then exports the report
 * to HTML. The HTML is post-processed with regex and HtmlAgilityPack before a MailSender either
 * opens an Outlook item or sends it. Most failures are swallowed or logged with Save, so a broken
 * step leaves the mail unsent.
 */
using DevExpress.ExpressApp.Office.Win;
using DevExpress.ExpressApp.Office;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using Elledex.Mapi;
using Elledex.Mail;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Win.Extensions;
using Elledex.Module.Win.Services;
using Elledex.Module.Win;
using Elledex.Xpo.Persistent;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;
using System.IO;
using DevExpress.Data.Filtering;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.Native.Parameters;
using HtmlAgilityPack;
using Task = Elledex.Module.BusinessObjects.Task;
using Contact = Elledex.Module.BusinessObjects.Contact;

namespace Elledex.Extensions;

public static partial class BOExtensions
{
    /// <summary>
    /// Notifies the assignee by status mail, but only when someone other than the assignee changed
    /// the task; every exception is swallowed so the caller never sees a mail failure.
    /// </summary>
    public static void SendStatusMailIfNotCurrentUser(this Task task, XafApplication application)
    {
        try
        {
            // No assignee, or the assignee is the current user, means there is nobody else to
            // notify.
            if (task.User == null || SecuritySystem.CurrentUserId.Equals(task.User.Oid))
            {
                return;
            }
            if (task.IsDeleted)
            {
                return;
            }
            task.SendStatusMail(application, MailType.StatusMailToMitarbeiter);
        }
        catch
        {

        }
    }
    /// <summary>
    /// Always sends automatically with all entry rules applied by CreateStatusMail, so an empty
    /// recipient silently ends the send.
    /// </summary>
    public static void SendStatusMail(this Task task, XafApplication application, MailType mailType)
    {
        task.CreateStatusMail(application, mailType, true);
    }

    /// <summary>
    /// Collects the entries the current user created since local midnight, for example entries from
    /// 08:10 and 14:30 today, but not one from 23:50 yesterday.
    /// </summary>
    static Guid[] GetTodaysOwnEntryOids(Task task)
    {
        var userId = SecuritySystem.CurrentUserId;
        var today = DateTime.Today;

        return task.Entries
            .Where(e => e.CreatedBy != null && e.CreatedBy.Oid.Equals(userId) && e.CreatedOn >= today)
            .Select(e => e.Oid)
            .ToArray();
    }

    /// <param name="entryOids">If not null, only these entries are included in the status mail report. 
    /// Pass null (default) to include all entries for manual sends.</param>
    public static void CreateStatusMail(this Task obj, XafApplication application, MailType mailType, bool autosend = false, IReadOnlyCollection<Guid> entryOids = null)
    {
        try
        {
            // The recipient depends on the mail type: assignee, creator, or a distribution list
            // from GetVerteilerExternEmails or GetVerteilerInternEmails; unknown types get an
            // empty string.
            string sendTo = mailType switch
            {
                MailType.StatusMailToMitarbeiter => obj.User?.EmailAddress,
                MailType.StatusMailToMitarbeiterWannVone => obj.User?.EmailAddress,
                MailType.StatusMailErledigungToMain => obj.CreatedBy?.EmailAddress,
                MailType.GetTaskToUser => obj.User?.EmailAddress,
                MailType.StatusMailToErsteller => obj.CreatedBy?.EmailAddress,
                MailType.StatusMailToVerteilerExtern => obj.GetVerteilerExternEmails(),
                MailType.StatusMailToVerteilerIntern => obj.GetVerteilerInternEmails(),
                _ => string.Empty
            };

            // Because && binds tighter than ||, this returns when an automatic send has no
            // recipient, or, for manual sends too, when the Outlook check fails.
            if (autosend && sendTo.IsEmptyOrWhiteSpace() || !OutlookExtensions.CheckIsCorrectOutlookInstalled())
            {
                return;
            }

            // Only the automatic subject uses this prefix; for a manual send the subject always
            // starts with "Info: ".
            var subjectPrefix = mailType switch
            {
                MailType.StatusMailToMitarbeiter => "Aktualisierung",
                MailType.GetTaskToUser => "Zuständig",
                MailType.StatusMailErledigungToMain => "Erledigt",
                _ => "Info"
            };

            // The report runs in a fresh ReportDataV2 object space, so the task is re-fetched
            // there and its Oid drives the report filter.
            using var os = application.CreateObjectSpace<ReportDataV2>();
            var newTaskInNestedContext = os.GetObject(obj);
            var rp = XAFExtensions.GetReport(os,"Statusmail");
            if (rp == null)
            {
                return;
            }
            using var report = ReportDataProvider.GetReportStorage(os.ServiceProvider).LoadReport(rp);
            var ns = ReportsModuleV2.FindReportsModule(application.Modules);
            if (ns?.ReportsDataSourceHelper == null)
            {
                return;
            }
            var dataSourceHelper = ns.ReportsDataSourceHelper;
            var critiria = CriteriaOperator.FromLambda<Task>(x => x.Oid == newTaskInNestedContext.Oid);
            // Restricts the report's data source to the single task selected by the Oid criteria.
            dataSourceHelper.SetupBeforePrint(report, null, critiria, true, null, false);

            // Filter Entries to only today's own entries when autosending
            if (entryOids == null && autosend)
            {
                // A config load failure counts as false, so all entries are shown.
                bool sendStatusMailsOnlyChanges = false;
                try
                {
                    sendStatusMailsOnlyChanges = GlobalConfig.Instance.SendStatusMailsOnlyChanges;
                }
                catch
                {
                    // Ignoriere Fehler beim Laden der GlobalConfig
                }
                if (sendStatusMailsOnlyChanges)
                {
                    entryOids = GetTodaysOwnEntryOids(obj);
                }
            }

            if (entryOids != null)
            {
                // An empty Oid list becomes a null-Oid test instead of an empty In list, so the
                // Entries bands show only entries without an Oid; otherwise the list becomes an In
                // criteria on Oid.
                var entryFilter = entryOids.Count == 0
                    ? "[Oid] Is Null"
                    : new InOperator("Oid", entryOids).ToString();

                // Only detail bands bound to the Entries data member are filtered; other bands
                // keep all their rows.
                foreach (var detailBand in report.Bands.OfType<DetailReportBand>()
                    .Where(b => b.DataMember == "Entries"))
                {
                    detailBand.FilterString = entryFilter;
                }
            }



            using var memoryStream = new MemoryStream();
            report.ExportToHtml(memoryStream,new HtmlExportOptions()
            {
                UseHRefHyperlinks = true,
                RemoveSecondarySymbols = false
            });
            var myHtml = Encoding.Default.GetString(memoryStream.ToArray());

            // Doppelten Text entfernen, wenn doubleTxt und txt identisch sind
            try
            {
                // Finds cells where the same text appears once plain and again inside a hyperlink;
                // removing the first occurrence turns "<nobr>ABC</nobr><a
                // ...><nobr>ABC</nobr></a></td>" into "<nobr></nobr><a
                // ...><nobr>ABC</nobr></a></td>".
                foreach (Match m in Regex.Matches(myHtml, @"<nobr>(?'doubleTxt'.+)</nobr><a href=\"".*style=(.*)text-decoration:none;\""><nobr>(?'txt'.+)</nobr></a></td>"))
                {
                    if (m.Success)
                    {
                        var doubleTxt = m.Groups["doubleTxt"].Value;
                        var txt = m.Groups["txt"].Value;
                        if (doubleTxt == txt)
                        {
                            var textNew = m.Value;
                            textNew = textNew.Substring(0, textNew.IndexOf(txt)) + textNew.Substring(textNew.IndexOf(txt) + txt.Length);
                            myHtml = myHtml.Replace(m.Value, textNew);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }

            try
            {
                var htmlDoc = new HtmlDocument();
                htmlDoc.LoadHtml(myHtml);

                // Fallback font used when the exported style block has no class rule with a
                // font-family.
                var fontFamily = "Arial";
                var fontSize = "13px";
                var styleNode = htmlDoc.DocumentNode.SelectSingleNode("//style");
                if (styleNode != null)
                {
                    // Takes the first CSS class rule in the style block that contains a
                    // font-family declaration, and reads its font-size if present.
                    var match = Regex.Match(styleNode.InnerText,
                        @"\.(?<class>[^\s{]+)\s*\{(?<rules>[^}]*(font-family\s*:[^;]+;)[^}]*(font-size\s*:[^;]+;)?[^}]*)\}",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (match.Success)
                    {
                        var rules = match.Groups["rules"].Value;
                        var familyMatch = Regex.Match(rules, @"font-family\s*:\s*([^;]+)", RegexOptions.IgnoreCase);
                        if (familyMatch.Success)
                        {
                            fontFamily = familyMatch.Groups[1].Value.Trim();
                        }

                        var sizeMatch = Regex.Match(rules, @"font-size\s*:\s*([^;]+)", RegexOptions.IgnoreCase);
                        if (sizeMatch.Success)
                        {
                            fontSize = sizeMatch.Groups[1].Value.Trim();
                        }
                    }
                }

                var bodyNode = htmlDoc.DocumentNode.SelectSingleNode("//body");
                if (bodyNode != null)
                {
                    var blankDivs = "<div>&nbsp;</div><div>&nbsp;</div>";
                    // Inserts two blank lines at the top of the body in the report's own font, for
                    // example Arial 13px when no rule was found.
                    var prefix = $"<div style=\"font-family:{fontFamily};font-size:{fontSize};\">{blankDivs}</div>";
                    bodyNode.InnerHtml = prefix + bodyNode.InnerHtml;
                }
                myHtml = htmlDoc.DocumentNode.OuterHtml;
            }
            catch (Exception ex)
            {
                ex.Save();
            }



            MailSender ms = new(application.ServiceProvider.GetRequiredService<IMailWorkerQueue>());

            // The flag is read from LogStatusMails; a config failure leaves it false and selects
            // the direct send path.
            var ignoreSetLetterTitle = false;
            try
            {
                ignoreSetLetterTitle = GlobalConfig.Instance.LogStatusMails;
            }
            catch
            {
                // Ignoriere Fehler beim Laden der GlobalConfig
            }

            // Example: an automatic StatusMailToMitarbeiter mail for subject "Dach" becomes
            // "Aktualisierung: Dach"; a manual one becomes "Info: Dach".
            var subject = (subjectPrefix.IsEmpty() || !autosend ? "Info: " : subjectPrefix + ": ") + newTaskInNestedContext.Subject;
            // Manual sends with LogStatusMails set go through a MailWorkerItem flagged
            // IgnoreSetLetterTitle; all other cases pass the HTML, subject and recipient directly,
            // with !autosend telling SendStatusMail the send was manual.
            if (ignoreSetLetterTitle && !autosend)
            {
                MailWorkerItem mailWorkerItemStatusMail = new(newTaskInNestedContext, subject, mailType)
                { IgnoreSetLetterTitle = true };
                ms.CreateOlMailItem(mailWorkerItemStatusMail, myHtml, true, "", true);
            }
            else
            {
                ms.SendStatusMail(myHtml, subject, sendTo, !autosend);
            }
        }
        catch (Exception ex)
        {
            // Any earlier unhandled failure reaches the user as one generic message and is
            // rethrown as a user-friendly exception.
            ex.ShowAndThrowUserFriendlyException("Es gab einen Fehler beim Generieren der Statusmail. Bitte öffnen Sie den Vorgang neu und versuchen es erneut.");
        }
    }

    /// <summary>
    /// Rebuilds the mail from the draft's stored JSON dialog options, resolves its contact and task
    /// by Oid in the given object space, then sets addresses and subject. It sends automatically
    /// only when tryAutoSend is set and the draft has a full body.
    /// </summary>
    public static void SendDraftEMail(this EmailDraftDocument document, IObjectSpace os, IMailWorkerQueue mailWorkerQueue, bool tryAutoSend = false)
    {
        try
        {
            var ms = new MailSender(mailWorkerQueue);
            var mwi = new MailWorkerItem(document.EmailDialogOptionsJSON.CreateInstanceFromString<EmailDialogOptions>());
            mwi.EmailAttachments = document.GetAttachmentList();
            mwi.FilePathOptions.Contact = (Contact)os.GetObjectByKey(typeof(Contact), mwi.FilePathOptions.ContactOid);
            mwi.FilePathOptions.Task = (Task)os.GetObjectByKey(typeof(Task), mwi.FilePathOptions.TaskOid);
            // Setting Task also overwrites the item's TaskOid, Subject and TaskContactOid from the
            // resolved task.
            mwi.Task = (Task)os.GetObjectByKey(typeof(Task), mwi.FilePathOptions.TaskOid);
            ms.CreateOlMailItem(mwi, document.Text,document.FullBody,document.SenderAddress);
            ms.SetMailAddressesTo(document.ToAddress);
            ms.SetMailAddressesCC(document.CCAddress);
            ms.SetMailAddressesBCC(document.BCCAddress);
            ms.SetMailSubject(document.Subject);
            if (tryAutoSend)
            {
                if (document.FullBody)
                {
                    //Alles wird generiert
                    //Wir Versenden automatic die Mail.
                    ms.SendOlMail();
                }
            }

        }
        catch (Exception ex)
        {
            ex.ShowAndThrowUserFriendlyException("Es ist ein Fehler beim Senden der Vorlage aufgetreten. Bitte versuchen Sie es erneut.");
        }
    }

    /// <summary>
    /// Reads task IDs from the selected Outlook mail and returns the first task whose Oid string or
    /// OITaskID matches. A lookup error skips to the next ID, and null means no match.
    /// </summary>
    public static async System.Threading.Tasks.Task<Task> GetTaskFromSelectedMail(this IObjectSpace os)
    {
        var oITaskIDs = await OutlookExtensions.GetOITaskIDsFromSelectedMail();
        try
        {
            foreach (var oITaskID in oITaskIDs)
            {
                try
                {
                    var task = await os.AsXPObjectSpace()?.FindObjectAsync<Elledex.Module.BusinessObjects.Task>(
                        CriteriaOperator.FromLambda<Task>(x => x.Oid.ToString() == oITaskID || x.OITaskID == oITaskID));
                    if (task != null)
                    {
                        return task;
                    }
                }
                catch { }
            }
        }
        catch(Exception ex)
        {
            
            ex.Save();
        }
        return null;
    }


}
