/*
 * Serves BranchMoveLogEntry objects to XAF non-persistent object spaces from the branch-move log
 * files, and moves leftover local log files to the central folder after logon. The static Attach
 * hooks ObjectSpaceCreated so that every non-persistent space gets the two lookup handlers. It
 * also hooks LoggedOn so that MovePending runs at each logon, with any exception saved instead of
 * thrown. A list request always reloads the files and replaces that space's cached dictionary. A
 * key lookup reuses the cache and loads the files only when the space has none yet.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Services.BranchMoveLog
{
    /// <summary>
    /// Beim Anmelden geht verwaist gebliebenes Protokoll zentral; der offene Bereich liest sein Protokoll selbst verzögert ein.
    /// </summary>
    public sealed class BranchMoveLogIntegration
    {
        /// <summary>
        /// Queried on every load and every MovePending call, so the folder values are not fixed at
        /// construction.
        /// </summary>
        IBranchMoveLogFolders folders;
        /// <summary>
        /// Receives the skipped-lines warning; if null, the warning is not shown.
        /// </summary>
        Action<string> showHint;
        /// <summary>
        /// Null means paths are shown unmasked, because Load falls back to true.
        /// </summary>
        Func<bool> canSeePaths;
        /// <summary>
        /// Holds one Oid-keyed dictionary per object space; the weak table lets an object space
        /// that is collected take its dictionary with it.
        /// </summary>
        readonly ConditionalWeakTable<NonPersistentObjectSpace, Dictionary<Guid, BranchMoveLogEntry>> cache;

        public BranchMoveLogIntegration(IBranchMoveLogFolders folders, Action<string> showHint, Func<bool>? canSeePaths = null)
        {
            this.folders = folders;
            this.showHint = showHint;
            this.canSeePaths = canSeePaths;
            this.cache = new ConditionalWeakTable<NonPersistentObjectSpace, Dictionary<Guid, BranchMoveLogEntry>>();
        }

        /// <summary>Eine Datei, die kürzer geändert wurde, kann von einem Bereich noch geschrieben werden.</summary>
        public TimeSpan MinAge { get; init; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Both handlers return early for every type but BranchMoveLogEntry, so other
        /// non-persistent types served by the same space are left alone.
        /// </summary>
        public void Attach(NonPersistentObjectSpace objectSpace)
        {
            objectSpace.ObjectsGetting += ObjectSpace_ObjectsGetting;
            objectSpace.ObjectByKeyGetting += ObjectSpace_ObjectByKeyGetting;
        }

        /// <summary>
        /// Wires the branch-move log into the application: every non-persistent object space serves
        /// BranchMoveLogEntry objects from the log files, and at logon the log lines left behind in
        /// the local folder are moved to the central folder. Paths are masked for users who may
        /// not see them.
        /// </summary>
        public static BranchMoveLogIntegration Attach(XafApplication application)
        {
            var integration = new BranchMoveLogIntegration(
                new ApplicationLogFolders(application),
                message => application.ShowToastMsg(message, InformationType.Warning),
                () => application.CanSeePaths());
            // Only non-persistent spaces are wired; persistent object spaces never get the
            // handlers.
            application.ObjectSpaceCreated += (s, e) =>
            {
                if (e.ObjectSpace is NonPersistentObjectSpace objectSpace)
                    integration.Attach(objectSpace);
            };
            application.LoggedOn += (s, e) =>
            {
                try
                {
                    // A failure here must not break logon, so it is saved and swallowed;
                    // MovePending also skips errors file by file.
                    integration.MovePending();
                }
                catch (Exception ex)
                {
                    ex.Save("Protokoll der Bereichsänderungen konnte nicht zentral abgelegt werden");
                }
            };
            return integration;
        }

        /// <summary>
        /// Returns the number of files moved; files changed more recently than MinAge stay local
        /// until a later call.
        /// </summary>
        public int MovePending() => BranchMoveLogMover.MovePending(folders.LocalFolder, folders.CentralFolder, MinAge);

        void ObjectSpace_ObjectsGetting(object sender, ObjectsGettingEventArgs e)
        {
            if (e.ObjectType != typeof(BranchMoveLogEntry))
            {
                return;
            }

            // Each list request rereads the files, so lines written since the previous request
            // appear.
            Dictionary<Guid, BranchMoveLogEntry> entries = Load((NonPersistentObjectSpace)sender, out int skippedLines);
            string message = BranchMoveLogLoader.GetSkippedLinesMessage(skippedLines);
            if (!string.IsNullOrEmpty(message))
            {
                showHint?.Invoke(message);
            }

            // Newest change first, ordered by UpdatedAt.
            e.Objects = new BindingList<BranchMoveLogEntry>(entries.Values.OrderByDescending(x => x.UpdatedAt).ToList());
        }

        void ObjectSpace_ObjectByKeyGetting(object sender, ObjectByKeyGettingEventArgs e)
        {
            if (e.ObjectType != typeof(BranchMoveLogEntry) || e.Key is not Guid oid)
            {
                return;
            }

            var objectSpace = (NonPersistentObjectSpace)sender;
            // A key lookup that comes before any list request loads the files itself; after that
            // it answers from the snapshot of the last load.
            if (!cache.TryGetValue(objectSpace, out Dictionary<Guid, BranchMoveLogEntry>? entries))
            {
                entries = Load(objectSpace, out _);
            }
            // An unknown Oid yields a null object rather than an exception.
            e.Object = entries.GetValueOrDefault(oid);
        }

        Dictionary<Guid, BranchMoveLogEntry> Load(NonPersistentObjectSpace objectSpace, out int skippedLines)
        {
            // Masking is decided at each load, so a change in the user's rights takes effect at
            // the next load.
            BranchMoveLogLoadResult loaded = BranchMoveLogLoader.Load(folders, canSeePaths?.Invoke() ?? true);
            skippedLines = loaded.SkippedLines;
            var entries = loaded.Entries.ToDictionary(x => x.Oid);
            // ConditionalWeakTable.Add throws on an existing key, so the old snapshot is removed
            // first.
            cache.Remove(objectSpace);
            cache.Add(objectSpace, entries);
            return entries;
        }

        sealed class ApplicationLogFolders : IBranchMoveLogFolders
        {
            XafApplication application;

            public ApplicationLogFolders(XafApplication application)
            {
                this.application = application;
            }

            /// <summary>
            /// Looked up on every access, so a service registered after Attach is still found;
            /// without one, a default BranchMoveLogFolders is created each time.
            /// </summary>
            IBranchMoveLogFolders Folders =>
                application.ServiceProvider?.GetService(typeof(IBranchMoveLogFolders)) as IBranchMoveLogFolders ?? new BranchMoveLogFolders();

            public string LocalFolder => Folders.LocalFolder;

            public string CentralFolder => Folders.CentralFolder;
        }
    }
}
