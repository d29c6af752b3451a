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

        /// <summary>Before-schema steps, schema update, after-schema steps, then the modules' versions are stored
        /// (one ModuleInfo per module) and everything is committed.</summary>
        public virtual void Update()
        {
            if (objectSpaceProvider == null) return;
            using (var os = objectSpaceProvider.CreateUpdatingObjectSpace(true))
            {
                var stored = ReadModuleInfos(os);
                var updaters = modules.SelectMany(m => m.GetModuleUpdaters(os, stored.TryGetValue(m.Name, out var info) ? info.GetVersion() : new Version(0, 0, 0, 0)) ?? Enumerable.Empty<ModuleUpdater>()).ToList();
                foreach (var u in updaters) u.UpdateDatabaseBeforeUpdateSchema();
                objectSpaceProvider.UpdateSchema();
                foreach (var u in updaters) u.UpdateDatabaseAfterUpdateSchema();
                bool first = true;
                foreach (var m in modules)
                {
                    if (!stored.TryGetValue(m.Name, out var info))
                    {
                        info = (ModuleInfo)os.CreateObject(ModuleInfoType ?? typeof(ModuleInfo));
                        info.Name = m.Name;
                        stored[m.Name] = info;
                    }
                    info.Version = m.Version?.ToString();
                    info.AssemblyFileName = System.IO.Path.GetFileName(m.GetType().Assembly.Location);
                    info.IsMain = first;
                    first = false;
                }
                os.CommitChanges();
            }
        }

        /// <summary>Null when the database holds the versions of all loaded modules; otherwise what differs
        /// (a CompatibilityDatabaseIsNewerError when the database is newer than the application).</summary>
        public virtual CompatibilityError CheckCompatibility()
        {
            if (objectSpaceProvider == null) return null;
            using (var os = objectSpaceProvider.CreateUpdatingObjectSpace(false))
            {
                var stored = ReadModuleInfos(os);
                var outdated = new List<string>();
                foreach (var m in modules)
                {
                    var version = m.Version ?? new Version(0, 0, 0, 0);
                    if (!stored.TryGetValue(m.Name, out var info)) { outdated.Add(m.Name + " (not in the database)"); continue; }
                    var dbVersion = info.GetVersion();
                    if (dbVersion > version)
                        return new CompatibilityDatabaseIsNewerError($"The database version of module '{m.Name}' ({dbVersion}) is newer than the application's ({version}). Please update the application.");
                    if (dbVersion < version) outdated.Add($"{m.Name} ({dbVersion} < {version})");
                }
                if (outdated.Count == 0) return null;
                var message = "The database needs to be updated: " + string.Join(", ", outdated);
                return new CompatibilityError(message, new InvalidOperationException(message));
            }
        }

        /// <summary>True when the stored module versions are older than (or missing for) the loaded modules.</summary>
        public bool IsUpdateNeeded() => CheckCompatibility() != null;

        private Dictionary<string, ModuleInfo> ReadModuleInfos(IObjectSpace os)
        {
            var result = new Dictionary<string, ModuleInfo>();
            foreach (var info in os.GetObjects(ModuleInfoType ?? typeof(ModuleInfo)).OfType<ModuleInfo>())
                if (info.Name != null && !result.ContainsKey(info.Name)) result[info.Name] = info;
            return result;
        }
    }

    /// <summary>The version of one module as stored in the database (written by DatabaseUpdater.Update).</summary>
    [DevExpress.Xpo.Persistent("ModuleInfo")]
    public partial class ModuleInfo : DevExpress.Xpo.XPObject
    {
        private string name;
        private string version;
        private string assemblyFileName;
        private bool isMain;

        public ModuleInfo(DevExpress.Xpo.Session session) : base(session) { }

        public string Name { get => name; set => SetPropertyValue(nameof(Name), ref name, value); }
        public string Version { get => version; set => SetPropertyValue(nameof(Version), ref version, value); }
        public string AssemblyFileName { get => assemblyFileName; set => SetPropertyValue(nameof(AssemblyFileName), ref assemblyFileName, value); }
        public bool IsMain { get => isMain; set => SetPropertyValue(nameof(IsMain), ref isMain, value); }

        public Version GetVersion() => System.Version.TryParse(version, out var v) ? v : new Version(0, 0, 0, 0);
    }
}
