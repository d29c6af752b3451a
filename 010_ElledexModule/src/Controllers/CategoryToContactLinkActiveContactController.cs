/*
 * While the CategoryToContactLink list view is active, a named criterion hides links whose Contact
 * has a non-null GCRecord, that is, a contact marked as deleted. The criterion is removed again on
 * deactivation.
 */
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects;
using DevExpress.Data.Filtering;

namespace Elledex.Module.Controllers
{
    /// <summary>
    /// Blendet Kategorie-Verknüpfungen aus, deren Kontakt gelöscht ist.
    /// </summary>
    public class CategoryToContactLinkActiveContactController : ViewController<ListView>
    {
        /// <summary>
        /// Public so other code can find or replace this criterion in the collection's criteria
        /// dictionary.
        /// </summary>
        public const string CriteriaKey = "CategoryToContactLink_ActiveContact";

        public CategoryToContactLinkActiveContactController()
            : base()
        {
            TargetObjectType = typeof(CategoryToContactLink);
            // Limited to this one list view id, together with the object type.
            TargetViewId = "CategoryToContactLink_ListView";
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            // Set by key, so activating again replaces the criterion instead of adding a second
            // copy.
            View.CollectionSource.Criteria[CriteriaKey] = CriteriaOperator.Parse($"[{nameof(CategoryToContactLink.Contact)}.GCRecord] Is Null");
        }

        protected override void OnDeactivated()
        {
            View.CollectionSource.Criteria.Remove(CriteriaKey);
            base.OnDeactivated();
        }
    }
}
