/*
 * Provides a "Klonen" action for list views. With exactly one object selected, it copies that
 * object into a fresh object space, lets the derived class adjust the copy through
 * ModifyClonedObject, and opens the copy in a detail view. Nothing is committed here; the copy
 * lives in the new object space that the detail view is built on. Errors in either the clone step
 * or the view step go to ShowAndThrowUserFriendlyException with an empty message and true.
 */
using System;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;

using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;

using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Layout;
using DevExpress.ExpressApp.Model;
using Elledex.Xpo.Persistent;
using Elledex.Module.BusinessObjects;
using Microsoft.Data.SqlClient;
using Elledex.Extensions;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers
{
    public abstract class ListViewCloneControllerBase<TObjectType> : BusinessObjectListViewController<TObjectType>
        where TObjectType : class
    {
        public SimpleAction CloneObject;
        /// <summary>
        /// Called on each fresh copy before its detail view is created, so overrides can change
        /// values that must differ from the source.
        /// </summary>
        protected abstract void ModifyClonedObject(object clonedObject);

        public ListViewCloneControllerBase()
        {
            CloneObject = new SimpleAction(this, GetType().Name + ".CloneObject", PredefinedCategory.Edit)
            {
                Caption = "Klonen",
                ImageName = "Action_CloneMerge_Clone_Object",
                SelectionDependencyType = SelectionDependencyType.RequireSingleObject,
            };
            CloneObject.Execute += CloneObject_Execute;
        }

        protected override void OnActivated()
        {
            base.OnActivated();
        }

        protected override void OnViewControlsCreated()
        {
            base.OnViewControlsCreated();
        }

        protected override void OnDeactivated()
        {
            base.OnDeactivated();
        }

        void CloneObject_Execute(object sender, SimpleActionExecuteEventArgs e)
        {
            try
            {
                // The object space is created for the PermissionPolicyRole type, and both the
                // clone and the detail view use it.
                var os = this.Application.CreateObjectSpace(typeof(PermissionPolicyRole));
                var newObj = CloneCurrentObject(os, View.CurrentObject);

                e.ShowViewParameters.CreatedView = this.Application.CreateDetailView(os, newObj);
            }
            catch (Exception exception)
            {
                exception.ShowAndThrowUserFriendlyException("", true);
            }
        }

        object CloneCurrentObject(IObjectSpace os, object sourceObject)
        {
            try
            {
                // os.GetObject loads the source into the new space, so the copy is made next to it
                // as an object of the source's runtime type.
                var clonedObject = new DevExpress.Persistent.Base.Cloner().CloneTo(os.GetObject(sourceObject), sourceObject.GetType());
                ModifyClonedObject(clonedObject);

                return clonedObject;
            }
            catch (Exception exception)
            {
                exception.ShowAndThrowUserFriendlyException("", true);
            }

            // Reached only if the extension returns instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Immutable set of five display texts, compared by value like any record.
    /// </summary>
    public sealed record BranchMoveTexts(string MoveItemCaption, string ActionToolTip, string MoveItemToolTip, string MessageCaption, string CloseMessage);
}
