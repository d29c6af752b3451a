/*
 * Declares a module that brings in its required platform and application modules and, on database
 * update, supplies the regular updater plus a predefined reports updater. Before registering its
 * two Appointment reports, the update step deletes stored predefined reports whose display names
 * use the underscore spelling of the same report names. It then registers the reports under the
 * hyphen spelling with the same suffix.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.ReportsV2;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using Elledex.Module.BusinessObjects.Config;

namespace Elledex.Time.Module;

// For more typical usage scenarios, be sure to check out https://docs.devexpress.com/eXpressAppFramework/DevExpress.ExpressApp.ModuleBase.
public sealed class TimeModule : ModuleBase, Elledex.Module.BusinessObjects.Config.ILicModule {
    public TimeModule() : base() {
        // The listed modules are loaded together with this one whenever it is added to an
        // application.
        RequiredModuleTypes.Add(typeof(SystemModule));
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.ConditionalAppearance.ConditionalAppearanceModule));
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Dashboards.DashboardsModule));
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Office.OfficeModule));
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.ReportsV2.ReportsModuleV2));
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Validation.ValidationModule));
        RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.ViewVariantsModule.ViewVariantsModule));
        RequiredModuleTypes.Add(typeof(Elledex.Module.ElledexModule));

    }
    public override IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB) {
        ModuleUpdater updater = new DatabaseUpdate.Updater(objectSpace, versionFromDB);
        //Predefined reports
        var predefRepsUpdater = new PredefinedReportsUpdater(Application, objectSpace, versionFromDB);
        predefRepsUpdater.UseMultipleUpdaters = true;
        try {
            // Matches only predefined reports whose DisplayName is one of the two underscore names
            // followed by the shared suffix.
            var preDefReports = objectSpace.GetObjects<DevExpress.Persistent.BaseImpl.ReportDataV2>()
                .Where(x => x.IsPredefined == true && (x.DisplayName == "OI1_Leistungsnachweis" + Elledex.Module.Controllers.ReportsCopyPredefinedReportsController.SuffixPredefiniedReport || x.DisplayName == "OI2_Leistungsnachweis" + Elledex.Module.Controllers.ReportsCopyPredefinedReportsController.SuffixPredefiniedReport))
                .ToArray();
            if (preDefReports == null) {
                //don't delete them
            } else {
                //Delete report
                preDefReports.ForEach(x => objectSpace.GetObjectByKey<DevExpress.Persistent.BaseImpl.ReportDataV2>(x.Oid).Delete());
            }
            objectSpace.CommitChanges();
        } catch { }
        // Replace turns the underscores into hyphens, so these names differ from the ones matched
        // by the delete query above, and each report is bound to Appointment as its data type.
        predefRepsUpdater.AddPredefinedReport<OI1_Leistungsnachweis>("OI1_Leistungsnachweis".Replace("_", "-") + Elledex.Module.Controllers.ReportsCopyPredefinedReportsController.SuffixPredefiniedReport, typeof(Elledex.Module.BusinessObjects.Appointment));
        predefRepsUpdater.AddPredefinedReport<OI2_Leistungsnachweis>("OI2_Leistungsnachweis".Replace("_", "-") + Elledex.Module.Controllers.ReportsCopyPredefinedReportsController.SuffixPredefiniedReport, typeof(Elledex.Module.BusinessObjects.Appointment));
        return new ModuleUpdater[] {
            updater,
            predefRepsUpdater
        };
    }
    public override void Setup(XafApplication application) {
        base.Setup(application);
        // Manage various aspects of the application UI and behavior at the module level.
    }
    public override void CustomizeTypesInfo(ITypesInfo typesInfo) {
        base.CustomizeTypesInfo(typesInfo);
        // The helper runs after the base customization, on the same types info.
        CalculatedPersistentAliasHelper.CustomizeTypesInfo(typesInfo);
    }
    public string LicModuleName {
        // Fixed name returned for the ILicModule interface.
        get { return "ModulTime"; }
    }
}
