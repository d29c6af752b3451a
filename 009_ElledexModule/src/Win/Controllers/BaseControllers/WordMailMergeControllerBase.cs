/*
 * Adds a single-choice print action whose items mirror a cached tree of template folders and
 * files, and turns the chosen template plus the selected objects into a Word mail merge. The menu
 * is rebuilt when the view controls are created and through a template cache refresher, which gets
 * the cache, a readiness check and CreateButtons. The refresher is started on activation and
 * stopped on deactivation. Execution fills a MailMergeOptions in order: template path and main
 * document type, then the document path, then the spreadsheet path beside it. Then the template's
 * merge fields are remapped to property paths, the objects are written to an .xlsx sheet, and Word
 * opens the document with that sheet as its data source.
 */
using System.Collections.Generic;
using System.Linq;

using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Utils;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraSplashScreen;

using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Helpers;
using Elledex.Module.Win.Extensions;
using Elledex.Module.Win.Helpers;

using NetOffice.WordApi;
using NetOffice.WordApi.Enums;

using System;
using System.IO;

namespace Elledex.Module.Win.Controllers.BaseControllers;

public abstract partial class WordMailMergeControllerBase<TView, TObjectType> :
    BusinessObjectViewController<TView, TObjectType> where TView : ObjectView where TObjectType : class
{
    /// <summary>
    /// Key under which the action's Enabled list is switched off when the cache has no folders;
    /// each rebuild sets the value under this same key again.
    /// </summary>
    private const string deactivateReason = "NoTemplatesFounded";

    private SingleChoiceAction? CreateWordMailMergeAction;

    public WordMailMergeControllerBase()
    {
        // The action id includes the concrete controller's type name, so each derived controller
        // gets its own id; items are operations listed on click.
        CreateWordMailMergeAction = new(this,
            GetType().Name + $".{nameof(CreateWordMailMergeAction)}",
                PredefinedCategory.RecordsPrint)
        {
            Caption = "Word Seriendruck",
            ImageName = "MailMerge_Word2",
            ItemType = SingleChoiceActionItemType.ItemIsOperation,
            SelectionDependencyType = SelectionDependencyType.RequireMultipleObjects,
            ShowItemsOnClick = true,

        };

        CreateWordMailMergeAction.Execute += CreateWordMailMerge_Execute;
    }

    private TemplateCacheUiRefresher? cacheRefresher;

    protected override void OnActivated()
    {
        base.OnActivated();
        // A new refresher is created on each activation; isViewReady is its readiness check and
        // CreateButtons its callback.
        cacheRefresher = new TemplateCacheUiRefresher(
            TemplateFolderCaches.MailMerge, isViewReady, CreateButtons);
        cacheRefresher.Start();
    }

    protected override void OnDeactivated()
    {
        // Stopped and dropped before base deactivation runs; OnActivated creates the next one.
        cacheRefresher?.Stop();
        cacheRefresher = null;
        base.OnDeactivated();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
        // Builds the menu once controls exist, the same condition isViewReady checks.
        CreateButtons();
    }

    private void CreateButtons()
    {
        try
        {
            // BeginUpdate here and EndUpdate in finally bracket the whole rebuild, including the
            // early return when there are no folders.
            BeginUpdate();
            CreateWordMailMergeAction!.Items.Clear();
            var cache = TemplateFolderCaches.MailMerge;
            var snapshot = cache.Snapshot;
            cache.StartLoading();
            CreateWordMailMergeAction.Enabled.SetItemValue(deactivateReason, snapshot.Folders.Count > 0);
            // With no folders the action stays disabled and empty, and files are not looked at.
            if (snapshot.Folders.Count == 0) return;
            var folders = snapshot.Folders;
            var actionItems = new Dictionary<string, ChoiceActionItem>();
            // One item per distinct folder full name; a duplicate name keeps the first item.
            foreach (var folder in folders)
            {
                if (!actionItems.ContainsKey(folder.FullName))
                {
                    ChoiceActionItem item = new(folder.Name, null);
                    actionItems.TryAdd(folder.FullName, item);
                }
            }
            // The first entry enumerated is taken as the root and removed from the lookup, so
            // nothing is created for it and its direct children go to the top level. With folders
            // C:\T and C:\T\Briefe, Briefe finds no parent entry and becomes a top item.
            var rootPath = actionItems.FirstOrDefault().Key;
            actionItems.Remove(rootPath);
            foreach (var folder in folders)
            {
                if (actionItems.TryGetValue(folder.FullName, out var item))
                {
                    if (folder.FullName == rootPath)
                    {
                        CreateWordMailMergeAction.Items.Add(item);
                        continue;
                    }
                    // A subfolder goes under its parent's item when the parent is in the lookup,
                    // otherwise to the top level.
                    if (actionItems.TryGetValue(folder.ParentFullName, out var parent))
                    {
                        parent.Items.Add(item);
                        continue;
                    }
                    CreateWordMailMergeAction.Items.Add(item);
                }
            }
            // Each file becomes an item whose Data is its full path; files in the root or in a
            // folder without an item go to the top level.
            foreach (var file in snapshot.Files)
            {
                if (rootPath == file.DirectoryName)
                {
                    CreateWordMailMergeAction.Items.Add(new(file.Name, file.FullName));
                    continue;
                }
                if (actionItems.TryGetValue(file.DirectoryName, out var items))
                {
                    items.Items.Add(new(file.Name, file.FullName));
                    continue;
                }
                CreateWordMailMergeAction.Items.Add(new(file.Name, file.FullName));
            }
            // Covers every file item: those at the top level plus the direct file children of each
            // folder item, however deep that folder sits.
            foreach (var actionItem in CreateWordMailMergeAction.Items.Where(x => x.Data is not null).Concat(actionItems.SelectMany(x => x.Value.Items.Where(y => y.Data is not null))))
            {
                var fileExtension = Path.GetExtension((actionItem.Data as string).IfEmpty("tmp"));
                // Case is ignored; .dot and .doc get one icon, .dotx, .docx, .dotm and .docm the
                // other, and any other extension gets none.
                if (StringExtensions.EqualsAny(fileExtension, StringComparison.CurrentCultureIgnoreCase, ".dot", ".doc"))
                {
                    actionItem.ImageName = "ExportToDOC";
                }
                else if (StringExtensions.EqualsAny(fileExtension, StringComparison.CurrentCultureIgnoreCase, ".dotx", ".docx", ".dotm", ".docm"))
                {
                    actionItem.ImageName = "ExportToDOCX";
                }
            }
        }
        catch (Exception ex)
        {
            // The exception goes to Save instead of being rethrown, so a failed rebuild leaves
            // whatever menu was built so far.
            ex.Save("Seriendruck-Menü konnte nicht erstellt werden", false, false);
        }
        finally
        {
            EndUpdate();
        }
    }

    private void CreateWordMailMerge_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        // Folder items carry no Data, so choosing one does nothing.
        if (e.SelectedChoiceActionItem.Data.IsNull()) return;
        var options = new MailMergeOptions();
        options.TemplatePath = e.SelectedChoiceActionItem.Data.ToString()!;
        options.WdMailMergeMainDocType = OfficeExtensions.GetMailMergeMainDocType(options.TemplatePath!);
        // The order matters: the document path is built from the template path, and the source
        // path from the document path.
        CreateDocumentFilePath(options);
        CreateSourcePath(options);
        StartProcessingDocumentCreation(options);
    }

    protected virtual void StartProcessingDocumentCreation(MailMergeOptions options)
    {
        try
        {
            // A wait form is shown for the whole run; a failure closes it and is rethrown as a
            // UserFriendlyException wrapping the original.
            SplashScreenManager.ShowForm(typeof(DevExpress.XtraWaitForm.DemoWaitForm));
            CreateDocument(options);
            CreateDataSource(options);
            ShowMailMergeDocument(options);
        }
        catch (Exception ex)
        {
            SplashScreenManager.CloseForm(false);
            throw new UserFriendlyException(ex);
        }
        finally
        {
            SplashScreenManager.CloseForm(false);
        }
    }

    protected virtual string? CreateDocumentFilePath(MailMergeOptions options)
    {
        // The document goes to the user's Documents folder under a name derived from the template;
        // derived controllers can override either step.
        options.DocumentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), CreateDocumentFileName(options.TemplatePath!));
        return options.DocumentPath;
    }

    protected virtual string CreateDocumentFileName(string templatePath)
    {
        return DocumentExtensions.GetDocumentFileNameFromTemplate(templatePath);
    }

    protected virtual string? CreateSourcePath(MailMergeOptions options)
    {
        // The source sits beside the document with the same base name, e.g. ...\Brief.docx gives
        // ...\Brief.xlsx.
        options.SourcePath = Path.ChangeExtension(options.DocumentPath, ".xlsx");
        return options.SourcePath;
    }

    private void CreateDocument(MailMergeOptions options)
    {
        using RichEditDocumentServer rds = new();
        // The template is loaded from a temporary copy, not from its own path.
        var tempFileName = options.TemplatePath!.GetTempFileName(Path.GetExtension(options.TemplatePath));
        File.Copy(options.TemplatePath!, tempFileName, true);
        rds.LoadDocumentTemplate(tempFileName, DocumentExtensions.GetDocumentFormat(tempFileName));
        // Maps German field names used in templates to property paths of the object; fields with
        // other names are left unchanged.
        Dictionary<string, string?> mergeFields = new()
        {
            { "Briefkopf", "LetterHead"},
            { "Straße", "MailingAddress.Street"},
            { "PLZ", "MailingAddress.ZipPostal"},
            { "Ort", "MailingAddress.City"},
            { "Briefanrede", "LetterTitle"},
            { "Anrede", "Title"},
            { "Akadem. Grad", "TitleAcademic"},
            { "Vorname", "FirstName"},
            { "Nachname", "LastName"},
            { "Firma", "CompanyName"},
            { "E-Mail", "Email1Address"}
        };
        rds.Document.BeginUpdate();
        // The matching fields are copied to an array first, because the loop deletes and creates
        // fields in the same collection.
        foreach (var field in rds.Document.Fields.Where(x => rds.Document.GetText(x.CodeRange).Contains("mergefield", StringComparison.CurrentCultureIgnoreCase)).ToArray())
        {
            var startPosition = field.Range.Start;
            // The key is the first non-blank word left after removing "mergefield". For example, a
            // key Ort is replaced by a new field MERGEFIELD MailingAddress.City at the old start
            // position.
            var fieldKey = rds.Document.GetText(field.CodeRange).Replace("mergefield", "", StringComparison.CurrentCultureIgnoreCase)?.Trim()?.GetWords()?.Where(x => !x.IsEmptyOrWhiteSpace())?.FirstOrDefault()?.Trim();
            if (mergeFields.TryGetValue(fieldKey, out var mergeFieldKey))
            {
                rds.Document.Delete(field.Range);
                rds.Document.Fields.Create(startPosition, $"MERGEFIELD {mergeFieldKey}");
            }
        }
        rds.Document.SetCustomProperties((XPBaseObject)Application.CurrentUser);
        rds.Document.EndUpdate();
        rds.SaveDocument(options.DocumentPath, DocumentExtensions.GetDocumentFormat(options.DocumentPath));

        // Columns are every merge field code in the saved document plus Email1Address, Oid and
        // OIcontactID, with "mergefield" removed and duplicates dropped.
        var dataSourceColumns = rds.Document.Fields.Select(x => rds.Document.GetText(x.CodeRange)).Where(x => x.Contains("mergefield", StringComparison.CurrentCultureIgnoreCase)).Append("Email1Address").Append("Oid").Append("OIcontactID").Select(x => x.Replace("mergefield", "", StringComparison.CurrentCultureIgnoreCase)?.Trim()).Distinct().ToList();
        foreach (var field in dataSourceColumns.ToArray())
        {
            // A column stays only if its part before the dot, or the whole name if there is none,
            // is a member of the view's object type; MailingAddress.City stays when MailingAddress
            // exists.
            if (!View.ObjectTypeInfo.Members.Any(x => x.Name == field.GetBefore(".").IfEmpty(field))) dataSourceColumns.Remove(field);
        }
        // Each name serves both as the column name and as the expression evaluated per object.
        options.DataSourceColumns = [.. dataSourceColumns.Select(x => new DataViewExpression(x, x))];
    }

    /// <summary>
    /// Writes the data source next to the document: sheet "Tabelle1" (the name the Word merge
    /// opens), one header row with the column names without dots (as the merge field codes have
    /// them after opening), then one row per selected object with its evaluated column values.
    /// </summary>
    private void CreateDataSource(MailMergeOptions options)
    {
        var columns = options.DataSourceColumns ?? new List<DataViewExpression>();
        // With nothing selected, only the current object is exported.
        var objects = View.SelectedObjects.Cast<object>().ToList();
        if (objects.Count == 0 && View.CurrentObject is not null)
            objects.Add(View.CurrentObject);

        using var workbook = new DevExpress.Spreadsheet.Workbook();
        var sheet = workbook.Worksheets.Count > 0 ? workbook.Worksheets[0] : workbook.Worksheets.Add();
        sheet.Name = "Tabelle1";
        for (int column = 0; column < columns.Count; column++)
            sheet.Cells[0, column].Value = columns[column].Name.Replace(".", "");

        for (int row = 0; row < objects.Count; row++)
        {
            // Objects are fetched in the view's object space; one that is not an XPBaseObject
            // gives empty cells.
            var obj = View.ObjectSpace.GetObject(objects[row]) as XPBaseObject;
            for (int column = 0; column < columns.Count; column++)
            {
                object? value = obj?.Evaluate(columns[column].Expression);
                // Numbers are stored as doubles, dates and booleans as they are, null as an empty
                // string and anything else as its text.
                sheet.Cells[row + 1, column].Value = value switch
                {
                    null => string.Empty,
                    DateTime date => date,
                    bool flag => flag,
                    byte or short or int or long or float or double or decimal => Convert.ToDouble(value),
                    _ => value.ToString() ?? string.Empty,
                };
            }
        }
        workbook.SaveDocument(options.SourcePath!, DevExpress.Spreadsheet.DocumentFormat.Xlsx);
    }

    protected virtual void ShowMailMergeDocument(MailMergeOptions options)
    {
        using var application = new Application();
        var document = application.GetDocument(options.DocumentPath);
        application.Show();
        // The source is opened read-only and linked, not added to recent files, and the whole
        // sheet Tabelle1 is selected.
        document.MailMerge.OpenDataSource(options.SourcePath, null, null, true, true, false, null, null, null, null, null, "Tabelle1", "SELECT * FROM `Tabelle1$`", "");
        foreach (var field in document.MailMerge.Fields)
        {
            // Dots are stripped to match the header row written by CreateDataSource, so
            // MailingAddress.City becomes MailingAddressCity.
            field.Code.Text = field.Code.Text.Replace(".", "");
        }
        document.MailMerge.ViewMailMergeFieldCodes = (int)WdConstants.wdToggle;
        document.MailMerge.MainDocumentType = options.WdMailMergeMainDocType;
        // E-mail merges take the recipient from the Email1Address column, which is kept whenever
        // the object type has that member.
        if (document.MailMerge.MainDocumentType == WdMailMergeMainDocType.wdEMail)
        {
            document.MailMerge.MailAddressFieldName = "Email1Address";
        }
        try
        {
            // A failed save is ignored, and the merge document stays open in the shown Word
            // window.
            document.Save();
        }
        catch { }
    }

    /// <summary>
    /// Readiness check handed to the refresher: true once the view exists and its controls are
    /// created.
    /// </summary>
    bool isViewReady() => View is not null && View.IsControlCreated;
}
