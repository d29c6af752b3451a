using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.Persistent.BaseImpl;
using Elledex.Extensions;
using System;
using System.Reflection;


namespace Elledex.Module.Controllers;

/// <summary>
/// Dieser Controller kopiert alle vordefinieren Berichte inkl. neuer vordefinierter Berichte in die Datenbank und entfernt den Suffix für die Standard-Berichte.<br />
/// 1. Erweiterungen der Anwendung sind genau zu protokollieren (Git-commit)<br />
/// 2. Ein Upgrade der Software kann nicht erfolgen, wenn die Erweiterungen auf einem Stand vor dem Upgrade sind! Das System ist dann in eine unvorhersehbare Lage geraten.
/// </summary>
public class ReportsCopyPredefinedReportsController : DevExpress.ExpressApp.ReportsV2.CopyPredefinedReportsController
{
    public static string SuffixPredefiniedReport = " (Standard)";

    public ReportsCopyPredefinedReportsController()
    {
    }


    protected override void CopyPredefinedReports(SimpleActionExecuteEventArgs e)
    {
        base.CopyPredefinedReports(e);
        // Uses the selected reports' DisplayName as the predicted name for the copy that the base
        // call created.
        foreach (ReportDataV2? report in e.SelectedObjects)
        {
            RemoveSuffixPredefiniedReport(report.PredefinedReportType, report.DisplayName);
        }

        ObjectSpace.CommitChanges();
    }

    /// <summary>
    /// Entternt den Suffix SuffixPredefiniedReport beim Kopieren von Standard-Berichten
    /// </summary>
    /// <param name="PredefinedType">Der Typ des Standardberichts</param>
    /// <param name="name">Der vorausgesagte Name aus Typ.DisplayName</param>
    public void RemoveSuffixPredefiniedReport(Type PredefinedType, string name)
    {
        var newReport = ObjectSpace.FindObject<ReportDataV2>(CriteriaOperator.And(
                                                   new BinaryOperator(nameof(ReportDataV2.DisplayName), name),
                                                   new NullOperator(nameof(ReportDataV2.PredefinedReportType))));
        if (newReport != null && newReport.DisplayName.EndsWith(SuffixPredefiniedReport))
        {
            // For example, "Invoice (Standard)" becomes "Invoice" and then "Invoice_Copy".
            newReport.DisplayName = newReport.DisplayName[..^SuffixPredefiniedReport.Length];
            newReport.DisplayName += "_Copy";
            Application.ShowToastMsg("Denken Sie an die Leseberechtigung 'Bericht' für die entsprechenden Benutzer!", InformationType.Info);
        }
    }
}
