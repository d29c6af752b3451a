/*
 * Registers the platform module, its single controller and its database updater. It also owns a
 * marker file in the temp folder that links the steps together. The controller creates the file,
 * and Setup turns its existence into UserPropertiesModule.IncludeNonPublishedUserProperties.
 * Updater deletes the file once pending properties are published. Status messages raised under
 * Updater's context name are written to the tracer.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Model.NodeGenerators;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using DevExpress.Persistent.Base.General;
using DevExpress.Persistent.Base;
using DevExpress.ExpressApp.Utils;
using static DevExpress.Persistent.Base.Tracing;
using DevExpress.ExpressApp.DC;
using Elledex.UserProperties.Module.Win.Controllers;


namespace Elledex.UserProperties.Module.Win
{
    [ToolboxItemFilter("Xaf.Platform.Win")]
    public sealed class UserPropertiesWinModule : ModuleBase
    {
        /// <summary>
        /// This fixed file name means every application instance run by the same user on the same
        /// machine shares one marker.
        /// </summary>
        const string STR_ElledexUpdateDB_txt = "ElledexUpdateDB.txt";

        public UserPropertiesWinModule()
        {
            RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.SystemModule.SystemModule));
            RequiredModuleTypes.Add(typeof(UserPropertiesModule));
        }

        protected override System.Collections.Generic.IEnumerable<Type> GetRegularTypes()
        {
            return Type.EmptyTypes;
        }

        protected override System.Collections.Generic.IEnumerable<Type> GetDeclaredExportedTypes()
        {
            return Type.EmptyTypes;
        }

        protected override System.Collections.Generic.IEnumerable<Type> GetDeclaredControllerTypes()
        {
            return new Type[] { typeof(UserPropertyInfoController) };
        }

        /// <summary>
        /// A new Updater is built for each call, with the object space and database version that
        /// the framework passes in.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB)
        {
            DevExpress.ExpressApp.Updating.ModuleUpdater updater = new DatabaseUpdate.Updater(objectSpace, versionFromDB);
            return new ModuleUpdater[] { updater };
        }

        public override void Setup(XafApplication application)
        {
            base.Setup(application);

            // The handler is attached to Application, the instance that base.Setup has just
            // stored. The marker is read once here at startup, so a marker created later only
            // takes effect after a restart.
            Application.StatusUpdating += Application_StatusUpdating;

            // Unveröffentlichte Eigenschaften anzeigen, falls UpdateDB angefordert wurde!
            UserPropertiesModule.IncludeNonPublishedUserProperties = IsUpdateDBNeeded();
        }

        private void Application_StatusUpdating(object sender, StatusUpdatingEventArgs e)
        {
            if (e.Context == DatabaseUpdate.Updater.ContextName)
            {
                // For these reports, AdditionalParams holds the array of newly published
                // UserPropertyInfo objects.
                Tracer.LogValue(e.Context, e.AdditionalParams);  // AdditionalParams => UserPropertyInfo[]
            }
        }

        public override void CustomizeTypesInfo(ITypesInfo typesInfo)
        {
            base.CustomizeTypesInfo(typesInfo);
            CalculatedPersistentAliasHelper.CustomizeTypesInfo(typesInfo);
        }

        /// <summary>
        /// Retrieves the file path for the database update file.
        /// </summary>
        /// <returns>The file path for the database update file.</returns>
        public static string GetUpdateDBFilePath()
        {
            // Path.GetTempPath resolves to the current user's temp folder, so the marker is local
            // to that user.
            return Path.Combine(Path.GetTempPath(), STR_ElledexUpdateDB_txt);
        }

        /// <summary>
        /// Creates an update DB file in the temporary path.
        /// </summary>
        public static void CreateUpdateDBFile()
        {
            // The timestamp text is informational only, because IsUpdateDBNeeded checks for
            // existence and never reads the contents. WriteAllText overwrites any marker that is
            // already there.
            File.WriteAllText(GetUpdateDBFilePath(), DateTime.Now.ToString());
        }

        /// <summary>
        /// Deletes the UpdateDB file if it exists.
        /// </summary>
        public static void DeleteUpdateDBFile()
        {
            var fileName = GetUpdateDBFilePath();
            if (File.Exists(fileName))
            {
                // A failed delete is logged rather than thrown, so the database update still
                // finishes. The file then remains, and the next start still reports that an update
                // is needed.
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    Tracer.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Determines whether a database update is needed.
        /// </summary>
        public static bool IsUpdateDBNeeded()
        {
            return File.Exists(GetUpdateDBFilePath());
        }
    }
}
