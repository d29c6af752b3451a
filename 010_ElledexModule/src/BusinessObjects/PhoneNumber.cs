/*
 * Stores one phone number of a Contact together with its type, linked through the
 * "Contact-PhoneNumbers" association. The Contact setter remembers the previous contact. On
 * saving, both the current and the previous contact are told to refresh their updated properties,
 * except while an import is active. The normalized form of the number is available both as a
 * static helper and as a query alias.
 */
using DevExpress.Xpo;
using Elledex.Xpo.Persistent;
using System;
using System.ComponentModel;
using DisplayNameAttribute = System.ComponentModel.DisplayNameAttribute;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.ExpressApp;
using Elledex.Module.BusinessObjects.BaseObjects;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Model;

namespace Elledex.Module.BusinessObjects
{
    [DisplayName("Nummer")]
    [ImageName("BO_Phone")]
    public class PhoneNumber: ElledexBaseObjectGuid
    {
        Contact _contact;
        /// <summary>
        /// Holds only the contact assigned before the latest Contact assignment, and only in
        /// memory, so after two reassignments before saving, the first contact is no longer
        /// tracked.
        /// </summary>
        Contact _oldContact;
        PhoneType _phoneType;
        String _number;

        public PhoneNumber(Session session) : base(session) { }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }

        protected override void OnSaving()
        {
            // During an import the contact updates are skipped, and only the base save logic runs.
            if (CUBaseObject.IsImportActive)
            {
                base.OnSaving();
                return;
            }

            Contact?.SetUpdatedProperties();
            // Refreshing the previous contact as well keeps both contacts up to date when a number
            // moves from one to the other.
            _oldContact?.SetUpdatedProperties();
            base.OnSaving();
        }

        [DisplayName("Typ")]
        public PhoneType PhoneType
        {
            get { return _phoneType; }
            set { SetPropertyValue(nameof(PhoneType), ref _phoneType, value); }
        }


        [RuleRequiredField(DefaultContexts.Save)]
        [Size(40)]
        [DisplayName("Nummer")]
        public String Number
        {
            get { return _number; }
            set { SetPropertyValue(nameof(Number), ref _number, value); }
        }

        /// <summary>
        /// Returns null for null or whitespace input. The replacements run in the same order as the
        /// PureNumber alias; for example, "+41 44-1" becomes "0041441".
        /// </summary>
        public static string ToPureNumber(string n)
        {
            if (string.IsNullOrWhiteSpace(n))
                return null;

            return n.Replace(")", "")
                .Replace("(", "")
                .Replace("+", "00")
                .Replace("-", "")
                .Replace(" ", "");
        }

        [Browsable(false)]
        [PersistentAlias("Replace(Replace(Replace(Replace(Replace(Number, ')', ''), '(', ''), '+', '00'), '-', ''), ' ', '')")]
        public string PureNumber
        {
            get => EvaluateAlias(nameof(PureNumber)) as string;
        }

        [DisplayName("Kontakt")]
        [Association("Contact-PhoneNumbers")]
        public Contact Contact
        {
            get { return _contact; }
            // The old value must be captured before SetPropertyValue overwrites _contact.
            set { _oldContact = _contact; SetPropertyValue(nameof(Contact), ref _contact, value); }
        }


    }
}
