/*
 * Adds a "Historie" toolbar action to detail views of audited business objects, and on click opens
 * a popup list of the audit entries recorded for the shown object. Whether the action is available
 * is checked each time the view is activated. Running it works in a separate object space: the
 * current object is reloaded there, its audit trail is loaded into that space's session, and a
 * filtered collection source is then handed to a new list view.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model.NodeGenerators;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Utils;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.Base;
using DevExpress.Data.Filtering;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using Elledex.Xpo.Persistent;
using System;
using Microsoft.Data.SqlClient;

namespace Elledex.Module.Controllers
{
    public class HistoryBaseController<TObjectType> : BusinessObjectDetailViewController<TObjectType>
         where TObjectType : ElledexBaseObjectGuid
    {
        private SimpleAction ShowHistorie;
        public HistoryBaseController()
            : base()
        {
            // The id is built from the runtime type name, so each derived controller registers its
            // own action id. Independent lets the action run without any selection, because it
            // works on the view's current object.
            ShowHistorie = new SimpleAction(this, this.GetType().Name + ".ShowHistorie", DevExpress.Persistent.Base.PredefinedCategory.View)
            {
                Caption = "Historie",
                ToolTip = "Historie anzeigen",
                ImageName = "BO_Audit_ChangeHistory",
                SelectionDependencyType = SelectionDependencyType.Independent,
            }
            ;
            ShowHistorie.Execute += ShowHistorie_Execute;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            var security = this.Application.GetSecurityStrategy();
            // Active is keyed by reason, so a false "NoAccess" entry hides the action. It stays
            // hidden unless a security strategy exists and the user may write both audit item and
            // weak reference objects.
            ShowHistorie.Active["NoAccess"] = security != null && security.CanWrite<AuditDataItemPersistent>(ObjectSpace) && security?.CanWrite<AuditedObjectWeakReference>(ObjectSpace) == true;
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        private void ShowHistorie_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            var os = this.Application.CreateObjectSpace();
            var currentObj = os.GetObject<TObjectType>(CurrentObject);
            // Null when the current object cannot be found in the new space. In that case the
            // unused space is disposed and no view is shown.
            if (currentObj == null)
            {
                os.Dispose();
                return;
            }
            var session = ((XPObjectSpace)os).Session;
            AuditedObjectWeakReference.GetAuditTrail(session, currentObj);

            var auditDataItemPersistentListViewId = ModelNodeIdHelper.GetListViewId(typeof(AuditDataItemPersistent));
            var auditDataItemPersistentCollectionSource = this.Application.CreateCollectionSource(os, typeof(AuditDataItemPersistent), auditDataItemPersistentListViewId);
            // The criterion named "Oid" keeps only entries whose audited object's GuidId equals
            // the current object's Oid.
            auditDataItemPersistentCollectionSource.Criteria.Add("Oid", CriteriaOperator.FromLambda<AuditDataItemPersistent>(y => (Guid?)y.AuditedObject.GuidId == currentObj.Oid));
            e.ShowViewParameters.Context = TemplateContext.PopupWindow;
            // os is passed on through the collection source to this list view rather than disposed
            // here.
            e.ShowViewParameters.CreatedView = this.Application.CreateListView(auditDataItemPersistentListViewId, auditDataItemPersistentCollectionSource, false);
        }
    }
}
