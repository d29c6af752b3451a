/*
 * Links one category to one contact as a row of its own, forming one half of the category–contact
 * many-to-many relation. Each reference takes part in a named association, and the other end of
 * that association is a collection on Category or Contact.
 */
using System.ComponentModel;
using DevExpress.Xpo;
using DevExpress.ExpressApp.DC;
using DevExpress.Data.Filtering;
using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects
{
    /// <summary>
    /// Deleting a link removes its row at once instead of leaving a soft-deleted row behind.
    /// </summary>
    [DeferredDeletion(false)]
    [XafDisplayName("Kategorie Zuordnung Kontakt")]
    public class CategoryToContactLink: ElledexBaseObjectGuid
    {
        /// <summary>
        /// This string must equal the Association name on Category.CategoryToContactLinks, and the
        /// Contact-side name must equal the association declared on Contact.
        /// </summary>
        public const string ASS_CategoryToContactLinks = "Category-ContactLinks";
        public const string ASS_ContactToCategoryLinks = "Contact-CategoryLinks";

        public CategoryToContactLink(Session session) : base(session) { }

        Contact _contact;
        Category _category;

        [XafDisplayName("Kategorie"), Association(ASS_CategoryToContactLinks)]
        public Category Category
        {
            get { return _category; }
            set { SetPropertyValue<Category>(nameof(Category), ref _category, value); }
        }

        [XafDisplayName("Kontakt"), Association(ASS_ContactToCategoryLinks)]
        public Contact Contact
        {
            get { return _contact; }
            set { SetPropertyValue<Contact>(nameof(Contact), ref _contact, value); }
        }

    }
}
