/*
 * A non-persistent list row for an email attachment, holding its attachment type and the TaskEntry
 * it belongs to. It is shown in a list-only view with a find panel and an auto-filter row, and
 * without new-item creation. It raises change notifications by hand, leaves the IXafEntityObject
 * hooks empty, and keeps the object space that XAF assigns.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Elledex.Module.BusinessObjects;

[DomainComponent, CreatableItem(false)]
[XafDisplayName("E-Mail Anhang")]
[DefaultListViewOptions(MasterDetailMode.ListViewOnly, true, NewItemRowPosition.None)]
[ListViewFindPanel(true)]
[ListViewAutoFilterRow(true)]
public class EmailAttachment : INotifyPropertyChanged, IObjectSpaceLink, IXafEntityObject
{
    private EmailAttachmentTyp _attTyp;
    private TaskEntry? _entry;
    private IObjectSpace? _objectSpace;

    public EmailAttachment() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this without
    /// arguments.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    [XafDisplayName("Anhang")] 
    public EmailAttachmentTyp AttTyp
    {
        get => _attTyp;
        set
        {
            // Unchanged values raise no event. Entry below is compared by reference rather than by
            // Equals.
            if (_attTyp == value) return;
            _attTyp = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Entry cannot be edited in the UI, so it is assigned only from code.
    /// </summary>
    [ReadOnly(true)]
    public TaskEntry? Entry
    {
        get => _entry;
        set
        {
            if (ReferenceEquals(_entry, value)) return;
            _entry = value;
            OnPropertyChanged();
        }
    }

    void IXafEntityObject.OnCreated() { }

    void IXafEntityObject.OnLoaded() { }

    void IXafEntityObject.OnSaving() { }

    IObjectSpace IObjectSpaceLink.ObjectSpace
    {
        get => _objectSpace!;
        set => _objectSpace = value;
    }
}
