/*
 * When a contact with a company name is saved, offers to copy its changed company data to the
 * other contacts with the same company name. The Committing handler runs the action whenever it is
 * available, so the same logic serves the button and every save. The action compares old and
 * current values on the contact and asks a Yes/No question per change. It writes accepted values
 * to the other contacts through a separate object space, which it commits after each accepted
 * change. The company name comes first, because the other contacts are found by name, then the
 * business address as a whole, then the eight generic address fields.
 */
using DevExpress.Data.Filtering;
using DevExpress.Xpo.Metadata;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using System.ComponentModel;
using System;
using System.Windows.Forms;
using DevExpress.ExpressApp.SystemModule;
using System.Linq;
using Elledex.Xpo.Persistent;
using DevExpress.Xpo;
using DevExpress.ExpressApp.Win.Editors;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.ExpressApp.ReportsV2;

namespace Elledex.Module.Controllers;

public class ContactSaveCompanyPropertiesController : BusinessObjectDetailViewController<Contact>
{
    /// <summary>
    /// Action behind the toolbar entry and behind the automatic run before each save.
    /// </summary>
    private SimpleAction ChangeCompanyProerties;

    public ContactSaveCompanyPropertiesController() : base()
    {
        ChangeCompanyProerties = new SimpleAction(this, this.GetActionID(nameof(ChangeCompanyProerties)), "Kontakt") { Caption = "Firmen-Eigenschaften ändern" };
        ChangeCompanyProerties.Execute += ChangeCompanyProerties_Execute;
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        ObjectSpace.Committing += ObjectSpace_Committing;
    }

    protected override void OnDeactivated()
    {
        ObjectSpace.Committing -= ObjectSpace_Committing;
        base.OnDeactivated();
    }

    private void ObjectSpace_Committing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Going through DoExecute ties the automatic run to the action's availability; an
        // unavailable action is skipped.
        if (ChangeCompanyProerties.Available)
        {
            ChangeCompanyProerties.DoExecute();
        }
    }

    private void ChangeCompanyProerties_Execute(object sender, SimpleActionExecuteEventArgs e)
    {
        try
        {
            // Contacts without a company name, or not marked as to be saved, are left alone.
            if (CurrentObject.CompanyName.IsEmptyOrWhiteSpace() || !CurrentObject.IsObjectToSave)
            {
                return;
            }

            // Separate object space, so the other contacts are loaded, changed and committed
            // independently of the view's own object space.
            using var os = Application.CreateObjectSpace<Contact>();
            var modelClass = Application.Model.BOModel.GetClass(CurrentObject.GetType());

            // Takes the company name as it was before the edit, so the other contacts are still
            // found by their old name after a rename; falls back to the current name when no old
            // value is returned.
            var companyName = CurrentObject.ClassInfo.GetMember("CompanyName")?.GetOldValue(CurrentObject) as string ?? CurrentObject.CompanyName;
            // Stops when no other contact shares that name, so a company with a single contact
            // gets no questions.
            if (CurrentObject.CompanyName.IsNotEmptyOrWhiteSpace() && os.GetObjectsQuery<Contact>().Count(c => c.CompanyName == companyName && c.Oid != CurrentObject.Oid) == 0)
            {
                return;
            }

            // Helper for one property: it asks only when an old value exists and compares unequal
            // to the current one. On Yes, it writes the current value to every other contact with
            // the matching name and commits.
            void change(string propName)
            {
                var mi = CurrentObject.ClassInfo.GetMember(propName);
                var mc = modelClass.FindMember(propName);
                var msg = $"'{mc?.Caption ?? mi.DisplayName.IfEmptyOrWhiteSpace(mi.Name)}' in anderen Firmen-Kontakten aktualisieren / überschreiben?";

                var oldValue = mi?.GetOldValue(CurrentObject);
                var newValue = mi?.GetValue(CurrentObject);
                if (oldValue != null && oldValue != newValue
                    && msg.ShowMsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // The value goes through os.GetObject, so a referenced persistent object
                    // belongs to the separate object space before it is assigned.
                    os.GetObjectsQuery<Contact>().Where(c => c.CompanyName == companyName && c.Oid != CurrentObject.Oid).ForEach(c => c.SetMemberValue(propName, os.GetObject(mi?.GetValue(CurrentObject))));
                    os.CommitChanges();
                    // After an accepted rename, the local name becomes the new one, so later field
                    // changes find the renamed contacts.
                    if (propName == nameof(Contact.CompanyName))
                    {
                        companyName = CurrentObject.CompanyName;
                    }
                }
            }

            // company name
            if (CurrentObject.CompanyName != companyName)
            {
                change(nameof(Contact.CompanyName));
            }

            // business address
            var msg = $"'Adresse (geschäftlich)' in anderen Firmen-Kontakten aktualisieren / überschreiben?";

            // The address step is skipped for new or deleted contacts.
            if (CurrentObject.BusinessAddress != null && !CurrentObject.IsNewObject && !CurrentObject.IsDeleted)
            {
                var classInfo = CurrentObject.BusinessAddress.ClassInfo;
                // Pairs every writable persistent member of the address with its value, leaving
                // out the key, GCRecord and OptimisticLockField. The query is not materialized, so
                // values are read when they are copied.
                var props = classInfo.Members.Where(m => m.IsPersistent && !m.IsKey && !m.IsReadOnly && m.Name.EqualsNone("GCRecord", "OptimisticLockField")).Select(m => (Name: m.Name, Value: m.GetValue(CurrentObject.BusinessAddress)));
                if (classInfo.HasModifications(CurrentObject.BusinessAddress) && msg.ShowMsgBox(MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // Other contacts are matched here by the contact's current company name.
                    os.GetObjectsQuery<Contact>().Where(c => c.CompanyName == CurrentObject.CompanyName && c.Oid != CurrentObject.Oid).ForEach(c =>
                    {
                        // A contact without a business address gets a new Address in the separate
                        // object space before the values are copied.
                        if (c.BusinessAddress.IsNull())
                        {
                            c.BusinessAddress = os.CreateObject<Address>();
                        }
                        // Persistent values are moved into the separate object space with
                        // GetObject; plain values are copied as they are.
                        props.ForEach(x => c.BusinessAddress.SetMemberValue(x.Name, x.Value is PersistentBase ? os.GetObject(x.Value) : x.Value));
                    });
                    os.CommitChanges();
                }
            }

            // address fields
            change("AdrField1");
            // Each generic address field goes through the same helper, so each changed field gets
            // its own question.
            change("AdrField2");
            change("AdrField3");
            change("AdrField4");
            change("AdrField5");
            change("AdrField6");
            change("AdrField7");
            change("AdrField8");
        }
        catch (Exception ex)
        {
            // Any exception above goes to ShowAndThrowUserFriendlyException with a message asking
            // the user to adjust the other company contacts manually.
            ex.ShowAndThrowUserFriendlyException("Weitere Firmenkontakte konnten nicht angepasst werden! Bitte passen Sie diese manuell an.");
        }
    }
}
