/*
 * Runs a list-view mail merge for a selected template. ShowInDocument builds the data source one
 * of two ways. With fewer than two objects passed in, it uses the list's combined filter and
 * sorting and loads only the fields the template uses; otherwise it uses the passed objects.
 * MailMergeAsync then runs the merge on a background thread and shows the merged document.
 * ItemsCount and userProps are set inside MailMergeToStreamAsync, and the merge event handlers
 * read them during that call. The splash screen opened in ShowInDocument is closed by
 * MailMergeAsync, or by ShowInDocument itself if a failure comes before the merge starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Office;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using DevExpress.XtraExport.Implementation;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects.MasterData;

namespace Elledex.Module.Controllers.BaseControllers;

public abstract class RichTextShowMailMergeInDocumentControllerBase : RichTextShowInDocumentControllerBase
{
    /// <summary>
    /// Record count of the current merge, used only in the progress texts of the two event
    /// handlers.
    /// </summary>
    private int ItemsCount;
    /// <summary>
    /// Name/value pairs for the current user, rebuilt on each merge and written as custom document
    /// properties when the merge finishes.
    /// </summary>
    private List<(string Name, string Value)> userProps;

    /// <summary>
    /// A null or empty result is dropped when the criteria are combined in ShowInDocument.
    /// </summary>
    protected abstract string GetGridListFilter(ListEditor grid);

    protected abstract IList<SortProperty> GetGridListSorting(ListEditor grid);

    protected abstract void ShowSplashScreen();
    protected abstract void CloseSplashScreen();
    protected abstract void UpdateSplashScreen(string msg);

    public RichTextShowMailMergeInDocumentControllerBase()
    {
        TargetViewType = ViewType.ListView;
        showInDocumentAction.Caption = "Seriendruck";
        showInDocumentAction.Category = "Edit";
        showInDocumentAction.ToolTip = "Gefilterte oder selektierte Elemente werden in der ausgewählten Seriendruck-Vorlage angezeigt";
        showInDocumentAction.Id = "ShowMailMergeInDocumentAction";

        // Clicking the action opens the list of templates instead of running a default item.
        showInDocumentAction.ShowItemsOnClick = true;
    }

    protected override List<ChoiceActionItem> CreateActionItems()
    {
        // The cache is checked first so the items built from it do not list templates that no
        // longer match the database.
        CheckInplaceDocumentCache();
        return base.CreateActionItems();
    }
    
    private void CheckInplaceDocumentCache()
    {
        var dicoData = InplaceDocumentCache.GetData(View.ObjectTypeInfo.Type)
            .Select(x => new
            {
                x.ObjectId,
                x.DisplayName
            }).ToArray();

        var collData = ObjectSpace.GetObjectsQuery<RichTextMailMergeData>()
            .Where(x => x.DataType == View.ObjectTypeInfo.Type)
            .Select(x => new 
            {
                ObjectId = x.Oid as object,
                DisplayName = x.Name
            }).ToArray();

        // Anonymous types compare by value, so a cached entry whose ObjectId or DisplayName has no
        // matching record counts as deleted and triggers a full cache rebuild. Records in the
        // database that are missing from the cache are not detected here.
        var deleted = dicoData.Except(collData);
        if (deleted.Any())
        {
            InplaceDocumentCache.ClearCache();
            InplaceDocumentCache.EnsureCache(mailMergeDataType, () => Application.CreateObjectSpace(mailMergeDataType));
            
            showInDocumentAction.Items.Clear();
        }
    }
    
    protected override IList CreateDataSource(IList realObjects, IObjectSpace objectSpace)
    {
        return base.CreateDataSource(realObjects, objectSpace);
    }
    
    /// <summary>
    /// dataSource may be null, as in ShowInDocument, where the server is only used to read the
    /// template's field codes.
    /// </summary>
    protected override RichEditDocumentServer CreateDocumentServer(IList dataSource, byte[] value)
    {
        var documentServer = new RichEditDocumentServer();
        documentServer.LoadDocumentTemplate(value);
        documentServer.Options.MailMerge.DataSource = dataSource;
        return documentServer;
    }

    protected override async void ShowInDocument(IList objects, object key)
    {
        // Any key that is not a MailMergeDataInfo does nothing and opens no splash screen.
        if (key is not MailMergeDataInfo info)
        {   return; }

        ShowSplashScreen();
        UpdateSplashScreen("Datenquelle wird geladen...");
        
        // The action is disabled while a merge runs; the finally block enables it again on success
        // or failure.
        showInDocumentAction.Enabled.SetItemValue("Enabled", false);
        var merging = false;
        using var os = Application.CreateObjectSpace(mailMergeDataType) as XPObjectSpace;
        IList dataSource = null;
        var mailMergeData = (IRichTextMailMergeData)os.GetObjectByKey(mailMergeDataType, info.ObjectId);
        try
        {
            // Zero or one passed object means the whole filtered list is merged rather than the
            // selection.
            if (objects.Count < 2)
            {
                var listView = View as DevExpress.ExpressApp.ListView;
                var filter = listView.Model.Criteria;
                var gridFilter = GetGridListFilter(listView?.Editor);
                // Each non-empty part is wrapped in parentheses, e.g. "A = 1" and "B = 2" give "(A
                // = 1) And (B = 2)"; with only "A = 1" the result is "(A = 1)".
                var finalCriteria = string.Join(" And ", new[] { filter, gridFilter }
                            .Where(x => !string.IsNullOrEmpty(x))
                            .Select(x => $"({x})"));

                using var rds = CreateDocumentServer(null, mailMergeData.Template);
                // Each field code containing "mergefield" has that word removed, and its first
                // token (split on space, tab or backslash) is wrapped in brackets. For example, "
                // MERGEFIELD Name \* MERGEFORMAT " yields "[Name]". The tokens are joined with
                // ";", so the data view loads only the columns the template merges.
                var tag = rds.Document.Fields
                            .Select(x => rds.Document.GetText(x.CodeRange))
                            .Where(x => x.Contains("mergefield", StringComparison.CurrentCultureIgnoreCase))
                            .Select(x => $"[{x.Replace("mergefield", "", StringComparison.CurrentCultureIgnoreCase)?.Split(new[] { ' ', '\t', '\\' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()}]")
                            .ToArray()
                            .ConcatWith(";", "");
                dataSource = os.CreateDataView(View.ObjectTypeInfo.Type, tag, CriteriaOperator.Parse(finalCriteria), GetGridListSorting(listView.Editor));
            }
            else
            {
                var realObjects = GetRealObjects(objects, os);
                dataSource = CreateDataSource(realObjects, os);
            }
            // Set before the call so the catch block knows MailMergeAsync's finally will close the
            // splash screen.
            merging = true;
            await MailMergeAsync(dataSource, mailMergeData);
            GC.Collect();
        }
        catch (Exception ex)
        {
            // MailMergeAsync closes the splash screen itself once it has been reached.
            if (!merging)
            {
                CloseSplashScreen();
            }
            // The method is async void, so failures are logged and shown here instead of escaping
            // to a caller that cannot await them.
            Tracing.Tracer.LogError(ex);
            Application.ShowViewStrategy.ShowMessage(ex.Message, InformationType.Error);
        }
        finally
        {
            showInDocumentAction.Enabled.SetItemValue("Enabled", true);
        }
    }

    protected virtual async Task<MemoryStream> MailMergeToStreamAsync(IList realObjects, IRichTextMailMergeData mailMergeData)
    {
        // The merge runs on a thread pool thread; the returned stream is not disposed here and
        // goes to the caller.
        return await Task.Run(() =>
        {
            MemoryStream stream = new MemoryStream();
            ItemsCount = realObjects.Count;
            using (RichEditDocumentServer documentServer = CreateDocumentServer(realObjects, (mailMergeData).Template))
            {
                var user = Application.Security.User as ApplicationUser;
                // Two extra entries, AbsKurzzeichen and AbsFirma, are appended to the user's
                // property list.
                userProps = user.GetPropertiesList();
                userProps.Add(new() { Name = "AbsKurzzeichen", Value = user?.ShortName });
                userProps.Add(new() { Name = "AbsFirma", Value = user?.CompanyName });
                
                // The handlers are attached only for this merge and detached before the server is
                // disposed.
                documentServer.MailMergeRecordFinished += RichEditDocumentServer_MailMergeRecordFinished;
                documentServer.MailMergeFinished += RichEditDocumentServer_MailMergeFinished;
                base.RegisterImageStreamProvider(realObjects, documentServer);
                
                MailMergeOptions options = base.CreateMailMergeOptions(documentServer);
                documentServer.MailMerge(options, stream, DocumentFormat.OpenXml);

                documentServer.MailMergeRecordFinished -= RichEditDocumentServer_MailMergeRecordFinished;
                documentServer.MailMergeFinished -= RichEditDocumentServer_MailMergeFinished;
                return stream;
            }
        });
    }

    private void RichEditDocumentServer_MailMergeFinished(object sender, MailMergeFinishedEventArgs e)
    {
        // Runs once on the merged document. It sets the creation time and the user custom
        // properties, then refreshes all fields so those that depend on them show the new values.
        e.Document.DocumentProperties.Created = DateTime.Now;
        foreach (var prop in userProps)
        {
            e.Document.CustomProperties[prop.Name] = prop.Value;
        }
        e.Document.UpdateAllFields();
        UpdateSplashScreen($"{ItemsCount} von {ItemsCount} Elementen verarbeitet... Fertig!");
    }

    private void RichEditDocumentServer_MailMergeRecordFinished(object sender, MailMergeRecordFinishedEventArgs e)
    {
        // RecordIndex is zero-based, so with 5 records the first one reports "1 von 5".
        UpdateSplashScreen($"{e.RecordIndex + 1} von {ItemsCount} Elementen verarbeitet...");
    }

    /// <summary>
    /// this method handles splash message and stream2Doc for blazor
    /// </summary>
    protected virtual async Task MailMergeAsync(IList realObjects, IRichTextMailMergeData mailMergeData)
    {
        try
        {
            var stream = await MailMergeToStreamAsync(realObjects, mailMergeData);
            UpdateSplashScreen("Dokument wird zur Anzeige geladen...");
            ShowMergedDocument(stream);
        }
        finally
        {
            // Closes the splash screen whether or not the merge throws; an exception still
            // propagates to ShowInDocument, which skips a second close because merging is true.
            CloseSplashScreen();
        }
    }
}
