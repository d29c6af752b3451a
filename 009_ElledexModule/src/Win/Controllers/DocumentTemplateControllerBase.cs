/*
 * Builds the cascading "Dokument" menu of template folders and files, and creates documents from
 * the chosen template. Each time the view's controls are created, the template cache is refreshed,
 * or the branch filter changes, CreateButtons rebuilds the menu from the shared
 * TemplateFolderCaches.Documents snapshot. It nests folders under their parents and filters them
 * by the branch's folder filter. Derived controllers supply the branch through GetTemplateBranch
 * and handle the chosen item in SingleChoiceAction_Execute. They usually call
 * CreateDocumentWithTaskEntry, which creates the file through ProcessDocumentCreation, records a
 * task entry, commits it and opens the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DevExpress.ExpressApp.Actions;
using DevExpress.Persistent.Base;

using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Helpers;
using Elledex.Module.Win.Extensions;
using Elledex.Module.Win.Helpers;

namespace Elledex.Module.Win.Controllers
{
    public abstract partial class DocumentTemplateControllerBase<TView, TObjectType> : BusinessObjectViewController<TView, TObjectType> where TView : DevExpress.ExpressApp.ObjectView where TObjectType : class
    {
        /// <summary>
        /// Key in the action's Enabled list, set to false by CreateButtons while the cache snapshot
        /// holds no folders.
        /// </summary>
        protected const string deactivateReason = "NoTemplatesFounded";
        /// <summary>
        /// Folder items carry null Data, and file items carry the template's full path as Data.
        /// </summary>
        protected SingleChoiceAction CreateDocumentAction;
        /// <summary>
        /// Filter string used by the last CreateButtons run; null means the menu has not been built
        /// since activation.
        /// </summary>
        private string appliedFolderFilter;
        private TemplateCacheUiRefresher cacheRefresher;

        protected abstract void SingleChoiceAction_Execute(object sender, SingleChoiceActionExecuteEventArgs e);

        public DocumentTemplateControllerBase()
        {
            // The action id includes the concrete controller's type name, so each derived
            // controller registers its own action.
            CreateDocumentAction = new SingleChoiceAction(this, GetType().Name + ".CreateDocumentAction", PredefinedCategory.Edit)
            {
                Caption = "Dokument",
                ImageName = "Action_Edit",
                ItemType = SingleChoiceActionItemType.ItemIsOperation,
                SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
                ShowItemsOnClick = true
            };
            CreateDocumentAction.Execute += SingleChoiceAction_Execute;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            ObjectSpace.ObjectChanged += ObjectSpace_ObjectChanged;
            // Hintergrund-Refresh des Templates-Caches; Menü wird im UI-Thread neu aufgebaut.
            cacheRefresher = new TemplateCacheUiRefresher(TemplateFolderCaches.Documents, IsViewControlCreated, CreateButtons);
            // The refresher gets IsViewControlCreated and CreateButtons, so it can check whether
            // the view's controls exist and rebuild the menu itself.
            cacheRefresher.Start();
        }

        protected override void OnDeactivated()
        {
            // The refresher is stopped before the other teardown steps, and after
            // appliedFolderFilter is reset, RefreshButtonsIfFilterChanged does nothing until
            // CreateButtons runs again.
            cacheRefresher?.Stop();
            cacheRefresher = null;
            ObjectSpace?.ObjectChanged -= ObjectSpace_ObjectChanged;
            appliedFolderFilter = null;
            base.OnDeactivated();
        }
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
            // First build of the menu; it also sets appliedFolderFilter, which the later change
            // checks depend on.
            CreateButtons();
        }

        protected override void OnCurrentObjectChanged(TView view, CurrentObjectChangedEventArgs<TObjectType> args)
        {
            base.OnCurrentObjectChanged(view, args);
            // A different current object rebuilds the menu only if its branch yields another
            // filter string than the one already applied.
            RefreshButtonsIfFilterChanged();
        }

        private void ObjectSpace_ObjectChanged(object sender, DevExpress.ExpressApp.ObjectChangedEventArgs e)
        {
            // Branch-Wechsel im Current Object => TemplateFolderFilter hängt vom anderen Branch ab.
            if (e.PropertyName == nameof(Task.Branch))
            {
                // Fires for a Branch change on any object in this object space, but the filter
                // comparison keeps unrelated changes from rebuilding the menu.
                RefreshButtonsIfFilterChanged();
            }
        }

        /// <summary>
        /// Override in subclasses to provide the Branch for template filtering.
        /// </summary>
        protected virtual Branch GetTemplateBranch()
        {
            // With null, GetFolderFilter yields an empty string, so no branch filter is applied.
            return null;
        }

        /// <summary>
        /// A missing branch and a branch without a filter both give an empty string, so the value
        /// is never null after a build.
        /// </summary>
        private string GetFolderFilter() => GetTemplateBranch()?.TemplateFolderFilter ?? string.Empty;

        private void RefreshButtonsIfFilterChanged()
        {
            // Skips when the menu was never built or the view has no controls yet; the next
            // CreateButtons run applies the current filter anyway.
            if (appliedFolderFilter == null || View == null || !View.IsControlCreated)
            {
                return;
            }
            if (GetFolderFilter() != appliedFolderFilter)
            {
                CreateButtons();
            }
        }

        protected void CreateButtons()
        {
            try
            {
                // BeginUpdate and the EndUpdate in finally bracket the whole rebuild, including
                // the early return and the catch path.
                BeginUpdate();
                CreateDocumentAction.Items.Clear();
                // Recorded before any early exit, so even an empty menu counts as built for the
                // filter change checks.
                appliedFolderFilter = GetFolderFilter();

                var cache = TemplateFolderCaches.Documents;
                // The snapshot is read before StartLoading is called, so this build uses whatever
                // the cache held at that moment.
                TemplateSnapshot snapshot = cache.Snapshot;
                cache.StartLoading();
                CreateDocumentAction.Enabled.SetItemValue(deactivateReason, snapshot.Folders.Count > 0);

                if (snapshot.Folders.Count == 0)
                {
                    return;
                }

                // The first folder is taken as the root. For root C:\T and folder
                // C:\T\Briefe\Intern, IsFolderVisible receives "Briefe\Intern".
                string root = snapshot.Folders[0].FullName;
                var filters = TemplateFolderFilter.Parse(appliedFolderFilter);
                var folders = snapshot.Folders
                    .Where(di => TemplateFolderFilter.IsFolderVisible(Path.GetRelativePath(root, di.FullName), filters))
                    .ToList();
                // The first pass creates one item per visible folder path, with duplicates
                // skipped, so that every parent exists before any nesting happens in the second
                // pass, whatever the folder order.
                Dictionary<string, ChoiceActionItem> dirs = new Dictionary<string, ChoiceActionItem>();
                foreach (TemplateFolder directory in folders)
                {
                    if (!dirs.ContainsKey(directory.FullName))
                    {
                        ChoiceActionItem directoryItem = new (directory.Name, null);
                        dirs.TryAdd(directory.FullName, directoryItem);
                    }
                }
                // Without a root entry, the root's direct subfolders and files find no parent item
                // and land on the top level, so the root gets no menu item of its own.
                dirs.Remove(root);

                foreach (TemplateFolder directory in folders)
                {
                    if (dirs.TryGetValue(directory.FullName, out ChoiceActionItem directoryItem))
                    {
                        if (directory.FullName == root)
                        {
                            CreateDocumentAction.Items.Add(directoryItem);
                        }
                        else
                        {
                            // If the parent was filtered out, or is the root, the folder is placed
                            // at the top level. So if "Briefe" is hidden while "Briefe\Intern" is
                            // visible, "Intern" appears at the top.
                            if (dirs.TryGetValue(directory.ParentFullName, out ChoiceActionItem dirAction))
                            {
                                dirAction.Items.Add(directoryItem);
                            }
                            else
                            {
                                CreateDocumentAction.Items.Add(directoryItem);
                            }
                        }
                    }
                }

                // Path.GetRelativePath returns "." for files directly in the root, so that value
                // is what AreFilesVisible gets for root files.
                foreach (TemplateFile file in snapshot.Files.Where(fi => TemplateFolderFilter.AreFilesVisible(Path.GetRelativePath(root, fi.DirectoryName), filters)))
                {
                    if (root == file.DirectoryName)
                    {
                        CreateDocumentAction.Items.Add(new ChoiceActionItem(file.Name, file.FullName));
                    }
                    else
                    {
                        // Files whose folder has no item, because it was filtered out, are placed
                        // at the top level.
                        if (dirs.TryGetValue(file.DirectoryName, out ChoiceActionItem dirAction))
                        {
                            dirAction.Items.Add(new ChoiceActionItem(file.Name, file.FullName));
                        }
                        else
                        {
                            CreateDocumentAction.Items.Add(new ChoiceActionItem(file.Name, file.FullName));
                        }
                    }
                }

                // Items with Data set are files. Because dirs holds every folder item at every
                // depth, this covers top-level files and files in any folder.
                foreach (ChoiceActionItem item in CreateDocumentAction.Items.Where(x => x.Data != null).Concat(dirs.SelectMany(x => x.Value.Items.Where(y => y.Data != null))))
                {
                    // Matching is case-insensitive, so "Angebot.DOTX" gives ".DOTX" and gets
                    // ExportToDOCX. Unlisted extensions keep the default image.
                    switch (Path.GetExtension(StringExtensions.IfEmpty(item.Data as string, "tmp")))
                    {
                        case string value when StringExtensions.EqualsAny(value, StringComparison.CurrentCultureIgnoreCase, new[] { ".dot", ".doc" }):
                            item.ImageName = "ExportToDOC";
                            break;
                        case string value when StringExtensions.EqualsAny(value, StringComparison.CurrentCultureIgnoreCase, new[] { ".dotx", ".docx", ".dotm", ".docm" }):
                            item.ImageName = "ExportToDOCX";
                            break;
                        case string value when StringExtensions.EqualsAny(value, StringComparison.CurrentCultureIgnoreCase, new[] { ".xlt", ".xls" }):
                            item.ImageName = "ExportToXLS";
                            break;
                        case string value when StringExtensions.EqualsAny(value, StringComparison.CurrentCultureIgnoreCase, new[] { ".xltx", ".xltm", ".xlsx", ".xlsm" }):
                            item.ImageName = "ExportToXLSX";
                            break;
                        case string value when StringExtensions.EquivalentTo(value, ".pdf"):
                            item.ImageName = "ExportToPDF";
                            break;
                        case string value when StringExtensions.EquivalentTo(value, ".rtf"):
                            item.ImageName = "ExportToRTF";
                            break;
                        case string value when StringExtensions.EquivalentTo(value, ".txt"):
                            item.ImageName = "ExportToTXT";
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged with this message, and the menu keeps whatever items were
                // added before the error.
                ex.Save("Vorlagenmenü konnte nicht erstellt werden");
            }
            finally
            {
                EndUpdate();
            }
        }
        /// <summary>
        /// Erstellt das Dokument aus der Vorlage.
        /// </summary>
        /// <param name="templatePath">Pfad zur Vorlage</param>
        /// <param name="destinationFilePath">Ziel-Pfad</param>
        /// <param name="sourceObject">Das aktuelle Quell-Objekt (für Template-Inhalt)</param>
        /// <param name="documentSubject">Optionaler Betreff für Dateinamen/Metadaten</param>
        /// <param name="overrideContact">Optionaler abweichender Kontakt für die Word-Adresszeile (z.B. vorausgewählter Auftraggeber-Kontakt).</param>
        protected void ProcessDocumentCreation(string templatePath, string destinationFilePath, DevExpress.Xpo.XPBaseObject sourceObject, string documentSubject = null, Contact overrideContact = null)
        {
            // Ensures the target folder exists; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath));

            if (documentSubject.IsNullOrEmpty())
            {
                string fileName = Path.GetFileNameWithoutExtension(templatePath);
                string subject = string.Empty;

                if (sourceObject is Task task) subject = task.Subject;
                else if (sourceObject is Contact contact) subject = contact.DisplayName;

                // For template "Brief.dotx" and a task with subject "Dach", the result is
                // "Brief_Dach_" followed by today's date as yyyy-MM-dd. Other source types leave
                // the middle part empty.
                documentSubject = $"{fileName}_{subject}_{DateTime.Now:yyyy-MM-dd}";
            }

            // A template without an extension maps to "tmp", which matches neither case and is
            // copied as it is. File.Copy throws if the destination already exists.
            switch (StringExtensions.IfEmpty(Path.GetExtension(templatePath), "tmp"))
            {
                case string value when StringExtensions.EqualsAny(value, StringComparison.CurrentCultureIgnoreCase, new[] { ".dot", ".doc", ".dotx", ".docx", ".dotm", ".docm" }):
                    CreateWordDocument(sourceObject, templatePath, destinationFilePath, documentSubject, overrideContact);
                    break;
                case string value when StringExtensions.EqualsAny(value, StringComparison.CurrentCultureIgnoreCase, new[] { ".xlt", ".xls", ".xltx", ".xltm", ".xlsx", ".xlsm" }):
                    CreateExcelDocument(sourceObject, templatePath, destinationFilePath, documentSubject, overrideContact);
                    break;
                default:
                    File.Copy(templatePath, destinationFilePath);
                    break;
            }
        }

        protected void CreateDocumentWithTaskEntry(FilePathOptions fpo, Contact overrideContact = null)
        {
            DevExpress.ExpressApp.IObjectSpace os = ObjectSpace;
            string filePath = fpo.GetFilePath();
            // The file is created first, so if creation throws, no task entry is recorded.
            ProcessDocumentCreation(fpo.TemplatePath, filePath, fpo.Task, fpo.DocumentSubject, overrideContact);

            // Fetches the task in this controller's object space, so the new entry is added and
            // committed there.
            Task currentTask = os.GetObject<Task>(fpo.Task);
            fpo.EntryDate = DateTime.Now;
            TaskEntry currentEntry = currentTask.CreateDocumentTaskEntry(os, fpo, filePath);
            currentTask.Entries.Add(currentEntry);
            // Commits before opening the file, so the entry is saved even if opening the file
            // fails afterwards.
            os.CommitChangesWithConflictCheck(currentTask, Frame);

            FileLinkObject.OpenFileWithDefaultProgram(filePath);
        }

        /// <summary>
        /// Passed to the refresher so that it can skip rebuilding the menu while the view has no
        /// controls.
        /// </summary>
        private bool IsViewControlCreated()
        {
            return View != null && View.IsControlCreated;
        }
    }
}
