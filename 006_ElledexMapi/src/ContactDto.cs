namespace Elledex.Mapi
{
    /// <summary>
    /// Transfer object for a contact between Elledex and Outlook. The property names are those of
    /// Outlook's ContactItem, so values can be copied by name (see the export to Outlook).
    /// </summary>
    public sealed class ContactDto
    {
        public DateTime? Birthday { get; set; }

        public string Business2TelephoneNumber { get; set; }

        public string BusinessAddressCity { get; set; }

        public string BusinessAddressCountry { get; set; }

        public string BusinessAddressPostalCode { get; set; }

        public string BusinessAddressState { get; set; }

        public string BusinessAddressStreet { get; set; }

        public string BusinessFaxNumber { get; set; }

        public string BusinessTelephoneNumber { get; set; }

        /// <summary>Outlook categories, separated by ";".</summary>
        public string Categories { get; set; }

        public string CompanyMainTelephoneNumber { get; set; }

        public string CompanyName { get; set; }

        public string CustomerID { get; set; }

        public string Department { get; set; }

        /// <summary>Oid of the Elledex contact (stored in Outlook so that exported contacts are found again).</summary>
        public string ElledexOid { get; set; }

        public string Email1Address { get; set; }

        public string Email2Address { get; set; }

        public string Email3Address { get; set; }

        public string FileAs { get; set; }

        public string FirstName { get; set; }

        public string Home2TelephoneNumber { get; set; }

        public string HomeAddressCity { get; set; }

        public string HomeAddressCountry { get; set; }

        public string HomeAddressPostalCode { get; set; }

        public string HomeAddressState { get; set; }

        public string HomeAddressStreet { get; set; }

        public string HomeFaxNumber { get; set; }

        public string HomeTelephoneNumber { get; set; }

        /// <summary>Notes of the contact.</summary>
        public string HtmlBody { get; set; }

        public string JobTitle { get; set; }

        public DateTime LastModificationTime { get; set; }

        public string LastName { get; set; }

        public string MiddleName { get; set; }

        public string MobileTelephoneNumber { get; set; }

        /// <summary>Elledex' readable contact id.</summary>
        public string OIContactID { get; set; }

        public string OfficeLocation { get; set; }

        public string OtherAddressCity { get; set; }

        public string OtherAddressCountry { get; set; }

        public string OtherAddressPostalCode { get; set; }

        public string OtherAddressState { get; set; }

        public string OtherAddressStreet { get; set; }

        public string OtherFaxNumber { get; set; }

        public string OtherTelephoneNumber { get; set; }

        public string PrimaryTelephoneNumber { get; set; }

        public string Profession { get; set; }

        public string Suffix { get; set; }

        public string Title { get; set; }

        public string WebPage { get; set; }
    }
}
