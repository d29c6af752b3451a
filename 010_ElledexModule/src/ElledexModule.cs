/*
 * Configures the application's main XAF module: it declares its required modules and exported
 * types, sets static settings at construction, and hooks application events during Setup. Type
 * metadata is changed in CustomizeTypesInfo from configuration and database contents. Login and
 * logoff handlers clean up per-user state, and detail-view creation can be redirected by
 * validation rules. The static CS value is turned into a plain string and used to open separate
 * XPO object spaces, in the constructor, in CustomizeTypesInfo and at logoff. Import mode
 * (CUBaseObject.IsImportActive) skips the audit, model-store, logoff, license and
 * notification-cleanup wiring.
 */
using System;
using System.Collections.Generic;
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using System.ComponentModel;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Xpo;
using DevExpress.ExpressApp.Security;
using DevExpress.Persistent.Validation;
using DevExpress.ExpressApp.Validation;
using DevExpress.Utils;
using DevExpress.ExpressApp.Notifications;
using DevExpress.Xpo.Logger;
using DevExpress.Xpo.Logger.Transport;
using System.Threading.Tasks;
using DevExpress.Xpo.DB;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Updating;
using LlamachantFramework.Module;
using DevExpress.Data.Filtering;
using System.Linq;
using DevExpress.XtraReports.Security;
using System.Security;
using DevExpress.Persistent.BaseImpl.AuditTrail;
using Elledex.Module.BusinessObjects.BaseObjects;
using DevExpress.Data;
using DevExpress.Xpo.Metadata;
using System.Reflection;
using System.Data;
using Elledex.Module.BusinessObjects;
using System.Linq.Expressions;
using System.Drawing;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Xpo;
using Elledex.Xpo.Persistent;
using DevExpress.Persistent.AuditTrail;
using DevExpress.ExpressApp.ReportsV2;
using Elledex.Extensions;
using DevExpress.ExpressApp.Office;
using HtmlAgilityPack;
using DevExpress.Xpo;
using Elledex.Module.Helpers;
using Elledex.Module.DatabaseUpdate;
using DevExpress.ExpressApp.SystemModule;
using Elledex.Module.Controllers;
using DevExpress.Persistent.Base.General;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using DeepL.Model;
using DevExpress.Data.Helpers;
using DevExpress.ExpressApp.Drawing;
using DevExpress.ExpressApp.ImportExport;
using DevExpress.Security.Resources;
using DevExpress.XtraRichEdit.Services;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.Model;
using Elledex.Module.Rules;
using Elledex.Module.Services;
using Elledex.Module.Services.BranchMoveLog;

