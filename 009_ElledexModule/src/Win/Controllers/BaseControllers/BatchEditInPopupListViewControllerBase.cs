/*
 * Adds a popup action to a list view that writes one string value into a chosen property of every
 * object matching the grid's current filter. Before the popup opens, the view's visible, editable
 * columns become a list of editable properties, and lookup columns get the names of their lookup
 * objects as choices. On execution the matching Oids are read once and the user confirms the
 * count. Chunks of 100 objects are then updated and committed in parallel, each chunk in its own
 * object space, with lookup names turned back into objects. Progress is kept in statusMsg and
 * pushed to the main window's status bar through the UI thread, which needs OnActivated to have
 * set the form and status controller first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Web;
using System.Windows.Forms;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Win;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Utils;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.BaseImpl.Xpo;
using DevExpress.Utils.CommonDialogs;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraSplashScreen;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Controllers;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Module.Win.Controllers;
using Elledex.Xpo.Persistent;
// The property names below are taken from Contact, the one business object this base is used for.
using TObjectModel = Elledex.Module.BusinessObjects.Contact;
using XPAddressField = Elledex.Module.BusinessObjects.Contact;
using IUserInfo = Elledex.Module.BusinessObjects.Contact;

namespace Elledex.Module.Win.Controllers.BaseControllers
{
    /// <summary>
    /// Basiscontroller für Batchedit in popup Listviews.
    /// </summary>
    public abstract class BatchEditInPopupListViewControllerBase<TObjectType> : BusinessObjectListViewController<TObjectType> where TObjectType : XPBaseObject
    {
        /// <summary>
        /// Caption of the action and prefix of every status message;
        /// Controller_CustomizeWindowStatusMessages uses this prefix to find and replace its own
        /// earlier message.
        /// </summary>
        private const string NameBatchEdit = "Massenänderung";

        #region Properties
        /// <summary>
        /// Created in the constructor with an id built from the concrete controller's type name, so
        /// each derived controller gets its own action id.
        /// </summary>
        public PopupWindowShowAction BatchEditInPopupAction { get; private set; }

        /// <summary>
        /// Set in OnActivated; UpdateStatusMsg invokes its UpdateWindowStatusMessage so the status
        /// bar collects its messages again.
        /// </summary>
        private WindowTemplateController statusController;
        /// <summary>
        /// Full status text including the prefix, written from worker threads and read when the
        /// status bar rebuilds; null or the bare prefix shows nothing.
        /// </summary>
        private string? statusMsg;

        /// <summary>
        /// Main window form, used as the overlay owner and to marshal status updates onto the UI
        /// thread; set to null on closing or deactivation so UpdateStatusMsg stops invoking on it.
        /// </summary>
        private Form? form;
        /// <summary>
        /// Serializes the status updates that the parallel chunks issue after each chunk's objects
        /// are changed.
        /// </summary>
        private readonly object lockObj = new();
        #endregion Properties

        #region Constructors

        public BatchEditInPopupListViewControllerBase() : base()
        {
            BatchEditInPopupAction = new(this, $"{GetType().Name}.BatchEditInPopupAction", DevExpress.Persistent.Base.PredefinedCategory.View);
            BatchEditInPopupAction.ImageName = "EditQuery";
            BatchEditInPopupAction.Caption = NameBatchEdit;
            // The popup content is built anew on each opening in CustomizePopupWindowParams;
            // Execute runs only after the user accepts the popup.
            BatchEditInPopupAction.CustomizePopupWindowParams += BatchEditInPopup_CustomizePopupWindowParams;
            BatchEditInPopupAction.Execute += BatchEditInPopup_Execute;
            BatchEditInPopupAction.TargetObjectsCriteria = "False";

        }
        #endregion Constructors

        #region Methods

        #region Lifecycle Methods


        /// <inheritdoc/>
        protected override void OnActivated()
        {
            base.OnActivated();

            // Needs a Windows Forms main window; the cast throws if MainWindow is null or not a
            // WinWindow.
            form = ((WinWindow)Application.MainWindow!).Form;
            form.FormClosing += Form_FormClosing;

            // Lets this controller add its own line whenever the window rebuilds its status
            // messages.
            statusController = Frame.GetController<WindowTemplateController>();
            statusController.CustomizeWindowStatusMessages += Controller_CustomizeWindowStatusMessages;
        }

        /// <inheritdoc/>
        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }


        /// <inheritdoc/>
        protected override void OnDeactivated()
        {
            // Removes the handler added in OnActivated so a deactivated controller no longer adds
            // status lines.
            Frame.GetController<WindowTemplateController>().CustomizeWindowStatusMessages -= Controller_CustomizeWindowStatusMessages;

            // With form cleared, later UpdateStatusMsg calls skip the BeginInvoke.
            form = null;

            base.OnDeactivated();
        }


        /// <summary>
        /// Builds the popup: a StringValueBatchEditParameter whose AvailableProperties lists the
        /// columns of this list view that may be batch edited, and lookup columns carry the names
        /// of existing lookup objects as AvailableValues.
        /// </summary>
        private void BatchEditInPopup_CustomizePopupWindowParams(object sender, CustomizePopupWindowParamsEventArgs e)
        {
            // Kept off until the popup view below has been assembled and assigned.
            BatchEditInPopupAction.Enabled.SetItemValue("Enabled", false);

            // Separate object space for reading lookup names; it lives as long as the popup view
            // and is disposed in that view's Disposing handler.
            var persistentObjectSpace = Application.CreateObjectSpace(typeof(TObjectType));
            
            var objectSpace = (NonPersistentObjectSpace)e.Application.CreateObjectSpace(typeof(StringValueBatchEditParameter));
            // Registered as an additional object space of the popup's non-persistent space, so
            // persistent objects are reachable from it.
            objectSpace.AdditionalObjectSpaces.Add(persistentObjectSpace);
            objectSpace.CreateObject<StringValueBatchEditParameter>();

            // The parameter object shown in the popup is created directly, not through
            // objectSpace.
            var props = new StringValueBatchEditParameter();
            props.AvailableProperties = [];
            // Only shown columns (Index above -1) that are editable qualify, and of those only
            // string editors or one of the fifteen named lookup properties.
            View.Model.Columns.Where(c => c.Index > -1 && c.AllowEdit && (c.PropertyEditorType == typeof(StringPropertyEditor) || c.PropertyName.EqualsAny(
                nameof(TObjectModel.Index1),
                nameof(TObjectModel.Index2),
                nameof(TObjectModel.Index3),
                nameof(TObjectModel.Index4),
                nameof(TObjectModel.Index5),
                nameof(TObjectModel.Index6),
                nameof(IUserInfo.User),
                nameof(XPAddressField.AdrField1),
                nameof(XPAddressField.AdrField2),
                nameof(XPAddressField.AdrField3),
                nameof(XPAddressField.AdrField4),
                nameof(XPAddressField.AdrField5),
                nameof(XPAddressField.AdrField6),
                nameof(XPAddressField.AdrField7),
                nameof(XPAddressField.AdrField8)
                ))).ForEach(c =>
                {
                    // Name carries the property name that Execute later passes to SetMemberValue.
                    var p = new EditParameter()
                    {
                        Name = c.PropertyName,
                        Caption = c.Caption,
                    };
                    // Lookup properties get the Name of every existing lookup object as choices,
                    // User gets the DisplayName of each ApplicationUser; other columns keep
                    // AvailableValues unset.
                    switch (c.PropertyName)
                    {
                        case nameof(TObjectModel.Index1):
                            p.AvailableValues = persistentObjectSpace.GetObjects<Index1>().Select(b => b.Name).ToArray();
                            break;

                        case nameof(TObjectModel.Index2):
                            p.AvailableValues = persistentObjectSpace.GetObjects<Index2>().Select(by => by.Name).ToArray();
                            break;

                        case nameof(TObjectModel.Index3):
                            p.AvailableValues = persistentObjectSpace.GetObjects<Index3>().Select(f => f.Name).ToArray();
                            break;

                        case nameof(TObjectModel.Index4):
                            p.AvailableValues = persistentObjectSpace.GetObjects<Index4>().Select(g => g.Name).ToArray();
                            break;

                        case nameof(TObjectModel.Index5):
                            p.AvailableValues = persistentObjectSpace.GetObjects<Index5>().Select(i => i.Name).ToArray();
                            break;

                        case nameof(TObjectModel.Index6):
                            p.AvailableValues = persistentObjectSpace.GetObjects<Index6>().Select(l => l.Name).ToArray();
                            break;

                        case nameof(IUserInfo.User):
                            p.AvailableValues = persistentObjectSpace.GetObjects<ApplicationUser>().Select(m => m.DisplayName).ToArray();
                            break;

                        case nameof(XPAddressField.AdrField1):
                            p.AvailableValues = persistentObjectSpace.GetObjects<AdrField1>().Select(n => n.Name).ToArray();
                            break;

                        case nameof(XPAddressField.AdrField2):
                            p.AvailableValues = persistentObjectSpace.GetObjects<AdrField2>().Select(o => o.Name).ToArray();
                            break;

                        case nameof(XPAddressField.AdrField3):
                            p.AvailableValues = persistentObjectSpace.GetObjects<AdrField3>().Select(p => p.Name).ToArray();
                            break;

                        case nameof(XPAddressField.AdrField4):
                            p.AvailableValues = persistentObjectSpace.GetObjects<AdrField4>().Select(r => r.Name).ToArray();
                            break;

                        case nameof(XPAddressField.AdrField5):
                            p.AvailableValues = persistentObjectSpace.GetObjects<AdrField5>().Select(s => s.Name).ToArray();
                            break;

                        case nameof(XPAddressField.AdrField6):
                            p.AvailableValues = persistentObjectSpace.GetObjects<AdrField6>().Select(t => t.Name).ToArray();
                            break;

                        case nameof(XPAddressField.AdrField7):
                            p.AvailableValues = persistentObjectSpace.GetObjects<AdrField7>().Select(u => u.Name).ToArray();
                            break;

                        case nameof(XPAddressField.AdrField8):
                            p.AvailableValues = persistentObjectSpace.GetObjects<AdrField8>().Select(w => w.Name).ToArray();
                            break;
                    }

                    // A lookup column is listed only when it has at least one choice; otherwise it
                    // falls through to the string-editor rule. Plain string columns are listed
                    // unless the lower-cased name contains id, number or adress, or is an audit
                    // field: CustomerId is dropped, Phone is kept.
                    if (c.PropertyName.EqualsAny(
                        nameof(TObjectModel.Index1),
                        nameof(TObjectModel.Index2),
                        nameof(TObjectModel.Index3),
                        nameof(TObjectModel.Index4),
                        nameof(TObjectModel.Index5),
                        nameof(TObjectModel.Index6),
                        nameof(IUserInfo.User),
                        nameof(XPAddressField.AdrField1),
                        nameof(XPAddressField.AdrField2),
                        nameof(XPAddressField.AdrField3),
                        nameof(XPAddressField.AdrField4),
                        nameof(XPAddressField.AdrField5),
                        nameof(XPAddressField.AdrField6),
                        nameof(XPAddressField.AdrField7),
                        nameof(XPAddressField.AdrField8),
#pragma warning disable CS0618 // Type or member is obsolete
                        nameof(TObjectModel.Branch)
#pragma warning restore CS0618 // Type or member is obsolete
                        ) && p.AvailableValues is not null && p.AvailableValues.Any())
                        props.AvailableProperties.Add(p);
                    else if (c.PropertyEditorType == typeof(StringPropertyEditor)
                        && !c.PropertyName.ToLower().Contains("id") && !c.PropertyName.ToLower().Contains("number") && !c.PropertyName.ToLower().Contains("adress")
                        && !c.PropertyName.EqualsAny("CreatedBy", "DeletedBy", "UpdatedBy")
                       )
                        props.AvailableProperties.Add(p);
                });

            // Edit mode lets the user pick a property and type the value straight into the popup.
            var detailView = Application.CreateDetailView(objectSpace, props, false);
            detailView.ViewEditMode = ViewEditMode.Edit;

            e.View = detailView;

            // Ties the lifetime of persistentObjectSpace to the popup view; the null check keeps a
            // second Disposing from disposing it twice.
            e.View.Disposing += (object s, CancelEventArgs args) =>
            {
                if (persistentObjectSpace != null)
                {
                    persistentObjectSpace.Dispose();
                    persistentObjectSpace = null;
                }
            };

            BatchEditInPopupAction.Enabled.SetItemValue("Enabled", true);
        }

        /// <summary>
        /// Runs when the window rebuilds its status messages: every earlier batch-edit line is
        /// removed, then statusMsg is added only when it has text beyond the prefix, so the bare
        /// prefix or null adds nothing.
        /// </summary>
        private void Controller_CustomizeWindowStatusMessages(object? sender, CustomizeWindowStatusMessagesEventArgs e)
        {
            ICollection<string> col = e.StatusMessages;
            col?.RemoveWhere(x => x.StartsWith(NameBatchEdit));
            if (statusMsg?.Length > $"{NameBatchEdit}: ".Length)
                e.StatusMessages.Add(statusMsg);
        }

        /// <summary>
        /// Once the main form starts closing, status updates are no longer posted to it.
        /// </summary>
        private void Form_FormClosing(object sender, FormClosingEventArgs e)
        {
            form = null;
        }
        #endregion Lifecycle Methods


        /// <summary>
        /// Stores the message and, on the form's UI thread, asks the status controller to rebuild
        /// the status bar, which pulls statusMsg through Controller_CustomizeWindowStatusMessages.
        /// BeginInvoke is needed because callers run on worker threads; without a created handle
        /// nothing is posted.
        /// </summary>
        private void UpdateStatusMsg(string msg)
        {
            statusMsg = $"{NameBatchEdit}: {msg}";
            if (form?.IsHandleCreated ?? false)
                form?.BeginInvoke(statusController.UpdateWindowStatusMessage);
        }

        /// <summary>
        /// Applies the popup's value to every object matching the grid's active filter, not only to
        /// selected rows. As an async void handler it resumes on the UI thread after each await, so
        /// dialogs and the final refresh run there while the updates run on pool threads.
        /// </summary>
        private async void BatchEditInPopup_Execute(object sender, PopupWindowShowActionExecuteEventArgs e)
        {
            var parameter = (StringValueBatchEditParameter)e.PopupWindowViewCurrentObject;

            var gridView = (View.Editor as GridListEditor)?.GridView;
            var os = (View.ObjectSpace as XPObjectSpace);

            // counter is shared by all parallel chunks and changed only through Interlocked; count
            // is the total read from the view and used for the confirmation and progress text.
            Guid[]? ids = null;
            int counter = 0;
            int count = 0;
            // A view over the list's session reads only the Oid column of the rows matching the
            // grid filter, so count and ids come without loading whole objects.
            using (var idsView = new XPView(os!.Session, typeof(TObjectType)))
            {
                idsView.AddProperty("Oid");
                idsView.Criteria = gridView.ActiveFilterCriteria;

                await idsView.LoadAsyncEx();
                count = idsView.Count;

                // The default button is No, and answering No ends the action before anything is
                // changed.
                if ($"Möchten Sie wirklich {count} Elemente ändern?".ShowMsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                    return;

                // Blank or whitespace-only input becomes null, so the chosen property is cleared
                // on every object rather than set to whitespace.
                if (parameter.StringValue.IsEmptyOrWhiteSpace())
                    parameter.StringValue = null;

                UpdateStatusMsg($"Lese {count} IDs...");
                // Oid is cast to Guid, so TObjectType must use Guid keys; the ids are copied into
                // an array before the view is disposed.
                ids = [.. idsView.Cast<ViewRecord>().Select(id => (Guid)id[0])];
            }


            // The overlay covers the main form while the parallel update runs and is removed in
            // finally.
            var splashHandle = (Application as WinApplication).StartOverlayForm(form!);
            // Leaves two processors free: 8 processors give 6 parallel chunks, 2 or fewer give 1.
            int degreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 2);
            var opt = new ParallelOptions() { MaxDegreeOfParallelism = degreeOfParallelism };

            try
            {
            // Parallel.ForEach runs inside Task.Run so the UI thread is free while waiting. Each
            // chunk holds up to 100 ids; 250 ids give chunks of 100, 100 and 50.
            await Task.Run(() => Parallel.ForEach(ids.Chunk(100), opt, id =>
            {
                // Each chunk gets its own object space so no session is shared across threads;
                // objects and lookup values must both come from this one space.
                using var os = Application.CreateObjectSpace(typeof(TObjectType)) as XPObjectSpace;

                // The ids are joined with "},{" and wrapped in braces, so ids a and b give
                // {a},{b}, the brace form the criteria parser reads as Guid literals.
                var i = $"{{{id.ConcatWith("},{")}}}";


                foreach (TObjectType o in os!.GetObjects<TObjectType>(DevExpress.Data.Filtering.CriteriaOperator.Parse($"Oid in ({i})")))
                {
                    // Counted when the object is reached, before its chunk commits, so the
                    // progress text includes objects whose chunk may still fail to save.
                    Interlocked.Add(ref counter, 1);

                    object value = parameter.StringValue;

                    if (value is not null)
                    {
                        // Lookup properties turn the text into the lookup object of that name from
                        // this chunk's object space; First throws if no such name exists, and that
                        // error reaches the outer catch like a commit failure. Other properties
                        // receive the string itself.
                        if (parameter.Property.Name == nameof(TObjectModel.Index1))
                            value = os.GetObjects<Index1>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(TObjectModel.Index2))
                            value = os.GetObjects<Index2>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(TObjectModel.Index3))
                            value = os.GetObjects<Index3>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(TObjectModel.Index4))
                            value = os.GetObjects<Index4>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(TObjectModel.Index5))
                            value = os.GetObjects<Index5>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(TObjectModel.Index6))
                            value = os.GetObjects<Index6>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(TObjectModel.User))
                            value = os.GetObjects<ApplicationUser>().First(x => x.DisplayName == value.ToString());
                        if (parameter.Property.Name == nameof(XPAddressField.AdrField1))
                            value = os.GetObjects<AdrField1>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(XPAddressField.AdrField2))
                            value = os.GetObjects<AdrField2>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(XPAddressField.AdrField3))
                            value = os.GetObjects<AdrField3>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(XPAddressField.AdrField4))
                            value = os.GetObjects<AdrField4>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(XPAddressField.AdrField5))
                            value = os.GetObjects<AdrField5>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(XPAddressField.AdrField6))
                            value = os.GetObjects<AdrField6>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(XPAddressField.AdrField7))
                            value = os.GetObjects<AdrField7>().First(x => x.Name == value.ToString());
                        if (parameter.Property.Name == nameof(XPAddressField.AdrField8))
                            value = os.GetObjects<AdrField8>().First(x => x.Name == value.ToString());
                    }

                    // Assigns by the property name chosen in the popup; value is null when the
                    // input was blank.
                    o.SetMemberValue(parameter.Property.Name, value);
                }
                // Reports progress once per chunk, after its objects are set but before its
                // commit.
                lock (lockObj)
                    UpdateStatusMsg($"Elemente geändert: {counter} von {count}");

                // Each chunk commits on its own, so chunks already committed stay saved when a
                // later chunk fails.
                try
                {
                    os.CommitChanges();
                }
                catch (Exception ex)
                {
                    // The error is recorded under the action's name and rethrown as
                    // UserFriendlyException; Parallel.ForEach gathers it into an
                    // AggregateException for the outer catch.
                    ex.Save(NameBatchEdit);
                    throw new UserFriendlyException(ex);
                }
            }));
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the AggregateException so the innermost exception's
                // message is shown.
                ex.GetBaseException().Message.ShowMsgBox(MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            finally
            {
                (Application as WinApplication).StopOverlayForm(splashHandle);
            }
            // Reloads the list after success or failure so it shows the committed values.
            Frame.GetController<RefreshController>()?.RefreshAction?.DoExecute();

            // Cleared after the run; the status bar drops the old line the next time it rebuilds
            // its messages.
            statusMsg = null;
        }

        #endregion Methods
    }
}
