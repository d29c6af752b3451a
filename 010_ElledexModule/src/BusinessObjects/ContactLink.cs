/*
 * Stores a named relation from one contact (Parent) to another (Contact), with a flag for passing
 * the relation on to task contacts. Parent is one end of the Contact-ContactLink association, and
 * Contact is required on save. Each setter remembers the previous value before assigning. On save,
 * both the current and the previous parent are marked as updated, except while an import is
 * running.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.BaseObjects;
using Elledex.Xpo.Persistent;

namespace Elledex.Module.BusinessObjects;

[System.ComponentModel.DisplayName("Beziehungen")]
[ImageName("Link")]
[VisibleInDashboards]
public class ContactLink : ElledexBaseObjectGuid
{
    /// <summary>
    /// XPO pairs the two ends of an association by this name, so it must match on both sides.
    /// </summary>
    public const string ASS_ContactContactLink = "Contact-ContactLink";

    private bool _passToTaskContacts;
    private Contact? _contact;
    private Contact? _oldContact;
    private Contact? _parent;
    private Contact? _oldParent;
    private string? _relationName;

    public ContactLink(Session session) : base(session) { }

    public override void AfterConstruction()
    {
        base.AfterConstruction();
    }

    protected override void OnSaving()
    {
        // While an import is active, neither parent is marked as updated and only the base save
        // runs.
        if (CUBaseObject.IsImportActive)
        {
            base.OnSaving();
            return;
        }

        Parent?.SetUpdatedProperties();
        // Marking the previous parent as well means moving a link from contact A to contact B
        // flags both A and B. _oldParent holds the value before the last assignment, so the
        // sequence A, B, C leaves it at B.
        _oldParent?.SetUpdatedProperties();
        base.OnSaving();
    }

    [Association(ASS_ContactContactLink)]
    public Contact? Parent
    {
        get => _parent;
        set
        {
            // This is captured before SetPropertyValue overwrites _parent.
            _oldParent = _parent;
            SetPropertyValue(nameof(Parent), ref _parent, value);
        }
    }

    /// <summary>
    /// The save rule rejects a link without a target contact, and the lookup lists all contacts.
    /// </summary>
    [RuleRequiredField(DefaultContexts.Save)]
    [XafDisplayName("Kontakt")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Contact? Contact
    {
        get => _contact;
        set
        {
            _oldContact = _contact;
            SetPropertyValue(nameof(Contact), ref _contact, value);
        }
    }

    [XafDisplayName("Beziehung")]
    [Size(100)]
    public string? RelationName
    {
        get => _relationName;
        set => SetPropertyValue(nameof(RelationName), ref _relationName, value);
    }

    [XafDisplayName("An Vorgang übergeben")]
    public bool PassToTaskContacts
    {
        get => _passToTaskContacts;
        set => SetPropertyValue(nameof(PassToTaskContacts), ref _passToTaskContacts, value);
    }
}