namespace Elledex.Module
{
    // For more typical usage scenarios, be sure to check out https://docs.devexpress.com/eXpressAppFramework/DevExpress.ExpressApp.ModuleBase.
    public sealed class ElledexModule : ModuleBase
    {
        /// <summary>
        /// Holds designer components; Dispose releases it only when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Sets process-wide static options once, when the module is constructed, so they are in
        /// place before Setup and CustomizeTypesInfo run.
        /// </summary>
        public ElledexModule() {
            InitializeComponent();
            this.RequiredModuleTypes.Add(typeof(LlamachantFramework.Module.LlamachantFrameworkModule));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.ModelDifference));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.ModelDifferenceAspect));

            DevExpress.Persistent.BaseImpl.BaseObject.OidInitializationMode = DevExpress.Persistent.BaseImpl.OidInitializationMode.AfterConstruction;
            // Reads the static CS value at construction, so whatever it holds at that moment is
            // what gets passed on.
            XpoHelper.SetGuidGenerationSettings(CS.ToUnsecureString());
            // The first argument is a display template and the second an equivalent criteria
            // expression. Iif guards a missing Country so the concatenation still yields text:
            // Street "Main 1", ZipPostal "12345", City "Town" and no country give "Main 1, 12345
            // Town, ".
            Address.SetFullAddressFormat("{Street}, {ZipPostal} {City}, {Country.Name}", "concat(Street, ', ', ZipPostal, ' ', City, ', ', Iif(IsNull(Country), '', Country.Name))");
            FilePathOptions.SetFormatSettings();
            DevExpress.XtraRichEdit.RichEditControlCompatibility.UseThemeFonts = false; // damit der Standardfont beim Anlegen einer neuen Mailvorlage genutzt wird
            DevExpress.XtraRichEdit.RichEditControlCompatibility.DefaultFontName = "Tahoma"; // speziell für Anlegen neuer Vorlage
            DevExpress.XtraRichEdit.RichEditControlCompatibility.DefaultFontSize = 8;
            DevExpress.Persistent.Base.PasswordCryptographer.UseSHA1_20K = true;
        }

        /// <summary>
        /// Cache filled lazily by GetLhc; it stays null until a check returns a non-null result.
        /// </summary>
        private static Lhc lhc;
        public static Boolean IsLhcValid { get; private set; }

        /// <summary>
        /// On the first call it builds an Lhc from the GlobalConfig license code and name, runs
        /// CheckLicenseCode and caches the result. Later calls return the cache. If the check
        /// returns null, the cache stays empty and the next call checks again.
        /// </summary>
        public static Lhc GetLhc()
        {
            if (lhc == null)
            {
                lhc = new Lhc()
                {
                    LicenseCode = GlobalConfig.Instance.LicenseCode,
                    LicenseName = GlobalConfig.Instance.LicenseName,
                }.CheckLicenseCode();
                // Assigned only when the cache is rebuilt. It stays false (its default) if the
                // first check throws, because the assignment is then never reached.
                IsLhcValid = lhc.IsNotNull() && lhc.IsDateValid();
            }
            return lhc;
        }

        public static IModelNavigationItem StartupNavigationItem;

        #region Database Update
        public static SecureString CS;

        /// <summary>
        /// Returns two updaters. UseMultipleUpdaters lets this predefined-reports updater sit
        /// alongside others. The Statusmail report is registered under its name plus the
        /// controller's suffix and bound to the Task data type.
        /// </summary>
        public override IEnumerable<DevExpress.ExpressApp.Updating.ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB)
        {
            ModuleUpdater updater = new DatabaseUpdate.Updater(objectSpace, versionFromDB);

            var reportsPredefinedUpdater = new PredefinedReportsUpdater(Application, objectSpace, versionFromDB);
            reportsPredefinedUpdater.UseMultipleUpdaters = true;
            reportsPredefinedUpdater.AddPredefinedReport<Statusmail>("Statusmail" + ReportsCopyPredefinedReportsController.SuffixPredefiniedReport, typeof(BusinessObjects.Task));

            return new ModuleUpdater[] { updater, reportsPredefinedUpdater };
        }
