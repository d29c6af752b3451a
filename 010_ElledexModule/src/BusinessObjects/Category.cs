using DevExpress.Xpo;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using System.ComponentModel;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Editors;
using System.Collections.Generic;
using Elledex.Xpo.Persistent;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.Data.Filtering;


namespace Elledex.Module.BusinessObjects
{
    /// <summary>
    /// Stores a named, coloured category that can be linked to many contacts and many tasks. Each
    /// many-to-many relation goes through an explicit link object held in a hidden collection.
    /// ManyToManyAlias then exposes the far side of each relation as a plain list of contacts or
    /// tasks. The list view edits categories inline with a new-item row at the top, and no
    /// creatable-item entry is offered for them.
    /// </summary>
    [DefaultClassOptions]
    [DefaultProperty("Name")]
    [ImageName("Categorize")]
    [XafDisplayName("Kategorie")]
    [DefaultListViewOptions(MasterDetailMode.ListViewOnly, true, NewItemRowPosition.Top), CreatableItem(false)]
    public class Category : ElledexBaseObjectGuid
    {
        public Category(Session session) : base(session) { }

        /// <summary>
        /// Sets no defaults of its own; it only runs the base initialisation.
        /// </summary>
        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }
        System.Drawing.Color _Color;
        string _Name;
        [Size(100)]
        public string Name
        {
            get { return _Name; }
            set { SetPropertyValue(nameof(Name), ref _Name, value); }
        }
        /// <summary>
        /// The converter stores the colour in the database as an integer.
        /// </summary>
        [XafDisplayName("Farbe"), ValueConverter(typeof(DomainComponents.Common.ColorToIntConverter))]
        public System.Drawing.Color Color
        {
            get { return _Color; }
            set { SetPropertyValue(nameof(Color), ref _Color, value); }
        }

        /// <summary>
        /// The association name must match CategoryToContactLink.ASS_CategoryToContactLinks
        /// exactly, or XPO cannot pair the two ends.
        /// </summary>
        [Association("Category-ContactLinks"), Browsable(false)]
        public IList<CategoryToContactLink> CategoryToContactLinks
        {
            get { return GetList<CategoryToContactLink>(nameof(CategoryToContactLinks)); }
        }



        /// <summary>
        /// Contacts are read through CategoryToContactLinks and each link's Contact.
        /// </summary>
        [XafDisplayName("Kontakte"), ManyToManyAlias(nameof(CategoryToContactLinks), nameof(CategoryToContactLink.Contact))]
        public IList<Contact> Contacts
        {
            get { return GetList<Contact>(nameof(Contacts)); }
        }

        [Association("Category-TaskLinks"), Browsable(false)]
        public IList<CategoryToTaskLink> CategoryToTaskLinks
        {
            get { return GetList<CategoryToTaskLink>(nameof(CategoryToTaskLinks)); }
        }
        /// <summary>
        /// Tasks are read through CategoryToTaskLinks and each link's Task.
        /// </summary>
        [XafDisplayName("Vorgänge"), ManyToManyAlias(nameof(CategoryToTaskLinks), nameof(CategoryToTaskLink.Task))]
        public IList<Task> Tasks
        {
            get { return GetList<Task>(nameof(Tasks)); }
        }

        /// <summary>
        /// Returns Name as it is, so a category without a name shows as null.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
