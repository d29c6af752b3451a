/*
 * Holds one e-mail dialog's options and yields the attachment paths and template files a mail is
 * built from. Setting FilePathOptions rebuilds Entries from the task's existing files, pre-marking
 * those whose ids are in MarkedEntries, and GetAttachmentList turns marked entries into paths.
 * InitTemplateFiles copies templates from the configured share into the local Signatures folder
 * and stores its path in the static EMailTemplateFolder. The Signatures tree is built from that
 * folder on first read, which the constructor already triggers, so the copy must run first. Each
 * template node's Index keeps the order it was ticked in, and that order sets
 * GetSignaturesForMailWorkerItem's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using System.ComponentModel;
using DevExpress.ExpressApp.Model;
using System.Text.Json;
using DevExpress.Xpo.Metadata.Helpers;
using Elledex.Module.BusinessObjects.Config;
using System.IO;
using DevExpress.ExpressApp.ConditionalAppearance;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Extensions;
using Elledex.Mapi;
using System.IO.Compression;
using Elledex.Module.Helpers;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using static Elledex.Module.BusinessObjects.EmailAttachment;

namespace Elledex.Module.BusinessObjects
{
    [DomainComponent]
    [XafDisplayName("E-Mail Erstellung")]
    [ImageName("DocumentProperties")]
    [Appearance("HideTemplates", AppearanceItemType = "LayoutItem", TargetItems = "Signatures", Criteria = "HideTemplates", Context = "DetailView", Visibility = DevExpress.ExpressApp.Editors.ViewItemVisibility.Hide)]
    public class EmailDialogOptions : IXafEntityObject, IObjectSpaceLink, INotifyPropertyChanged
    {
        public MailType MailType;
        public MailReplyOption ReplyOption;
        public string ReplyMailPath;
        /// <summary>
        /// Ids of task entries to pre-mark as file attachments. It is read only when
        /// FilePathOptions is set, so it must be assigned before that to take effect.
        /// </summary>
        public HashSet<Guid> MarkedEntries;
        /// <summary>
        /// Path of the local template folder. CopyTemplateFiles writes it and a Signatures tree
        /// reads it when first built; null or empty leaves the tree empty. Volatile so that a value
        /// written on one thread is seen by readers on others.
        /// </summary>
        public static volatile string? EMailTemplateFolder;

        bool _sendVerteilerExternCC;
        [XafDisplayName("Verteiler Extern ins CC")]
        public bool SendVerteilerExternCC
        {
            get
            {
                return _sendVerteilerExternCC;
            }
            set
            {
                // Equal values return early, so no PropertyChanged is raised for them.
                if (_sendVerteilerExternCC == value) return;
                _sendVerteilerExternCC = value;
                OnPropertyChanged();
            }
        }
        bool _sendVerteilerExternBCC;
        [XafDisplayName("Verteiler Extern ins BCC")]
        public bool SendVerteilerExternBCC
        {
            get
            {
                return _sendVerteilerExternBCC;
            }
            set
            {
                if (_sendVerteilerExternBCC == value) return;
                _sendVerteilerExternBCC = value;
                OnPropertyChanged();
            }
        }
        FilePathOptions _filePathOptions;
        public FilePathOptions FilePathOptions
        {
            get
            {
                return _filePathOptions;
            }
            set
            {
                // Assigning rebuilds Entries from the new task before notifying, so listeners see
                // the new entries together with this change.
                if (_filePathOptions == value) return;
                _filePathOptions = value;
                FillEntries();
                OnPropertyChanged();
            }
        }


        BindingList<FileSelection> _signatures;
        /// <summary>
        /// JsonIgnore keeps this tree out of System.Text.Json output, as it does for Entries and
        /// HideTemplates.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [XafDisplayName("Vorlagen")]
        public BindingList<FileSelection> Signatures
        {
            get
            {
                // Built lazily on first read. When global config hides templates the list stays
                // empty, and it is not rebuilt later because it is no longer null.
                if (_signatures == null)
                {
                    List<FileSelection> results = HideTemplates ? [] : GetTemplateSignatureFiles();
                    _signatures = new BindingList<FileSelection>(results);
                }
                return _signatures;
            }
            set
            {
                if (_signatures == value) return;
                _signatures = value;
                OnPropertyChanged();
            }
        }
        [System.Text.Json.Serialization.JsonIgnore]
        [Browsable(false)]
        public bool HideTemplates => GlobalConfig.Instance?.HideEMailTemplates ?? false;


        BindingList<EmailAttachment> _entries;
        [System.Text.Json.Serialization.JsonIgnore]
        [XafDisplayName("Einträge")]
        public BindingList<EmailAttachment> Entries
        {
            get
            {
                return _entries;
            }
            set
            {
                if (_entries == value) return;
                _entries = value;
                OnPropertyChanged();
            }
        }

        public EmailDialogOptions()
        {
            // Reading Signatures here builds the template tree at once, so EMailTemplateFolder
            // must already be set. Only changes to items of this top-level list reach the handler.
            Signatures.ListChanged += Templates_ListChanged;
        }
        void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private void Templates_ListChanged(object? sender, ListChangedEventArgs e)
        {
            // Reacts only to IsSelected changes. A selected item gets one more than the highest
            // Index in the list and a deselected one gets 0, so ascending Index follows selection
            // order; with indexes 0, 1 and 2, a newly ticked item becomes 3.
            if (e.ListChangedType == ListChangedType.ItemChanged
                && e.PropertyDescriptor.Name == nameof(FileSelection.IsSelected))
            {
                BindingList<FileSelection> itemList = sender as BindingList<FileSelection>;
                int itemIndex = e.NewIndex;
                FileSelection item = itemList[itemIndex];
                if (item.IsSelected == true)
                {
                    int currentMax = itemList.Select(x => x.Index).Max();
                    item.SetNewIndex(currentMax + 1);
                }
                else item.SetNewIndex(0);
            }
        }


        void FillEntries()
        {
            // Nothing changes when the options or their task are null. Otherwise Entries is
            // replaced with a fresh list, which raises PropertyChanged for Entries.
            if (_filePathOptions.IsNotNull())
            {
                if (_filePathOptions.Task.IsNotNull())
                {
                    Entries = [];
                    // Only entries with a non-empty path to an existing file are offered.
                    foreach (TaskEntry entry in _filePathOptions.Task.Entries.Where(x => x.FilePath.IsNotEmpty() && File.Exists(x.FilePath)))
                    {
                        EmailAttachment item = new EmailAttachment();
                        item.Entry = entry;
                        // Type File when the id is in MarkedEntries, otherwise 0, none of the
                        // named types. A null or empty set marks nothing.
                        item.AttTyp = MarkedEntries != null && MarkedEntries.Count > 0 ? (MarkedEntries.Contains(entry.Oid) ? EmailAttachmentTyp.File : 0) : 0;
                        Entries.Add(item);
                    }
                }                
            }
        }
        public List<string> GetAttachmentList()
        {
            // Null Entries gives an empty list.
            if (_entries is null) return [];
            // File entries keep their paths and PDF entries are converted, with each returned path
            // appended, so converted files follow the plain ones. Entries of type 0 are left out.
            List<string>? result = _entries?.Where(x => x.AttTyp == EmailAttachmentTyp.File)?.Select(x => x.Entry.FilePath)?.ToList();
            foreach (EmailAttachment item in _entries?.Where(x => x.AttTyp == EmailAttachmentTyp.PDF))
            {
                string input = PDFConverter.ConvertDocumentToPdf(item.Entry.FilePath);
                result.Add(input);
            }
            return result;
        }
        public string[] GetSignaturesForMailWorkerItem()
        {
            // Without a template tree there are no templates to return.
            if (!Signatures.Any())
            {
                return Enumerable.Empty<string>().ToArray();
            }
            // Only the first top-level node is walked. Selected leaves are sorted by Index, i.e.
            // selection order, before their full paths are returned.
            IEnumerable<FileSelection> fileNames = [.. GetFileSelections(Signatures[0], []).OrderBy(x => x.Index)];
            return [.. fileNames.Select(x => x.File.FullName)];
        }

        /// <summary>
        /// Depth-first walk: nodes with children are descended into and leaves are added when
        /// selected, all into the same list. A null root or any exception yields an empty array
        /// instead of the collected list.
        /// </summary>
        ICollection<FileSelection> GetFileSelections(FileSelection rootnode, ICollection<FileSelection> list)
        {
            try
            {
                if (rootnode.IsNotNull())
                {
                    foreach (FileSelection item in rootnode.Children)
                    {
                        if (item.Children != null && item.Children.Count > 0) list = GetFileSelections(item, list);
                        else if (item.IsSelected) list.Add(item);
                    }
                    return list;

                }
            }
            catch { }
            return Enumerable.Empty<FileSelection>().ToArray();
        }

        /// <summary>
        /// EnsureTemplateSignatureFilesExist sollte niemals parallel laufen weil es sich auf die globale Signaturenvorlagendatei bezieht und diese deshalb vorher vielleicht noch kopiert wird. Wird es zweimal kopiert, dann überschreibt es sich, was nicht sein soll, weil die Datei vielleicht bereits verwendet wird, deshalb wird jeweils gewartet, bis alles erledigt ist
        /// </summary>
        /// <returns></returns>
        public static bool InitTemplateFiles(bool forceFullCopy = false) => SyncGate.Execute(() => CopyTemplateFiles(forceFullCopy));

        /// <summary>
        /// Kopiert die gelieferten Vorlagen in den lokalen Signaturordner (inkrementell oder vollständig) und löscht danach die nicht mehr gelieferten Vorlagen
        /// </summary>
        static bool CopyTemplateFiles(bool forceFullCopy)
        {
            // Declared outside the try so that finally can publish the folder even after a
            // failure.
            DirectoryInfo? localFolderInfo = null;
            try
            {
                string? sourceFolder = GlobalConfig.Instance.TemplateFolder;
                // Without a configured template folder nothing is copied and EMailTemplateFolder
                // keeps its previous value.
                if (sourceFolder.IsEmptyOrWhiteSpace()) return false;
                DirectoryInfo sourceFolderInfo = new(Path.Combine(sourceFolder, @"E-Mail-Vorlagen"));
                // Target is the Microsoft\Signatures folder under the user's application data
                // path.
                localFolderInfo = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Signatures"));
                // A forced copy overwrites every file; otherwise only files whose date or size
                // differ are replaced.
                var copyResult = sourceFolderInfo.CopyToElledex(localFolderInfo, forceFullCopy ? FileExtensions.OverwriteOption.Always : FileExtensions.OverwriteOption.IfDateOrSizeNotEqual);
                if (copyResult.Succeeded)
                {
                    // Pruning runs only after a fully successful copy, so an incomplete copy never
                    // deletes local templates.
                    PruneDeletedTemplates(sourceFolderInfo, localFolderInfo, copyResult);
                    return true;
                }
                else
                {
                    // Logs the failure count, up to five failing paths and the first failure's
                    // error, after which the method returns false.
                    string firstPaths = string.Join(", ", copyResult.Failures.Take(5).Select(f => f.Path));
                    MessageAndExceptionsExtensions.Save(copyResult.Failures[0].Error, $"E-Mail-Vorlagen: {copyResult.Failures.Count} Datei(en) oder Ordner nicht kopiert (erste: {firstPaths}), erster Fehler", false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and become a false result rather than propagating.
                ex.Save();
            }
            finally
            {
                // Der Pfad gilt auch bei Teilerfolg, sofern der Zielordner vorhanden ist
                if (localFolderInfo != null && localFolderInfo.Exists) EMailTemplateFolder = localFolderInfo.FullName;
            }
            return false;
        }

        /// <summary>
        /// Gelieferte und auf der Freigabe nicht mehr vorhandene Vorlagen lokal löschen, mit Schutzschranken gegen temporäre Freigabefehler
        /// </summary>
        static void PruneDeletedTemplates(DirectoryInfo sourceFolder, DirectoryInfo localFolder, Elledex.Extensions.CopyResult copyResult)
        {
            try
            {
                // A missing source folder, such as an unreachable share, skips deletion entirely.
                if (!Directory.Exists(sourceFolder.FullName)) return;
                // The tracker receives this copy's source files and the local folder path. It
                // reports what it deleted, what failed, what it rejected, and its outcome.
                SignaturePruneResult prune = DeliveredSignatureTracker.Default.Prune(copyResult.SourceFiles, localFolder.FullName);
                // Rejected entries are only logged, never deleted.
                if (prune.Rejected.Count > 0) MessageAndExceptionsExtensions.Save(new InvalidOperationException($"E-Mail-Vorlagen: {prune.Rejected.Count} Eintrag/Einträge der Track-Datei führen aus dem Signaturordner heraus und wurden nicht gelöscht (erste: {string.Join(", ", prune.Rejected.Take(5))})."), "", false, true);
                switch (prune.Outcome)
                {
                    case SignaturePruneOutcome.Completed:
                        // A completed prune is logged only when something was deleted or could not
                        // be deleted.
                        if (prune.Deleted.Count > 0 || prune.Failed.Count > 0) MessageAndExceptionsExtensions.Save(new InvalidOperationException($"E-Mail-Vorlagen: {prune.Deleted.Count} lokale Datei(en) gelöscht, weil sie auf der Freigabe fehlen (erste: {string.Join(", ", prune.Deleted.Take(5))}), {prune.Failed.Count} nicht löschbar (erste: {string.Join(", ", prune.Failed.Take(5))})."), "", false, true);
                        break;
                    // Each skip outcome is logged with its reason; nothing is deleted in any of
                    // them.
                    case SignaturePruneOutcome.SkippedThreshold:
                        MessageAndExceptionsExtensions.Save(new InvalidOperationException($"E-Mail-Vorlagen: Es wurde nichts gelöscht, weil {prune.ToDeleteCount} von {prune.TrackedCount} gelieferten Dateien auf der Freigabe fehlen (mehr als {70} %)."), "", false, true);
                        break;
                    case SignaturePruneOutcome.SkippedSourceEmpty:
                        MessageAndExceptionsExtensions.Save(new InvalidOperationException("E-Mail-Vorlagen: Es wurde nichts gelöscht, weil der Freigabeordner keine Vorlagen enthält."), "", false, true);
                        break;
                    case SignaturePruneOutcome.SkippedTrackUnreadable:
                        MessageAndExceptionsExtensions.Save(new InvalidOperationException("E-Mail-Vorlagen: Es wurde nichts gelöscht, weil die Track-Datei der Signaturen nicht lesbar ist."), "", false, true);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Prune errors are logged and swallowed, so a successful copy still returns true.
                ex.Save();
            }
        }

        private List<FileSelection> GetTemplateSignatureFiles()
        {
            List<FileSelection> results = [];
            string? folder = EMailTemplateFolder;
            // Until a copy has published the folder, no tree is offered.
            if (string.IsNullOrEmpty(folder)) return results;
            // The tree has a single root, the folder itself, which GetSignaturesForMailWorkerItem
            // reads as Signatures[0].
            results.Add(GetTemplateSignatureFilesDirectoryNode(new DirectoryInfo(folder)));
            return results;
        }

        private FileSelection GetTemplateSignatureFilesDirectoryNode(DirectoryInfo directoryInfo)
        {
            FileSelection results = new FileSelection(null);
            // The root shows "Vorlagen" instead of "Signatures"; any folder name containing that
            // word is renamed the same way.
            results.Name = directoryInfo.Name.Replace("Signatures", "Vorlagen");
            try
            {
                // Subfolders whose names end in "-dateien" or "-files", compared
                // case-insensitively, are not shown.
                var subDirs = directoryInfo.EnumerateDirectories().Where(x => !x.Name.ToLower().EndsWith("-dateien") && !x.Name.ToLower().EndsWith("-files"));
                foreach (DirectoryInfo subDir in subDirs)
                {
                    GetTemplateSignatureFilesDirectoryNode(subDir);
                    results.Children.Add(GetTemplateSignatureFilesDirectoryNode(subDir));
                }
                // Files are added after the subfolders, so folders come first among the children.
                AddFilesToDirectoryNode(directoryInfo, results);
                // Parent links are set once all children exist, for subfolder and file nodes
                // alike.
                foreach (var child in results.Children)
                {
                    ((FileSelection)child).Parent = results;
                }
            }
            catch (Exception ex)
            {
                // On an error the node is returned with whatever children were added before it.
                ex.Save();
            }
            return results;
        }

        /// <summary>
        /// Compared against lowercased extensions, so ".DOCX" matches too.
        /// </summary>
        static readonly string[] EMailTemplateExtensions = [".rtf", ".doc", ".docx"];

        private void AddFilesToDirectoryNode(DirectoryInfo directoryInfo, FileSelection directoryNode)
        {
            // Names containing "~" (which covers "~$") or ".db" are skipped.
            IEnumerable<FileInfo> files = directoryInfo.EnumerateFiles().Where(file => file.Extension.ToLower().EqualsAny(EMailTemplateExtensions) && !file.Name.ContainsAny("~", "~$", ".db"));
            foreach (var file in files)
            {
                FileSelection node = new FileSelection(file);
                directoryNode.Children.Add(node);
            }
        }
        void IXafEntityObject.OnCreated()
        {
            // Place the code you need to execute when an entity object is instantiated.
        }

        void IXafEntityObject.OnLoaded()
        {
            // Place the code you need to execute after an entity object is loaded.
        }

        void IXafEntityObject.OnSaving()
        {
            // Place the code you need to execute before an entity object is saved.
        }

        /// <summary>
        /// Stored for XAF through IObjectSpaceLink; the class itself does not read it.
        /// </summary>
        IObjectSpace? objectSpace;
        IObjectSpace? IObjectSpaceLink.ObjectSpace
        {
            get { return objectSpace; }
            set { objectSpace = value; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Shared by every call of InitTemplateFiles, which runs each copy through it.
        /// </summary>
        public static readonly TemplateSyncGate SyncGate = new TemplateSyncGate();
    }
}
