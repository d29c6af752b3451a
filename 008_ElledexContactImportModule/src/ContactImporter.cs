/*
 * Copies contact rows from a separate source database into the application's Contact objects. One
 * static connection string, set through SetConnectionString, is shared by all instances.
 * StartImport first deletes local contacts whose ForeignID is no longer in the source. It then
 * walks each source row, finds or creates the matching Contact by ForeignID, fills its fields,
 * address, phone numbers and matching user properties, and commits it by itself. A failing row is
 * logged and rolled back, and the loop goes on with the next one.
 */
#nullable disable
using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using DevExpress.ExpressApp;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;
using Elledex;
using Elledex.ContactImport.Module.BusinessObjects;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.UserProperties.Module;

namespace Elledex.ContactImport.Module;

public partial class ContactImporter
{
    /// <summary>
    /// Null until SetConnectionString runs; while it is empty, StartImport returns without doing
    /// anything.
    /// </summary>
    private static string connectionString;

    public static void SetConnectionString(string conn)
    {
        connectionString = conn;
    }

    public static string GetConnectionString()
    {
        return connectionString;
    }

    public void StartImport(IDataLayer destinationDataLayer)
    {
        if (connectionString.IsEmpty())
        {
            return;
        }

        // Connect to the source database
        var pr = XpoDefault.GetConnectionProvider(connectionString, AutoCreateOption.None);

        // define persistent types to load
        var persistentTypes = new[]
        {
            typeof(ContactView)
        };
        // The dictionary holds only ContactView, so the source layer maps just that view, and
        // AutoCreateOption.None leaves the source schema unchanged.
        var dict = new ReflectionDictionary();
        dict.CollectClassInfos(persistentTypes);

        using (var dl = new ThreadSafeDataLayer(dict, pr))
        {
            // Create a separate Session to work within the import
            using (var osSource = new UnitOfWork(dl, Array.Empty<IDisposable>()))
            {
                // Every contact goes through this one unit of work, so a rollback after a failure
                // drops only the changes made since the previous commit.
                using (var osDest = new UnitOfWork(destinationDataLayer, Array.Empty<IDisposable>()))
                {
                    // No optimistic-locking check is made on commit, so a row changed elsewhere
                    // since it was loaded is overwritten instead of rejected.
                    osDest.LockingOption = LockingOption.None;

                    CleanupDeletedContacts(osDest, osSource);

                    var ci = osSource.GetClassInfo<ContactView>();
                    // The first ToArray loads the Contact user properties, so the FindMember
                    // filter runs in memory; only properties with a member of the same name on
                    // ContactView are copied later.
                    var userProperties = osDest.Query<UserPropertyInfo>()
                        .Where(x => x.ObjectType == typeof(Contact)).ToArray()
                        .Where(x => ci.FindMember(x.Name).IsNotNull())
                        .ToArray();

                    var query = osSource.Query<ContactView>();
                    var count = 0;
                    foreach (var cv in query)
                    {
                        // Matching by ForeignID against the source Oid makes a rerun update the
                        // same Contact instead of adding a second one.
                        var contact = osDest.Query<Contact>().FirstOrDefault(x => x.ForeignID == cv.Oid);
                        if (contact.IsNull())
                        {
                            contact = new Contact(osDest);
                        }

                        try
                        {
                            count++;
                            contact.ForeignID = cv.Oid;
                            contact.CustomerID = cv.CustomerID;
                            contact.OIContactID = cv.OIContactID;
                            // With no OIContactID in the source, one is built from the current
                            // tick count: "A" followed by eleven characters of its decimal string,
                            // starting at index 2. The short waits put a pause between the
                            // readings taken for consecutive contacts.
                            if (contact.OIContactID.IsEmpty())
                            {
                                Task.Delay(2).Wait();
                                contact.OIContactID = $"A{DateTime.Now.Ticks.ToString().Substring(2, 11)}";
                                Task.Delay(1).Wait();
                            }

                            contact.AdrField1 = GetOrCreateSBOOid<AdrField1>(cv.AdrFeld1, osDest);
                            contact.AdrField2 = GetOrCreateSBOOid<AdrField2>(cv.AdrFeld2, osDest);
                            contact.AdrField3 = GetOrCreateSBOOid<AdrField3>(cv.AdrFeld3, osDest);
                            contact.AdrField5 = GetOrCreateSBOOid<AdrField5>(cv.AdrFeld5, osDest);
                            contact.AdrField7 = GetOrCreateSBOOid<AdrField7>(cv.AdrFeld7, osDest);
                            // Each text is cut to its maximum length before trimming, so the
                            // stored value can end up shorter than the limit.
                            contact.CompanyName = cv.CompanyName.TrimToMaxLength(200)?.Trim();
                            contact.Department = cv.Department.TrimToMaxLength(100)?.Trim();
                            contact.Title = cv.Title.TrimToMaxLength(50)?.Trim();
                            contact.FirstName = cv.FirstName.TrimToMaxLength(100)?.Trim();
                            contact.LastName = cv.LastName.TrimToMaxLength(100)?.Trim();
                            contact.JobTitle =
                                GetOrCreateSBOOid<JobTitle>(cv.JobTitle.IfEmpty(cv.Position), osDest);
                            contact.WebPage = cv.WebPage.TrimToMaxLength(100)?.Trim();
                            contact.Email1Address = cv.Email1Address.TrimToMaxLength(200)?.Trim();
                            var fullNameDisplayValue = cv.FileAs.TrimToMaxLength(300)?.Trim();
                            // A numeric FileAs counts as a customer number and replaces the
                            // CustomerID set above. For example, a FileAs of "10045" sets
                            // CustomerID to "10045" and leaves FileAs unchanged. Any other FileAs
                            // is written only when it differs from DisplayName.
                            if (cv.FileAs.IsNumeric())
                            {
                                contact.CustomerID = fullNameDisplayValue;
                            }
                            else if (fullNameDisplayValue != contact.DisplayName)
                            {
                                contact.FileAs = fullNameDisplayValue;
                            }

                            SetAddresses(contact, cv, osDest);

                            SetPhoneNumbers(contact, cv, osDest);

                            foreach (var propInfo in userProperties)
                            {
                                contact.SetMemberValue(propInfo.Name, cv.GetMemberValue(propInfo.Name));
                            }

                            // Committing per contact keeps earlier contacts saved when a later one
                            // fails.
                            osDest.CommitChanges();
                        }
                        catch (Exception exc)
                        {
                            // The logged text holds the contact's OIContactID, the message and the
                            // stack trace, followed by a line of 200 dashes.
                            var s = "-".Repeat(200);
                            var additionalMsgText =
                                $"OIContactID: {contact.OIContactID}:{Environment.NewLine}   {exc.Message}{Environment.NewLine}   {exc.StackTrace}{Environment.NewLine}{s}";
                            exc.Save(additionalMsgText, false, false);
                            // Rolling back discards this contact's uncommitted changes so they are
                            // not committed together with the next row.
                            osDest.RollbackTransaction();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes contacts that no longer exist in the source from the local database
    /// </summary>
    private void CleanupDeletedContacts(UnitOfWork osDest, UnitOfWork sourceUow)
    {
        try
        {
            // Both ID lists are loaded in full; invalidIds holds the local ForeignIDs that are
            // missing from the source.
            var validIds = sourceUow.Query<ContactView>().Select(x => x.Oid).ToList();
            var currentIds = osDest.Query<Contact>().Select(x => x.ForeignID).ToList();
            var invalidIds = currentIds.Except(validIds).ToList();
            // Nothing is deleted when no ID is stale or when more than 250 are. For example, 300
            // missing source rows leave all 300 local contacts in place.
            if (invalidIds.Count is 0 or > 250)
            {
                return;
            }

            foreach (var contact in osDest.Query<Contact>().Where(x => invalidIds.Contains(x.ForeignID)).ToList())
            {
                contact.Delete();
            }

            osDest.CommitChanges();
        }
        catch (Exception exc)
        {
            // A failure is only logged, and StartImport goes on with the update loop afterwards.
            exc.Save();
            //cleaup process won't harm success - no rollback here required
        }
    }

    /// <summary>
    /// The business address is updated only when the source's calculated business address is not
    /// empty. An existing Address is reused, otherwise a new one is created, and the business
    /// address becomes the selected mailing address.
    /// </summary>
    private static void SetAddresses(Contact contact, ContactView cv, UnitOfWork os)
    {
        if (cv.CalcBusinessAddress.IsNotEmpty())
        {
            var businiessAddress = contact.BusinessAddress ?? new Address(os);
            businiessAddress.City = cv.BusinessAddressCity.TrimToMaxLength(100)?.Trim();
            businiessAddress.Country = GetOrCreateCountry(cv.BusinessAddressCountry, os);
            businiessAddress.Street = cv.BusinessAddressStreet.TrimToMaxLength(100)?.Trim();
            businiessAddress.ZipPostal = cv.BusinessAddressPostalCode.TrimToMaxLength(100)?.Trim();
            contact.BusinessAddress = businiessAddress;
            contact.SelectedMailingAddress = MailingAddress.Business;
        }
    }

    private static void SetPhoneNumbers(Contact contact, ContactView cv, UnitOfWork os)
    {
        // An empty or whitespace number is skipped, so an existing number of that type is never
        // cleared. Otherwise the contact's number of that type is reused or a new one is made, and
        // the value is cut to 40 characters.
        void setNumber(string number, PhoneType typ)
        {
            if (number.IsEmptyOrWhiteSpace())
            {
                return;
            }

            var model = contact.TryGetPhoneNumber(typ) ?? new PhoneNumber(os);
            model.PhoneType = typ;
            model.Number = number.TrimToMaxLength(40).Trim();
            contact.PhoneNumbers.Add(model);
        }

        setNumber(cv.BusinessTelephoneNumber, PhoneType.Business);
        setNumber(cv.BusinessFaxNumber, PhoneType.FaxBusiness);
        setNumber(cv.HomeTelephoneNumber, PhoneType.HomePhone);
        setNumber(cv.MobileTelephoneNumber, PhoneType.Mobile);
    }

    private static Country GetOrCreateCountry(string name, UnitOfWork os)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Matching and a new Country both use the trimmed and truncated name.
        var trimmed = name.TrimToMaxLength(100)?.Trim();
        var country = os.Query<Country>().FirstOrDefault(x => x.Name == trimmed);
        if (country == null)
        {
            // The new Country exists only in the unit of work until the caller's CommitChanges
            // saves it together with the contact.
            country = new Country(os) { Name = trimmed };
        }

        return country;
    }
}
