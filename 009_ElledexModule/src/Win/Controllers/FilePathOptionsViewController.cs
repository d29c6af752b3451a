using System.ComponentModel;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Controllers
{
    /// <summary>
    /// File path options dialog: while the user has not given the file a name of its own, the file
    /// name follows the document subject (both start as the source file's name).
    /// </summary>
    public class FilePathOptionsViewController : ObjectViewController<DetailView, FilePathOptions>
    {
        private FilePathOptions? options;
        private string? lastSubject;

        protected override void OnActivated()
        {
            base.OnActivated();
            View.CurrentObjectChanged += View_CurrentObjectChanged;
            Subscribe();
        }

        protected override void OnDeactivated()
        {
            View.CurrentObjectChanged -= View_CurrentObjectChanged;
            Unsubscribe();
            base.OnDeactivated();
        }

        private void View_CurrentObjectChanged(object? sender, System.EventArgs e)
        {
            Unsubscribe();
            Subscribe();
        }

        private void Subscribe()
        {
            options = ViewCurrentObject;
            lastSubject = options?.DocumentSubject;
            if (options != null)
                options.PropertyChanged += Options_PropertyChanged;
        }

        private void Unsubscribe()
        {
            if (options != null)
                options.PropertyChanged -= Options_PropertyChanged;
            options = null;
        }

        private void Options_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (options == null || e.PropertyName != nameof(FilePathOptions.DocumentSubject))
                return;
            var subject = options.DocumentSubject;
            // A file name that still equals the previous subject was not chosen by the user.
            if (options.FileName.IsEmptyOrWhiteSpace() || options.FileName == lastSubject)
                options.FileName = subject.ReplaceInvalidFileNameChars();
            lastSubject = subject;
        }
    }
}
