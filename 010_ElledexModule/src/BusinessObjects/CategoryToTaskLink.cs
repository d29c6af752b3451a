/*
 * Links one category to one task as a row of its own, forming one half of the category–task
 * many-to-many relation. Each reference belongs to a named association whose other end is a
 * collection on Category or Task.
 */
using System.ComponentModel;
using DevExpress.Xpo;
using DevExpress.ExpressApp.DC;
using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects
{
    /// <summary>
    /// Deleting a link removes its row at once instead of leaving a soft-deleted row behind.
    /// </summary>
    [DeferredDeletion(false)]
    [XafDisplayName("Kategorie Zuordnung Vorgang")]
    public class CategoryToTaskLink: ElledexBaseObjectGuid
    {
        /// <summary>
        /// These names must equal the Association names used on Category.CategoryToTaskLinks and on
        /// the Task side.
        /// </summary>
        public const string ASS_CategoryToTaskLinks = "Category-TaskLinks";
        public const string ASS_TaskToCategoryLinks = "Task-CategoryLinks";

        public CategoryToTaskLink(Session session) : base(session) {}

        Task _task;
        Category _category;
        
        [XafDisplayName("Kategorie"), Association(ASS_CategoryToTaskLinks)]
        public Category Category {
            get { return _category; }
            set { SetPropertyValue<Category>(nameof(Category), ref _category, value); }
        }

        [XafDisplayName("Vorgang"), Association(ASS_TaskToCategoryLinks)]
        public Task Task {
            get { return _task; }
            set { SetPropertyValue<Task>(nameof(Task), ref _task, value); }
        }
    }
}
