// Stand-in for DevExpress XAF database updating (DevExpress.ExpressApp.Updating): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevExpress.ExpressApp.Updating
{
    /// <summary>A module's database update steps, run before and after the schema update.</summary>
    public partial class ModuleUpdater
    {
        public static readonly ModuleUpdater[] EmptyModuleUpdaters = new ModuleUpdater[0];

        public ModuleUpdater(IObjectSpace objectSpace, Version currentDBVersion)
        {
            ObjectSpace = objectSpace;
            CurrentDBVersion = currentDBVersion;
        }
        public IObjectSpace ObjectSpace { get; }
        public Version CurrentDBVersion { get; }

        public virtual void UpdateDatabaseBeforeUpdateSchema() { }
        public virtual void UpdateDatabaseAfterUpdateSchema() { }

        /// <summary>Raised for status texts of all updaters; the application forwards it as XafApplication.StatusUpdating.</summary>
        public static event EventHandler<StatusUpdatingEventArgs> StatusUpdating;
        protected void UpdateStatus(string context, string title, string message, params object[] additionalParams)
            => StatusUpdating?.Invoke(this, new StatusUpdatingEventArgs(context, title, message, additionalParams));
    }

    /// <summary>Runs the module updaters of all modules against the database.</summary>
    public partial class DatabaseUpdater
    {
        private readonly IObjectSpaceProvider objectSpaceProvider;
        private readonly IEnumerable<ModuleBase> modules;

        public DatabaseUpdater(IObjectSpaceProvider objectSpaceProvider, IEnumerable<ModuleBase> modules, string applicationName, Type moduleInfoType)
        {
            this.objectSpaceProvider = objectSpaceProvider;
            this.modules = modules ?? Enumerable.Empty<ModuleBase>();
            ApplicationName = applicationName;
            ModuleInfoType = moduleInfoType;
        }
        public string ApplicationName { get; }
        public Type ModuleInfoType { get; }

        /// <summary>Before-schema steps, schema update, after-schema steps, commit.</summary>
        public virtual void Update()
        {
            if (objectSpaceProvider == null) return;
            using (var os = objectSpaceProvider.CreateUpdatingObjectSpace(true))
            {
                // TODO(issue 3): read the module versions stored in the database (ModuleInfo).
                var updaters = modules.SelectMany(m => m.GetModuleUpdaters(os, new Version(0, 0, 0, 0)) ?? Enumerable.Empty<ModuleUpdater>()).ToList();
                foreach (var u in updaters) u.UpdateDatabaseBeforeUpdateSchema();
                objectSpaceProvider.UpdateSchema();
                foreach (var u in updaters) u.UpdateDatabaseAfterUpdateSchema();
                os.CommitChanges();
            }
        }
    }
}
