/*
 * Adds two actions to appointment list views that send the selected, not yet billed appointments
 * to Lexware as invoices: one creates real invoices, the other runs a test. Both actions go to one
 * handler, which first shows a modal date dialog. All billing work runs in the dialog's Accepting
 * handler. There the selection is validated and grouped by customer ID, and each group goes
 * through FindOrCreateContactAsync and CreateInvoiceForAppointmentsAsync, together with the period
 * taken from the list filter. Real runs mark each billed group and commit it at once, while test
 * runs collect previews into a text file.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Helpers;
using Elledex.Module.Model;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elledex.Module.Controllers
{
    public class AppointmentLexwareListViewController : BusinessObjectListViewController<Appointment>
    {
        #region Members

        public SimpleAction LexwareCreateInvoice;
        public SimpleAction LexwareTestInvoice;
        /// <summary>
        /// Stored in InvoiceAPI on every appointment that UpdateAppointmentsWithInvoiceData marks
        /// as billed.
        /// </summary>
        private const string APIName = "Lexware";

        #endregion

        #region Constructors

        public AppointmentLexwareListViewController()
        {
            LexwareCreateInvoice = new SimpleAction(this, this.GetActionID(nameof(LexwareCreateInvoice)), PredefinedCategory.RecordEdit)
            {
                Caption = "An Lexware",
                ImageName = Icons.Export
            };
            // Both actions share one handler, and the flag decides between creating invoices and
            // only collecting previews.
            LexwareCreateInvoice.Execute += (s, e) => ProcessStartAction_Execute(s, e, testlauf: false);

            LexwareTestInvoice = new SimpleAction(this, this.GetActionID(nameof(LexwareTestInvoice)), PredefinedCategory.RecordEdit)
            {
                Caption = "An Lexware (TESTLAUF)",
                ImageName = Icons.Export
            };
            LexwareTestInvoice.Execute += (s, e) => ProcessStartAction_Execute(s, e, testlauf: true);
        }

        #endregion

        #region Events
        protected override void OnActivated()
        {
            base.OnActivated();
            try
            {
                // The controller is active only when the global config exists and holds a
                // non-empty key. If Instance is null, the ?. chain gives null, negating it stays
                // null, and null == true is false.
                Active.SetItemValue(nameof(AppointmentLexwareListViewController) + ".Active",
                    //(^ this is required to differentiate other controllers in the model!)
                    !GlobalConfig.Instance?.LexwareAPIKey.IsNullOrEmpty() == true);
            }
            catch
            {
                // Any exception while reading the configuration deactivates the controller instead
                // of letting activation fail.
                Active.SetItemValue(nameof(AppointmentLexwareListViewController) + ".Active", false);
            }
        }


        #endregion

        #region Action Handlers

        /// <summary>
        /// Works in two stages: this part only builds and shows the date dialog, and the Accepting
        /// handler does the billing. "Running" is a named reason on Enabled that disables the
        /// actions until RemoveItem lifts it.
        /// </summary>
        private async void ProcessStartAction_Execute(object sender, SimpleActionExecuteEventArgs e, bool testlauf)
        {
            // UI sperren
            LexwareCreateInvoice.Enabled["Running"] = false;
            LexwareTestInvoice.Enabled["Running"] = false;

            this.Application.ShowToastMsg(testlauf ? "Initialisiere TESTLAUF…" : "Initialisiere Rechnungserstellung…");

            try
            {
                // DateInput-Objekt anlegen
                var dateSpace = Application.CreateObjectSpace(typeof(DateInputObject));
                var param = dateSpace.CreateObject<DateInputObject>();
                // The date entered in this view is read later through param.InvoiceDate inside the
                // Accepting handler.
                var dateView = Application.CreateDetailView(dateSpace, param);
                dateView.ViewEditMode = ViewEditMode.Edit;
                e.ShowViewParameters.CreatedView = dateView;
                // A modal window with a DialogController gives OK and Cancel buttons: accepting
                // raises Accepting, and cancelling raises Cancelling.
                e.ShowViewParameters.TargetWindow = TargetWindow.NewModalWindow;
                var dialog = Application.CreateController<DialogController>();
                e.ShowViewParameters.Controllers.Add(dialog);

                // The handler is async, and the finally below runs as soon as the dialog is set
                // up, so the handler sets the "Running" lock again itself while customers are
                // being processed.
                dialog.Accepting += async (s, args) =>
                {
                    LexwareCreateInvoice.Enabled["Running"] = false;
                    LexwareTestInvoice.Enabled["Running"] = false;
                    try
                    {
                    bool showRetryShown = false;
                    // Shows the waiting toast only on the first retry of a run. The flag is
                    // captured once per Accepting call, so each run can show the toast once.
                    Action<int, int> onRetry = (attempt, waitMs) =>
                    {
                        if (showRetryShown) return;
                        this.Application.ShowToastMsg("⏳ Warte auf Lexware…");
                        showRetryShown = true;
                    };
                    

                    LexwareService service = new LexwareService(onRetry); // Client aus INI laden

                    var invoiceDate = param.InvoiceDate; // Datum holen

                    // Throws UserFriendlyException when nothing is selected, when all selected
                    // appointments are billed, or when one lacks an activity. The exception leaves
                    // this handler after the finally below has re-enabled the actions.
                    var validationResult = ValidateAppointments();
                    var appointments = validationResult.ValidAppointments;

                    // Reached when every unbilled appointment lacks a contact or a customer ID.
                    if (appointments.Count == 0)
                    {
                        this.Application.ShowToastMsg("Keine gültigen Termine gefunden.", InformationType.Warning);
                        return;
                    }

                    // Valid appointments always have a contact with a non-empty customer ID, so
                    // the key is never empty. Example: five appointments, three for customer A and
                    // two for B, form two groups.
                    var grouped = appointments.GroupBy(a => a.Contact.CustomerID).ToList();

                    var successList = new List<string>();
                    var errorList = new List<string>();
                    var previewList = new List<LexwareService.InvoicePreviewResult>();

                    // Zeitraum einmal bestimmen
                    var (period_start, period_end) = TryGetPeriodFromFilter(); // darf (DateTime.MinValue, DateTime.MinValue) sein

                    // Drives the progress toast: in the example above, A shows "(1/2) – 3
                    // Termin(e)" and B shows "(2/2) – 2 Termin(e)".
                    int totalGroups = grouped.Count;
                    int groupIndex = 0;

                    foreach (var group in grouped)
                    {
                        groupIndex++;

                        string customerId = group.Key;
                        int count = group.Count();

                        var modeLabel = testlauf ? "Teste" : "Verarbeite";

                        // Toast VOR Start
                        this.Application.ShowToastMsg(
                            $"{modeLabel} Kunde \"{customerId}\" ({groupIndex}/{totalGroups}) – {count} Termin(e)");

                        try
                        {
                            var contact = group.First().Contact;
                            // The first appointment's contact stands for the whole group, because
                            // all of them share the customer ID.
                            var lexwareContact = await service.FindOrCreateContactAsync(contact);

                            var (metaData, preview) = await service.CreateInvoiceForAppointmentsAsync(
                                group.ToList(), lexwareContact, contact, false, invoiceDate, period_start, period_end, testlauf);

                            // A preview means nothing was booked for this group, so its
                            // appointments stay unbilled.
                            if (preview != null)
                            {
                                previewList.Add(preview);
                                continue; // im Testlauf kein UpdateAppointmentsWithInvoiceData
                            }

                            // When both results are null, the group goes into neither list, and no
                            // final toast mentions it.
                            if (metaData != null)
                            {
                                // Each group is committed right away, so groups billed before a
                                // later failure stay billed.
                                UpdateAppointmentsWithInvoiceData(group.ToList());
                                successList.Add(customerId);
                            }
                        }
                        catch (Exception exGroup)
                        {
                            // statt ShowMessageBox: Fehler merken und weiter zum nächsten Kunden
                            exGroup.Save();
                            // Keeps only the text before the first "| Details:" marker. Example:
                            // "Timeout | Details: …" becomes "Timeout", prefixed with the customer
                            // ID.
                            errorList.Add(customerId + ": " + exGroup.Message
                                                .Split("| Details:", StringSplitOptions.None)[0]
                                                .Trim());
                        }
                    }

                    // Testlauf: Vorschau als Datei speichern
                    if (testlauf && previewList.Any())
                    {
                        var sb = new System.Text.StringBuilder();
                        sb.AppendLine("Vorschau der Abrechnung");
                        sb.AppendLine("========================");
                        sb.AppendLine();

                        foreach (var p in previewList)
                        {
                            sb.AppendLine(LexwareService.InvoicePreviewFormatter.ToText(p));
                            sb.AppendLine("------------------------------");
                        }

                        // The timestamp, accurate to the second, keeps each test run from
                        // overwriting an earlier preview file on the desktop.
                        var file = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                            $"Lexware_Testlauf_{DateTime.Now:yyyyMMdd_HHmmss}.txt");

                        File.WriteAllText(file, sb.ToString(), System.Text.Encoding.UTF8);

                        // Datei direkt öffnen
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = file, UseShellExecute = true }); }
                        catch { }

                        this.Application.ShowToastMsg(
                            "Testlauf abgeschlossen.\nDie Vorschau wurde als Datei gespeichert:\n" + file,
                            WinMessageType.Toast, 0, InformationType.Info);

                        // If there were errors, control falls through so the error toast below is
                        // still shown.
                        if (!errorList.Any()) return; // ohne Fehler ist danach Schluss
                    }


                    // Ergebnis-Statusmeldung
                    if (successList.Any())
                    {
                        this.Application.ShowToastMsg(
                            "Folgende Kunden wurden abgerechnet:\n" + successList.Join("\n"),
                            InformationType.Success);
                    }
                    if (errorList.Any())
                    {
                        // The last sentence holds because each successful group was already
                        // committed inside the loop.
                        var errorMsg = "Fehler bei folgenden Kundennummern:\n\n"
                                         + errorList.Join("\n")
                                         + "\n\nErfolgreiche Termine wurden auf 'abgerechnet' gesetzt.";
                        this.Application.ShowToastMsg(errorMsg, WinMessageType.Toast, 0, InformationType.Error);
                    }
                    }
                    finally
                    {
                        // Lifts the lock set at the start of this handler, including when
                        // validation throws or an early return leaves.
                        LexwareCreateInvoice.Enabled.RemoveItem("Running");
                        LexwareTestInvoice.Enabled.RemoveItem("Running");
                    }
                };

                // Cancelling only shows a toast, because no billing state has changed at that
                // point.
                dialog.Cancelling += (s, args) => this.Application.ShowToastMsg("Abgebrochen.", InformationType.Warning);
            }
            catch (Exception ex)
            {
                // Catches failures while building the dialog. Errors during billing are handled
                // per customer inside the Accepting handler.
                ex.Save();
                this.Application.ShowToastMsg("Lexware‑Fehler: " + ex.Message, WinMessageType.Toast, 0, InformationType.Error);
            }
            finally
            {
                // UI wieder freigeben
                LexwareCreateInvoice.Enabled.RemoveItem("Running");
                LexwareTestInvoice.Enabled.RemoveItem("Running");
            }

        }

        /// <summary>
        /// Reads the period from the list criterion named PeriodFilter, which is expected to be a
        /// group of comparisons on StartOn. GreaterOrEqual gives the start. Less gives the end,
        /// moved back one day to make it inclusive: a Less bound on the first day of the next month
        /// gives the last day of the month. If several operands match, the last one wins. The pair
        /// is returned only when both bounds are found; otherwise both values are
        /// DateTime.MinValue.
        /// </summary>
        private (DateTime Start, DateTime End) TryGetPeriodFromFilter()
        {
            if (!View.CollectionSource.Criteria.ContainsKey("PeriodFilter"))
                return (default, default);

            if (View.CollectionSource.Criteria["PeriodFilter"] is not DevExpress.Data.Filtering.GroupOperator op)
                return (default, default);

            DateTime? start = null;
            DateTime? end = null;

            foreach (var operand in op.Operands.OfType<DevExpress.Data.Filtering.BinaryOperator>())
            {
                if (operand.LeftOperand is DevExpress.Data.Filtering.OperandProperty propertyOp &&
                    propertyOp.PropertyName == nameof(Appointment.StartOn))
                {
                    // Ab-Datum (BinaryOperatorType.GreaterOrEqual)
                    if (operand.OperatorType == DevExpress.Data.Filtering.BinaryOperatorType.GreaterOrEqual)
                    {
                        // Assumes the right operand is an OperandValue that holds a DateTime; any
                        // other shape makes the cast throw.
                        start = (DateTime)((DevExpress.Data.Filtering.OperandValue)operand.RightOperand).Value;
                    }

                    // Bis-Datum (BinaryOperatorType.Less)
                    if (operand.OperatorType == DevExpress.Data.Filtering.BinaryOperatorType.Less)
                    {
                        var endDate = (DateTime)((DevExpress.Data.Filtering.OperandValue)operand.RightOperand).Value;
                        end = endDate.AddDays(-1); // 1 Tag abziehen, da das Bis-Datum im Filter exklusiv ist
                    }
                }
            }

            if (start != null && end != null)
                return (start.Value, end.Value);

            return (default, default);
        }

        /// <summary>
        /// Throws a UserFriendlyException, stopping the whole run, when nothing is selected, when
        /// every selected appointment is billed, or when any unbilled one lacks an activity.
        /// Appointments without a contact or customer ID are dropped silently and only counted.
        /// Example: 10 selected, 2 billed and 1 without a customer ID give 7 valid,
        /// SkippedAlreadyBilled 2 and SkippedNoCustomerId 1.
        /// </summary>
        private AppointmentValidationResult ValidateAppointments()
        {
            // alle selektieren
            var allSelected = View.SelectedObjects.Cast<Appointment>().ToList();

            if (!allSelected.Any())
            {
                throw new UserFriendlyException("Keine Termine ausgewählt.");
            }

            int countAlreadyBilled = allSelected.Count(a => a.BillingStatus == AppointmentBillingStatus.Billed);

            // nach abgerechneten filtern
            var appointments = allSelected.Where(a => a.BillingStatus != AppointmentBillingStatus.Billed).ToList();

            if (!appointments.Any())
            {
                throw new UserFriendlyException("Alle ausgewählten Termine wurden bereits abgerechnet.");
            }

            // nach invalid filtern (hier null)
            if (appointments.Any(a => a.Activity == null))
                throw new UserFriendlyException("Mindestens ein Termin ohne Tätigkeit.");

            // Nach fehlender CustomerID filtern
            var validAppointments = appointments
                                   .Where(a => !a.Contact?.CustomerID.IsEmptyOrWhiteSpace() == true)
                                   .ToList();

            // Counts only the appointments removed for a missing contact or customer ID. Billed
            // ones were removed earlier and are counted separately.
            int countNoCustomerId = appointments.Count - validAppointments.Count;

            var result = new AppointmentValidationResult
            {
                ValidAppointments = validAppointments,
                SkippedAlreadyBilled = countAlreadyBilled,
                SkippedNoCustomerId = countNoCustomerId
            };

            return result;
        }

        /// <summary>
        /// Marks the group as billed through Lexware and commits the controller's object space
        /// immediately, so each customer's status is saved before the next customer is processed.
        /// </summary>
        private void UpdateAppointmentsWithInvoiceData(List<Appointment> appointments)
        {
            foreach (Appointment a in appointments)
            {
                a.InvoiceAPI = APIName;
                a.BillingStatus = AppointmentBillingStatus.Billed;
            }
            this.ObjectSpace.CommitChanges();
        }

        #endregion

        #region Classes

        /// <summary>
        /// Holds the valid appointments plus the counts of those skipped as already billed or as
        /// lacking a customer ID.
        /// </summary>
        private class AppointmentValidationResult
        {
            public List<Appointment> ValidAppointments { get; set; }
            public int SkippedAlreadyBilled { get; set; }
            public int SkippedNoCustomerId { get; set; }
        }

        #endregion

    }
}
