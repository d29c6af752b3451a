/*
 * While the CategoryToTaskLink list view is active, a named criterion hides links whose Task has a
 * non-null GCRecord, that is, a task marked as deleted. The criterion is removed again on
 * deactivation.
 */
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using DevExpress.Data.Filtering;

namespace Elledex.Module.Controllers
{
    /// <summary>
    /// Blendet Kategorie-Verknüpfungen aus, deren Vorgang gelöscht ist.
    /// </summary>
    public class CategoryToTaskLinkActiveTaskController : ViewController<ListView>
    {
        /// <summary>
        /// Public so other code can find or replace this criterion in the collection's criteria
        /// dictionary.
        /// </summary>
        public const string CriteriaKey = "CategoryToTaskLink_ActiveTask";

        public CategoryToTaskLinkActiveTaskController()
            : base()
        {
            TargetObjectType = typeof(CategoryToTaskLink);
            // Limited to this one list view id, together with the object type.
            TargetViewId = "CategoryToTaskLink_ListView";
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Set by key, so activating again replaces the criterion instead of adding a second
            // copy.
            View.CollectionSource.Criteria[CriteriaKey] = CriteriaOperator.Parse($"[{nameof(CategoryToTaskLink.Task)}.GCRecord] Is Null");
        }

        protected override void OnDeactivated()
        {
            View.CollectionSource.Criteria.Remove(CriteriaKey);
            base.OnDeactivated();
        }
    }
}