#endregion

        /// <summary>
        /// Attaches application-level handlers. LoggedOn, SetupComplete, DetailViewCreating and the
        /// branch-move log are always wired; the block below runs only outside import mode.
        /// </summary>
        public override void Setup(XafApplication application) {
            base.Setup(application);
            application.LoggedOn += Application_LoggedOn;
            Application.LinkNewObjectToParentImmediately = true;
            if (!CUBaseObject.IsImportActive) {
                AuditTrailService.GetService(Application.ServiceProvider).CustomizeAuditTrailSettings += AuditService_CustomizeAuditTrailSettings;

                application.CreateCustomModelDifferenceStore += Application_CreateCustomModelDifferenceStore;
                application.CreateCustomUserModelDifferenceStore += Application_CreateCustomUserModelDifferenceStore;
                application.LoggingOff += Application_LoggingOff;
                // Warms the license cache. Failures are discarded here, so IsLhcValid keeps
                // whatever value it had.
                try {
                    ElledexModule.GetLhc();
                }
                catch (Exception) { }
            }
            application.SetupComplete += Application_SetupComplete;
            application.DetailViewCreating += Application_DetailViewCreating;
            BranchMoveLogIntegration.Attach(application);
        }

        /// <summary>
        /// Registers the custom show-detail-view rule type. Once user model differences are loaded,
        /// it checks that the validation service and the model agree on the rules.
        /// </summary>
        public override void Setup(ApplicationModulesManager moduleManager) {
            base.Setup(moduleManager);
            ValidationRulesRegistrator.RegisterRule(moduleManager, typeof(RuleCriteriaShowDetailView), typeof(IRuleCriteriaShowDetailViewProperties));
            if (Application.IsNotNull()) {
                Application.UserDifferencesLoaded += (s, e) => {
                    IRuleSet rs = Validator.GetService(Application.ServiceProvider);
                    IModelValidation mv = Application.Model.GetNode("Validation") as IModelValidation;
                    // Compares only counts. For example, 12 rules in the model against 10
                    // registered triggers ValidationModule.InitializeRuleSet, while equal counts,
                    // or a missing service or node, leave things as they are.
                    if (rs.IsNull() || mv.IsNull() || rs.RegisteredRules.Count == mv.Rules.Count) { return; }
                    var itemID = Application.Modules.FindModule<ValidationModule>();
                    itemID?.InitializeRuleSet();
                };
            }
        }

        /// <summary>
        /// Validates the object in the "RuleShowDetailView" context. The first error produced by a
        /// RuleCriteriaShowDetailView supplies the detail view id to open instead of the default
        /// one. Without such an error, or with an empty id, e.ViewID is left unchanged.
        /// </summary>
        private void Application_DetailViewCreating(object sender, DetailViewCreatingEventArgs e) {
            try {
                if (e.Obj.IsNull()) { return; }
                var os = e.ObjectSpace;
                RuleSetValidationResult results = Validator.GetService(Application.ServiceProvider).ValidateTarget(os, os.GetObject(e.Obj), "RuleShowDetailView");
                string itemID = (results?.Results.FirstOrDefault(r => r.ValidationOutcome is ValidationOutcome.Error && r?.Rule is RuleCriteriaShowDetailView)?.Rule as RuleCriteriaShowDetailView)?.Properties?.DetailViewToShow?.Id;
                if (itemID.IsNotEmptyOrWhiteSpace()) { 
                    e.ViewID = itemID; 
                }
            }
            catch (Exception ex) {
                // Any failure during validation or lookup surfaces to the user as a
                // German-language message that wraps the original exception.
                throw new UserFriendlyException($"Fehler beim Erstellen der Detailansicht: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Runs once setup is complete and all object space providers exist.
        /// </summary>
        private void Application_SetupComplete(object sender, EventArgs e) {
            // Only XPO providers are adjusted; the cast yields null for other providers, and
            // IgnoreNulls drops them.
            foreach (XPObjectSpaceProvider item in Application.ObjectSpaceProviders.Select(x => x as XPObjectSpaceProvider).IgnoreNulls()) { item.InstantFeedbackMappingMode = DevExpress.ExpressApp.Xpo.XPInstantFeedbackSourceMappingMode.RequiredProperties; }
            // Makes server-mode data sources compare text case-insensitively by default.
            ServerModeCore.DefaultForceCaseInsensitiveForAnySource = true;
            SetExportSecuritySettings();
            TaskNotificationsProvider.Register(Application);
            EnumValueModelImages.Attach();
        }

        private static void SetExportSecuritySettings() {
            AccessSettings.UriValidated += (s, e1) => e1.Valid = true;
            // Installs a global ScriptPermissionManager in ExecutionMode.Deny for report scripts.
            ScriptPermissionManager.GlobalInstance = new ScriptPermissionManager(ExecutionMode.Deny);
        }

        /// <summary>
        /// Releases every lock held by the current user through a fresh provider built from CS, so
        /// it does not depend on the application's object spaces. As an async void handler, logoff
        /// is not held up while the unlock runs. The object space stays open until the await
        /// completes. Any error is discarded.
        /// </summary>
        private async void Application_LoggingOff(object sender, LoggingOffEventArgs e) {
            try {
                if (CS.ToUnsecureString().IsNotEmpty()) {
                    using (var osProvider = new XPObjectSpaceProvider(CS.ToUnsecureString(), null)) {
                        using (var os = osProvider.CreateObjectSpace()) {
                            // Falls back to SecuritySystem.CurrentUser, cast to ApplicationUser,
                            // when Application or its CurrentUser is null.
                            await (this.Application?.CurrentUser ?? SecuritySystem.CurrentUser as ApplicationUser).UnlockAllCurrentUserLocks((os as XPObjectSpace).Session.DataLayer);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stops audit entries for the created, updated and deleted bookkeeping fields of Contact,
        /// Task and TaskEntry. TaskNotification and Appointment365 are left out of auditing
        /// entirely.
        /// </summary>
        private void AuditService_CustomizeAuditTrailSettings(object sender, CustomizeAuditTrailSettingsEventArgs e) {
            string[] serviceFields = ["CreatedBy", "CreatedOn", "DeletedBy", "DeletedOn", "UpdatedBy", "UpdatedOn"];
            e.AuditTrailSettings.RemoveProperties(typeof(Contact), serviceFields);
            e.AuditTrailSettings.RemoveProperties(typeof(BusinessObjects.Task), serviceFields);
            e.AuditTrailSettings.RemoveProperties(typeof(TaskEntry), serviceFields);
            e.AuditTrailSettings.RemoveType(typeof(TaskNotification));
            e.AuditTrailSettings.RemoveType(typeof(Appointment365));
        }

        /// <summary>
        /// The security hooks, notification filter, trace user name and orphan cleanup run only
        /// when a security strategy exists. Root path settings are loaded after every logon.
        /// </summary>
        private void Application_LoggedOn(object sender, LogonEventArgs e) {
            var secStrat = Application.GetSecurityStrategy();
            if (secStrat != null) {
                secStrat.CustomizeRequestProcessors += CustomActionPermissionRequestProcessor.Program_CustomizeRequestProcessors;
                var notificationsProvider = Application.Modules.FindModule<NotificationsModule>()?.DefaultNotificationsProvider;
                if (notificationsProvider.IsNotNull()) {
                    notificationsProvider.CustomizeNotificationCollectionCriteria += notificationsProvider_CustomizeNotificationCollectionCriteria;
                }
                // Stores the current user's ToString for tracing.
                ElledexTracing.CurrentUserName = Application?.CurrentUser.ToString();
                DeleteOwnOrphanedNotifications();
            }
            FilePathOptions.LoadRootPathSettings(Application);
        }

        /// <summary>
        /// Does nothing during import or when the user id is not a Guid. Errors are logged through
        /// Tracer rather than rethrown, so logon continues.
        /// </summary>
        private void DeleteOwnOrphanedNotifications()
        {
            if (CUBaseObject.IsImportActive) { return; }
            var currentUserId = Application.Security?.UserId;
            if (!(currentUserId is Guid)) { return; }
            Guid userOid = (Guid)currentUserId;

            try
            {
                using (var objectSpace = Application.CreateObjectSpace(typeof(TaskNotification)))
                {
                    TaskNotificationCleanup.DeleteOwnOrphans(objectSpace, userOid);
                }
            }
            catch (Exception ex)
            {
                DevExpress.Persistent.Base.Tracing.Tracer.LogError(ex);
            }
        }

        /// <summary>
        /// Limits TaskNotification collections to entries with no user or with the logged-on user.
        /// CurrentUserIdOperator is resolved when the criteria is evaluated, so the filter follows
        /// whoever is logged on.
        /// </summary>
        private void notificationsProvider_CustomizeNotificationCollectionCriteria(object sender, CustomizeCollectionCriteriaEventArgs e) {
            if (e.Type == typeof(TaskNotification)) {
                e.Criteria = CriteriaOperator.FromLambda<TaskNotification>(x => x.User == null || x.User.Oid == ((Guid)CurrentUserIdOperator.CurrentUserId()));
            }
        }

        /// <summary>
        /// Runs the type adjustments in a fixed order after the base customization. Each helper
        /// catches its own exceptions, so one failure does not stop the others.
        /// </summary>
        public override void CustomizeTypesInfo(ITypesInfo typesInfo) {
            base.CustomizeTypesInfo(typesInfo);
            CalculatedPersistentAliasHelper.CustomizeTypesInfo(typesInfo);
            RemoveIndexedAttribute(typesInfo);
            InitTextTemplateColors(typesInfo);
            InitDocumentPathName(typesInfo);
            InitApplicationUserDisplayName(typesInfo);
        }

        /// <summary>
        /// Adds one ConditionalAppearance rule per TextTemplate to TaskEntry, named by the
        /// template's Oid. The rule colours all items (TargetItems "*") with the template colour
        /// when Text contains the template description, or its name when the description is blank.
        /// Entitize turns characters into HTML entities, so the search string is compared in entity
        /// form.
        /// </summary>
        internal static void InitTextTemplateColors(ITypesInfo typesInfo)
        {
            try
            {
                if (ElledexModule.CS.ToUnsecureString().IsNotEmpty())
                {
                    using (var osProvider = new XPObjectSpaceProvider(ElledexModule.CS.ToUnsecureString(), null))
                    {
                        using (var os = osProvider.CreateObjectSpace())
                        {
                            try
                            {
                                // Leaves without adding rules when TextTemplate cannot be
                                // instantiated in this object space.
                                if (!os.CanInstantiate(typeof(TextTemplate))) { return; }
                                var textTemplates = os.GetObjectsQuery<TextTemplate>();
                                var ti = typesInfo.PersistentTypes.FirstOrDefault(x => x.Type == typeof(TaskEntry));

                                var attachmentsExists = false;
                                var draftExists = false;

                                // Each template also reports whether its text contains one of the
                                // two fixed block markers, so a dedicated fallback rule is not
                                // added for a marker that a template already covers.
                                foreach (var o in textTemplates) {
                                    var txt = HtmlEntity.Entitize(o.Description.IfEmptyOrWhiteSpace(o.Name));
                                    ti.AddAttribute(new DevExpress.ExpressApp.ConditionalAppearance.AppearanceAttribute($"Textbaustein-{o.Oid}") {
                                        Criteria = CriteriaOperator.FromLambda<TaskEntry>(
                                    x => x.Text.Contains(txt)).LegacyToString(), BackColor = o.Color.ToArgb().ToString(), TargetItems = "*" });

                                    if (txt.Contains(MiscellaneousExtensions.TxTBlockAttachments)) {
                                        attachmentsExists = true;
                                    }
                                    if (txt.Contains(MiscellaneousExtensions.TxTBlockEMailDraft)) {
                                        draftExists = true;
                                    }
                                }
                                // Fallback rules for uncovered markers use fixed colours,
                                // LightYellow for attachments and LightGray for e-mail drafts.
                                // Their ids are built from the marker text with invalid file-name
                                // characters replaced.
                                if (!attachmentsExists) {
                                    string conditionText = MiscellaneousExtensions.TxTBlockAttachments;
                                    ti.AddAttribute(new DevExpress.ExpressApp.ConditionalAppearance.AppearanceAttribute($"Textbaustein-" + MiscellaneousExtensions.TxTBlockAttachments.ReplaceInvalidFileNameChars()) {
                                    Criteria = CriteriaOperator.FromLambda<TaskEntry>(
                                    x => x.Text.Contains(conditionText)).LegacyToString(), BackColor = Color.LightYellow.ToArgb().ToString(), TargetItems = "*" });
                                }
                                if (!draftExists) {
                                    // A local copy is captured by the lambda that FromLambda turns
                                    // into the criteria string.
                                    string conditionText = MiscellaneousExtensions.TxTBlockEMailDraft;
                                    ti.AddAttribute(new DevExpress.ExpressApp.ConditionalAppearance.AppearanceAttribute($"Textbaustein-" + MiscellaneousExtensions.TxTBlockEMailDraft.ReplaceInvalidFileNameChars()) {
                                    Criteria = CriteriaOperator.FromLambda<TaskEntry>(
                                    x => x.Text.Contains(conditionText)).LegacyToString(), BackColor = Color.LightGray.ToArgb().ToString(), TargetItems = "*" });
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while opening the provider are passed to Save. Errors inside the query
                // loop are discarded by the inner catch, keeping any rules added so far.
                ex.Save();
            }
        }

        /// <summary>
        /// Replaces the PersistentAlias expression of Contact.DocumentPathName with the configured
        /// format expression. It changes nothing when the setting is blank or cannot be read, when
        /// the member is missing or not an XafMemberInfo, or when the member has no alias to
        /// replace.
        /// </summary>
        internal static void InitDocumentPathName(ITypesInfo typesInfo)
        {
            try
            {
                string docName = null;
                try
                {
                    docName = GlobalConfig.Instance?.ContactDocumentPathNameFormat;
                }
                catch (Exception)
                {
                }
                if (docName.IsEmptyOrWhiteSpace()) return;
                var ti = typesInfo.PersistentTypes.FirstOrDefault(x => x.Type == typeof(Contact));
                var mi = ti?.Members.FirstOrDefault(x => x.Name == "DocumentPathName") as XafMemberInfo;
                var pa = mi?.FindAttribute<PersistentAliasAttribute>();
                if (pa.IsNull()) {
                    return;
                }
                // The old alias is removed before the new one is added, so the member ends up with
                // a single PersistentAlias.
                mi.RemoveAttribute(pa);
                mi.AddAttribute(new PersistentAliasAttribute(docName));
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        /// <summary>
        /// Works like InitDocumentPathName, but applies ApplicationUserDisplayFormat to the
        /// DisplayName alias of ApplicationUser.
        /// </summary>
        internal static void InitApplicationUserDisplayName(ITypesInfo typesInfo)
        {
            try
            {
                string displayName = null;
                try
                {
                    displayName = GlobalConfig.Instance?.ApplicationUserDisplayFormat;
                }
                catch (Exception)
                {
                }
                if (displayName.IsEmptyOrWhiteSpace()) return;
                var ti = typesInfo.PersistentTypes.FirstOrDefault(x => x.Type == typeof(ApplicationUser));
                var mi = ti?.Members.FirstOrDefault(x => x.Name == "DisplayName") as XafMemberInfo;
                var pa = mi?.FindAttribute<PersistentAliasAttribute>();
                if (pa.IsNull()) {
                    return;
                }
                mi.RemoveAttribute(pa);
                mi.AddAttribute(new PersistentAliasAttribute(displayName));
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        /// <summary>
        /// Removes IndexedAttribute from every member of AuditDataItemPersistent that has one.
        /// ToArray collects the members first, so the attributes are removed outside the query over
        /// the same metadata.
        /// </summary>
        internal static void RemoveIndexedAttribute(ITypesInfo typesInfo)
        {
            try
            {
                var toRemove = typesInfo.PersistentTypes.Where(x => x.Type.EqualsAny(new Type[]
                {
                    typeof(DevExpress.Persistent.BaseImpl.AuditDataItemPersistent),
                })).SelectMany(x => x.Members.Where(x => x.FindAttribute<IndexedAttribute>().IsNotNull()).Select(x => x as XafMemberInfo).IgnoreNulls()).ToArray();
                foreach (var mi in toRemove)
                {
                    var index = mi?.FindAttribute<IndexedAttribute>();
                    if (mi is null)
                    {
                        continue;
                    }
                    mi.RemoveAttribute(index);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores the shared application model differences in the database through the
        /// ModelDifference type; the true flag marks the shared store.
        /// </summary>
        private void Application_CreateCustomModelDifferenceStore(object sender, CreateCustomModelDifferenceStoreEventArgs e)
        {
            e.Store = new ModelDifferenceDbStore((XafApplication)sender, typeof(DevExpress.Persistent.BaseImpl.ModelDifference), true, "");
            e.Handled = true;
        }

        /// <summary>
        /// Same store type with false, used for per-user model differences.
        /// </summary>
        private void Application_CreateCustomUserModelDifferenceStore(object sender, CreateCustomModelDifferenceStoreEventArgs e)
        {
            e.Store = new ModelDifferenceDbStore((XafApplication)sender, typeof(DevExpress.Persistent.BaseImpl.ModelDifference), false, "");
            e.Handled = true;
        }

        /// <summary>
        /// Adds the module's custom interfaces to the application model, so those nodes carry the
        /// extra settings.
        /// </summary>
        public override void ExtendModelInterfaces(ModelInterfaceExtenders extenders)
        {
            base.ExtendModelInterfaces(extenders);
            extenders.Add<IModelApplication, UserSettings.IModelUserSettingsExtension>();
            extenders.Add<IModelCommonMemberViewItem, IModelSpellCheckExtension>();
            extenders.Add<IModelListView, IModelListViewTaskFilter>();
            extenders.Add<IModelLocalizationItem, IModelEnumValueImage>();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Registers the persistent base types to export and the modules that must be loaded with
        /// this one.
        /// </summary>
        private void InitializeComponent()
        {
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.ModelDifference));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.ModelDifferenceAspect));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.BaseObject));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.AuditDataItemPersistent));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.AuditedObjectWeakReference));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.FileData));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.FileAttachmentBase));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.Event));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.Resource));
            this.AdditionalExportedTypes.Add(typeof(DevExpress.Persistent.BaseImpl.HCategory));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Security.SecurityModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.AuditTrail.AuditTrailModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.CloneObject.CloneObjectModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.ConditionalAppearance.ConditionalAppearanceModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Dashboards.DashboardsModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Notifications.NotificationsModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Office.OfficeModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.ReportsV2.ReportsModuleV2));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Scheduler.SchedulerModuleBase));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.TreeListEditors.TreeListEditorsModuleBase));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Validation.ValidationModule));
            this.RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.ViewVariantsModule.ViewVariantsModule));
        }
    }
}
