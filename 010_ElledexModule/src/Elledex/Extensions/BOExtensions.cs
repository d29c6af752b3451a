/*
 * Extension methods that connect the task, task-entry, contact and phone-call business objects to
 * XAF views and object spaces. View helpers find the current task or the selected keys. Contact
 * helpers add phone numbers and look contacts up by e-mail address or customer ID, and preset
 * methods fill a task from subject presets and from its contact. Other groups build placeholder
 * name/value lists for document output, copy fields between tasks and FilePathOptions, check
 * whether a file is shared by several entries in secured and unsecured object spaces, clone or
 * link entries, and create or merge phone calls in a worker-thread object space. Many methods map
 * their arguments into a given IObjectSpace with GetObject, and many swallow exceptions or pass
 * them to Save and return a neutral value instead of throwing.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Security;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Xpo.Persistent;
using Markdig;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Elledex.Extensions
{
    public static partial class BOExtensions
    {
        /// <summary>
        /// Keeps only entries whose FilePath is non-blank and names an existing file; entries
        /// matching the predicate are dropped through RemoveWhere. Every entry costs one
        /// file-system check. An inaccessible path counts as unavailable, because File.Exists
        /// returns false for it instead of throwing.
        /// </summary>
        public static IEnumerable<Module.BusinessObjects.TaskEntry> AvailableFiles(this IEnumerable<Module.BusinessObjects.TaskEntry> obj)
        {
            return obj.RemoveWhere(x => x.FilePath.IsEmptyOrWhiteSpace() || !File.Exists(x.FilePath));
        }

        /// <summary>
        /// Walks from the view to the owner of its object space. When that owner is a DetailView
        /// whose current object is a Task, that task is returned, so a view sharing a task detail
        /// view's object space can find its task. A null view, an owner of another type, a non-task
        /// current object or any exception during the checks all yield null.
        /// </summary>
        public static Module.BusinessObjects.Task GetParentTask(this DevExpress.ExpressApp.View view) //returns the task shown in the owning detailview
        {
            try
            {
                if (view is not null)
                {
                    if (view.ObjectSpace?.Owner is not null)
                    {
                        if (view.ObjectSpace.Owner.IsOfType(typeof(DetailView)))
                        {
                            if (((DetailView)view.ObjectSpace.Owner).CurrentObject.IsNotNull())
                            {
                                if (((DetailView)view.ObjectSpace.Owner).CurrentObject.IsOfType(typeof(Task)))
                                {
                                    return (Task)((DetailView?)view.ObjectSpace?.Owner)?.CurrentObject;
                                }
                            }
                        }
                    }
                }
            }
            catch { };
            return null;
        }

        /// <summary>
        /// Prefers the task of the owning detail view and inspects the view's own current object
        /// only if there is none. Only ObjectRecord current objects are resolved. A record of
        /// TaskEntry type is resolved through the view's object space and its Task is taken; a
        /// record of Task type is resolved directly. When os is given, the task found is fetched
        /// again into that object space; otherwise the instance from the view's space is returned.
        /// Any exception yields null.
        /// </summary>
        public static Task GetCurrentTask(this DevExpress.ExpressApp.ObjectView view, IObjectSpace? os = null)
        {
            try
            {
                var task = view.GetParentTask();
                if (task == null)
                {
                    if (view.CurrentObject != null)
                    {
                        if (view.CurrentObject.IsOfType<ObjectRecord>())
                        {
                            if (((ObjectRecord)view.CurrentObject).ObjectType == typeof(TaskEntry))
                            {
                                task = ((TaskEntry)view.ObjectSpace.GetObject(view.CurrentObject)).Task;
                            }
                            else if (((ObjectRecord)view.CurrentObject).ObjectType == typeof(Task))
                            {
                                task = ((Task)view.ObjectSpace.GetObject(view.CurrentObject));
                            }
                        }
                    }
                }
                if (task != null && os != null)
                {
                    return os.GetObject<Task>(task);
                }
                else
                {
                    return task;
                }
            }
            catch { }
            return null;

        }
        /// <summary>
        /// Collects Guid keys of the selected objects. An ObjectRecord supplies its ObjectKeyValue,
        /// which is cast to Guid. Any other item is cast to TObjectType and its Oid is read by
        /// property name, and an item that is null after the cast is skipped. An exception at any
        /// item, such as a non-Guid key or a failed cast, ends the loop without error, so the
        /// caller gets only the keys collected before that item.
        /// </summary>
        public static List<Guid> SelectedObjectsOIDs<TObjectType>(this DevExpress.ExpressApp.ListView view)
        {
            var OIDList = new List<Guid>();
            try
            {
                foreach (var o in view.SelectedObjects)
                {
                    var oo = o as DevExpress.ExpressApp.ObjectRecord;
                    if (oo != null && oo.ObjectKeyValue != null)
                    {
                        var oid = (Guid)oo.ObjectKeyValue;
                        OIDList.Add(oid);
                    }
                    else
                    {
                        TObjectType objectType = (TObjectType)o;
                        if (objectType != null)
                        {
                            OIDList.Add((Guid)objectType.GetPropertyValue("Oid"));
                        }
                    }
                }
            }
            catch { }

            return OIDList;
        }

        /// <summary>
        /// Returns the key of the focused object: an ObjectRecord's key cast to Guid, or the Oid of
        /// a CUBaseObject. Any other current object, no current object or an exception gives
        /// Guid.Empty, so callers must read Guid.Empty as "nothing usable".
        /// </summary>
        public static Guid GetCurrentObjectOID(this DevExpress.ExpressApp.ListView view)
        {
            try
            {
                var cor = view.CurrentObject as ObjectRecord;
                if (cor != null && cor.ObjectKeyValue != null)
                {
                    return (Guid)cor.ObjectKeyValue;
                }
                else
                {
                    var pob = view.CurrentObject as Module.BusinessObjects.BaseObjects.CUBaseObject;
                    if (pob != null)
                    {
                        return pob.Oid;
                    }
                }
            }
            catch { };
            return Guid.Empty;
        }

        /// <summary>
        /// Creates a PhoneNumber in os and appends it without checking for duplicates;
        /// AddPhoneNumberIfMissing and AddOrUpdatePhoneNumber are the checking variants. The raw
        /// number is cut to 40 characters first and only then passed through Format_Nr, so
        /// formatting works on the truncated text.
        /// </summary>
        public static void AddPhoneNumber(this Contact ci, IObjectSpace os, string number, PhoneType typ)
        {
            var pn = os.CreateObject<PhoneNumber>();
            pn.PhoneType = typ;
            pn.Number = number.TrimToMaxLength(40).Format_Nr();
            ci.PhoneNumbers.Add(pn);
        }

        /// <summary>
        /// Adds number unless the contact already has one with the same PureNumber, comparing the
        /// ToPureNumber form rather than the formatted text. typen lists candidate types in order
        /// of preference: the first type not yet used by any of the contact's numbers is taken, and
        /// if all are used the last one is. Example: typen = {A, B, C} with A and C used gives B;
        /// with A, B and C used it gives C. A null contact, null object space, blank number or
        /// empty type list does nothing.
        /// </summary>
        public static void AddPhoneNumberIfMissing(this Contact ci, IObjectSpace os, string number, params PhoneType[] typen)
        {
            if (ci == null || os == null || number.IsEmptyOrWhiteSpace() || typen == null || typen.Length == 0)
                return;

            var pure = Module.BusinessObjects.PhoneNumber.ToPureNumber(number);
            if (ci.PhoneNumbers.Any(p => p.PureNumber == pure))
                return;

            var used = new HashSet<PhoneType>(
                ci.PhoneNumbers.Select(p => p.PhoneType));
            var genericTyp = typen.FirstOrDefault(t => !used.Contains(t), typen[^1]);
            ci.AddPhoneNumber(os, number, genericTyp);
        }

        /// <summary>
        /// Idempotent upsert: if a PhoneNumber with a matching PureNumber exists, type is
        /// updated; otherwise a new entry of the given type is appended.
        /// </summary>
        public static void AddOrUpdatePhoneNumber(
            this IList<PhoneNumber> phoneNumbers,
            PhoneType phoneType,
            string number,
            IObjectSpace os)
        {
            if (phoneNumbers == null || os == null || number.IsEmptyOrWhiteSpace())
                return;

            var pure = Module.BusinessObjects.PhoneNumber.ToPureNumber(number);
            // Only the first entry with the same normalized digits is touched, and only its type
            // changes; its stored Number text stays as it was, and any further duplicates already
            // in the list are left alone.
            var existing = phoneNumbers.FirstOrDefault(p => p.PureNumber == pure);
            if (existing is not null)
            {
                existing.PhoneType = phoneType;
                return;
            }

            // New entries get the same 40-character cut and Format_Nr formatting as
            // AddPhoneNumber.
            var cleanNr = number.TrimToMaxLength(40).Format_Nr();
            var entry = os.CreateObject<PhoneNumber>();
            entry.PhoneType = phoneType;
            entry.Number = cleanNr;
            phoneNumbers.Add(entry);
        }


        /// <summary>
        /// Gibt alle Kontakte mit der angegebenen E-Mail-Adresse zurück.
        /// Bei gesetztem domainSearch wird auch die Domain (@domain)
        /// der angegebenen E-Mail-Adresse mit durchsucht
        /// </summary>
        public static System.Threading.Tasks.Task<List<Contact>> GetContactsByEmail(
            this IObjectSpace os,
            string email,
            bool domainSearch = false)
        {
            // ToList runs the query synchronously before the completed task is returned, so
            // awaiting the result does not move the database work off the calling thread.
            return System.Threading.Tasks.Task.FromResult(os.GetContactsByEmailInternal(email, domainSearch).ToList());
        }

        /// <summary>
        /// Gibt alle Kontakt-OIDs mit der angegebenen E-Mail-Adresse zurück.
        /// Bei gesetztem domainSearch wird auch die Domain (@domain)
        /// der angegebenen E-Mail-Adresse mit durchsucht
        /// </summary>
        public static System.Threading.Tasks.Task<Guid[]> GetContactOidsByEmail(
            this IObjectSpace os,
            string email,
            bool domainSearch = false)
        {
            // Projects only the Oid of each match. Like GetContactsByEmail, it runs synchronously
            // and wraps the finished array.
            return System.Threading.Tasks.Task.FromResult(os.GetContactsByEmailInternal(email, domainSearch)
                .Select(c => c.Oid)
                .ToList()
                .ToArray());
        }


        /// <summary>
        /// Returns the contact object to the first matching email address.
        /// </summary>
        /// <param name="os"></param>
        /// <param name="email"></param>
        /// <param name="returnOnlyIfUniqueEMail"></param>
        /// <returns>
        /// Tuple item1: the contact
        /// Tuple item2: bool: is unique email (only true if a contact was found and only one that has the email address)
        /// </returns>
        public static System.Threading.Tasks.Task<(Contact?, bool)> GetContactFromEmailAddress(
            this IObjectSpace os,
            string email,
            bool returnOnlyIfUniqueEMail = false)
        {
            // A blank address, no match, or more than one match while returnOnlyIfUniqueEMail is
            // set all give (null, false). Without the flag, a shared address gives (first match,
            // false), and a single match gives (that contact, true). No order is applied, so
            // "first" is whichever row the query returns first.
            if (email.IsEmptyOrWhiteSpace())
            {
                return System.Threading.Tasks.Task.FromResult<(Contact?, bool)>((null, false));
            }
            var query = os.GetContactsByEmailInternal(email);
            // Count and the later FirstOrDefault each execute the query, so a found contact is
            // looked up twice.
            var count = query.Count();

            if (count == 0)
            {
                return System.Threading.Tasks.Task.FromResult<(Contact?, bool)>((null, false));
            }
            if (returnOnlyIfUniqueEMail)
            {
                if (count != 1)
                {
                    return System.Threading.Tasks.Task.FromResult<(Contact?, bool)>((null, false));
                }
            }
            return System.Threading.Tasks.Task.FromResult<(Contact?, bool)>((query.FirstOrDefault(), count == 1));
        }

        /// <summary>
        /// Shared lookup behind the e-mail methods. Text without '@' returns an empty queryable and
        /// no query is sent. Without domainSearch, a contact matches when any of its three address
        /// fields equals the argument exactly. With domainSearch, the suffix starting at the first
        /// '@' is compared with EndsWith, so every contact whose address carries that same domain
        /// matches, whatever its local part.
        /// </summary>
        private static IQueryable<Contact> GetContactsByEmailInternal(
            this IObjectSpace os,
            string email,
            bool domainSearch = false)
        {
            if (email.IsEmptyOrWhiteSpace() || !email.Contains("@"))
            {
                return Enumerable.Empty<Contact>().AsQueryable();
            }
            var query = os.GetObjectsQuery<Contact>();
            if (!domainSearch)
            {
                return query.Where(c => 
                    (c.Email1Address != null && c.Email1Address == email) ||
                    (c.Email2Address != null && c.Email2Address == email) ||
                    (c.Email3Address != null && c.Email3Address == email));
            }
            var indexOf = email.IndexOf('@');
            if (indexOf < 0)
            {
                return Enumerable.Empty<Contact>().AsQueryable();
            }
            // The '@' stays in domain, so EndsWith accepts only addresses with exactly the same
            // host part. An address on a subdomain of that host does not end with this suffix and
            // is not found.
            var domain = email.Substring(indexOf);
            return query.Where(c => 
                (c.Email1Address != null && c.Email1Address.EndsWith(domain)) ||
                (c.Email2Address != null && c.Email2Address.EndsWith(domain)) ||
                (c.Email3Address != null && c.Email3Address.EndsWith(domain)));
        }

        /// <summary>
        /// Setzt den Kontakt des aktuellen Tasks über die angelieferte CustomerID sofern im Contact vorhanden.
        /// </summary>
        public static async System.Threading.Tasks.Task FillTaskFromCustomerID(
            this Module.BusinessObjects.Task task,
            IObjectSpace os,
            string customerID)
        {
            try
            {
                if (task.IsNull())
                {
                    return;
                }
                // Only a task without a contact is filled, and only on an exact CustomerID match;
                // if several contacts share the ID, the first one returned wins. The lookup runs
                // on the XPO view of os, and GetObject maps the result back so the task references
                // an object of its own object space. Failures are passed to Save and swallowed, so
                // the method still completes normally.
                if (task.Contact == null && customerID.IsNotEmptyOrWhiteSpace())
                {
                    var con = await os.AsXPObjectSpace()
                                      .GetObjectsQuery<Contact>()
                                      .FirstOrDefaultAsync(c => c.CustomerID != null && c.CustomerID == customerID);
                    if (con.IsNotNull())
                    {
                        task.Contact = os.GetObject(con);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        /// <summary>
        /// Setzt den Kontakt des aktuellen Tasks und den Betreff anhand der gegebenen Mail-Informationen.
        /// Existierende Inhalte werden dabei nicht überschrieben.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="os"></param>
        /// <param name="subject"></param>
        /// <param name="senderEmailAddress"></param>
        /// <param name="setContactOnlyIfUniqueEMail"></param>
        /// <returns>
        /// false, when:
        ///   a contact was set whose email address is shared with other contacts
        /// true otherwise
        /// </returns>
        public static async System.Threading.Tasks.Task<bool> FillTaskFromFirstSelectedMail(
            this Module.BusinessObjects.Task task,
            IObjectSpace os,
            string subject,
            string senderEmailAddress,
            bool setContactOnlyIfUniqueEMail = false)
        {
            // The result starts true and turns false only when a contact is actually assigned and
            // its address is shared with other contacts. A task that already has a contact, a
            // blank sender or no match returns true. With setContactOnlyIfUniqueEMail, a shared
            // address assigns nothing, so the result stays true in that mode.
            var isUnique = true;
            try
            {
                if (task.IsNull())
                {
                    return isUnique;
                }
                if (task.Contact is null
                    && senderEmailAddress.IsNotEmptyOrWhiteSpace())
                {
                    var (contact, isUniqueEmail) = await os.AsXPObjectSpace().GetContactFromEmailAddress(senderEmailAddress, setContactOnlyIfUniqueEMail);
                    if (contact.IsNotNull())
                    {
                        task.Contact = os.GetObject(contact);
                        isUnique = isUniqueEmail;
                    }
                }
                if (task.Subject.IsEmptyOrWhiteSpace()
                    && subject.IsNotEmptyOrWhiteSpace())
                {
                    // The subject is cut to 150 characters, and an existing subject is never
                    // replaced.
                    task.Subject = subject.TrimToMaxLength(150);
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            return isUnique;
        }


        /// <summary>
        /// Setzt anhand des Betreffs vordefinierte Werte des aktuellen Tasks z.B. Index 1 - 6, Importance, Status etc.
        /// </summary>
        public static void SetSubjectAndContactPresets(this Module.BusinessObjects.Task task, IObjectSpace os, bool isSetDefaultIndexValueAlreadySetted = false)
        {
            // Subject presets run before contact presets. Contact index values therefore only fill
            // index fields the subject preset left empty. For a new task, a contact with a user
            // replaces the user chosen by the subject preset.
            task.SetSubjectPresets(os, isSetDefaultIndexValueAlreadySetted);
            task.SetContactPresets(os);
        }

        /// <summary>
        /// Picks one SubjectPresets entry for the task's subject and applies it. All presets are
        /// loaded into memory, and those with a subject are ordered by subject name. A preset
        /// qualifies when at least one word of its subject name appears among the task subject's
        /// words and the task subject contains all words of that name according to ContainsAll.
        /// Among several candidates, the one whose name contains the most subject words wins, and
        /// ties keep the earlier one in name order. With no candidate, the preset without a subject
        /// is the fallback, if one exists.
        /// </summary>
        public static void SetSubjectPresets(this Module.BusinessObjects.Task task, IObjectSpace os, bool isSetDefaultIndexValueAlreadySetted = false)
        {
            var allPresets = os.GetObjectsQuery<SubjectPresets>().ToArray();
            var subjectPresets = allPresets
                .Where(x => x.Subject != null)
                .OrderBy(x => x.Subject.Name);

            // One-character words are dropped, so a one-letter word in a preset name can never be
            // the single matching word that lets the preset qualify.
            string[] words = task.Subject.GetWords()
                                .Where(x => x.IsNotEmpty() && x.Length > 1)
                                .ToArray();

            var possiblePresets =
                subjectPresets
                  // mind. ein Kriterium (als Wort) muss im Betreff vorkommen
                  // und der gesuchte Betreff muss das begründende Kriterium enthalten
                  .Where(x => x.Subject.Name.GetWords().Count(a => words.Contains(a)) > 0 && task.Subject.ContainsAll(x.Subject.Name.GetWords().ToArray()));

            SubjectPresets? res = null;

            if (possiblePresets.Count() > 1)
            {
                // prüfe, welche Presets besser passt
                res = possiblePresets.First();
                // Example: subject words {Invoice, March, reminder}, and presets named "Invoice"
                // and "Invoice reminder" both qualify. One subject word is contained in "Invoice"
                // and two in "Invoice reminder", so the second replaces the first. Contains works
                // on the name text, so a subject word that is only a substring of the name also
                // counts. The candidate sequence is enumerated again for every Count, First and
                // loop pass, all in memory over the loaded array.
                foreach (var item in possiblePresets)
                {
                    // Anzahl der Wörter, die im Betreff vorkommen
                    var resMatches = words.Count(x => res.Subject.Name.Contains(x));
                    var itemMatches = words.Count(x => item.Subject.Name.Contains(x));
                    if (itemMatches > resMatches)
                    {
                        res = item;
                    }
                }
            }
            else if (possiblePresets.Count() == 1)
            {
                res = possiblePresets.First();
            }
            else
            {
                // The fallback is queried from the object space rather than the loaded array, and
                // is used only when no named preset fits.
                res = os.FirstOrDefault<SubjectPresets>(x => x.Subject == null);
            }

            if (res is not null)
            {
                SubjectPresets presets = res;

                // Branch, due date, importance, status, user and the preset text entry are applied
                // only to new tasks, so these steps never reset an existing task.
                if (task.IsNewObject)
                {
                    if (presets.BranchDefault.IsNotNull())
                    {
                        task.Branch = presets.BranchDefault;
                    }
                }

                // Setting the flag skips both the index defaults and the narrowing of selectable
                // index values.
                if (!isSetDefaultIndexValueAlreadySetted)
                {
                    task.TrySetDefaultIndexValue(presets);
                    task.TrySetIndexDataSources(presets);
                }

                if (task.IsNewObject)
                {
                    // DueDate is an offset from now, truncated to midnight. An offset of 2 days 3
                    // hours applied at 22:00 gives 01:00 three days later, so the due date becomes
                    // midnight three days ahead. An offset of zero or less leaves the due date
                    // alone.
                    if (presets.DueDate.TotalMinutes > 0)
                    {
                        task.DueDate = DateTime.Now.Add(presets.DueDate).Date;
                    }
                    // Only non-default importance and status values are copied, so a preset
                    // holding Normal or NotStarted cannot reset a value set elsewhere.
                    if (presets.Importance != Importance.Normal)
                    {
                        task.Importance = presets.Importance;
                    }
                    if (presets.Status != TaskStatus.NotStarted)
                    {
                        task.Status = presets.Status;
                    }
                    // A preset without a user keeps the task's current user.
                    task.User = presets.User ?? task.User;
                    // Each call on a still-new task with preset text adds one more entry,
                    // converted with ToHtml and tied to the task's current contact; existing
                    // entries are not checked.
                    if (presets.Text.IsNotEmpty())
                    {
                        var entry = os.CreateObject<TaskEntry>();
                        entry.Contact = task.Contact;
                        entry.Text = presets.Text.ToHtml();
                        entry.Task = task;
                        task.Entries.Add(entry);
                    }
                }

                // Runs for new and existing tasks alike. It only fills an empty work target, so
                // the earlier call through TrySetDefaultIndexValue makes this one change nothing.
                task.TrySetTotalWorkTarget(presets);
            }
        }

        /// <summary>
        /// Narrows the selectable branches and index values of the task to the preset's selection
        /// lists, each passed as the Oid-in criteria from GetOidInCriteria. An empty selection list
        /// leaves that field's choices as they were instead of restricting them to nothing.
        /// </summary>
        private static void TrySetIndexDataSources(this Module.BusinessObjects.Task task, SubjectPresets presets)
        {
            if (presets.IsNull())
            {
                return;
            }
            if (presets.BranchSelections.Any())
            {
                task.RefreshAvailableBranch(presets.BranchSelections.GetOidInCriteria());
            }
            if (presets.Index1Selections.Any())
            {
                task.RefreshAvailableIndex1(presets.Index1Selections.GetOidInCriteria());
            }
            if (presets.Index2Selections.Any())
            {
                task.RefreshAvailableIndex2(presets.Index2Selections.GetOidInCriteria());
            }
            if (presets.Index3Selections.Any())
            {
                task.RefreshAvailableIndex3(presets.Index3Selections.GetOidInCriteria());
            }
            if (presets.Index4Selections.Any())
            {
                task.RefreshAvailableIndex4(presets.Index4Selections.GetOidInCriteria());
            }
            if (presets.Index5Selections.Any())
            {
                task.RefreshAvailableIndex5(presets.Index5Selections.GetOidInCriteria());
            }
            if (presets.Index6Selections.Any())
            {
                task.RefreshAvailableIndex6(presets.Index6Selections.GetOidInCriteria());
            }

        }

        /// <summary>
        /// Setzt die Standardwerte unter Verwendung der per Parameter übergebenen Vorlagen.
        /// </summary>
        public static void TrySetDefaultIndexValue(this Module.BusinessObjects.Task task, IndexPresetsBase? presets)
        {
            // Null presets do nothing. A non-null default overwrites the task's current index
            // value, unlike SetContactPresets, which fills only empty ones; a null default keeps
            // the task's value. An exception stops at the failing index, keeps the values already
            // set, and is swallowed.
            if (presets.IsNull())
            {
                return;
            }
            try
            {
                if (presets.Index1Default.IsNotNull())
                {
                    task.Index1 = presets.Index1Default;
                }
                if (presets.Index2Default.IsNotNull())
                {
                    task.Index2 = presets.Index2Default;
                }
                if (presets.Index3Default.IsNotNull())
                {
                    task.Index3 = presets.Index3Default;
                }
                if (presets.Index4Default.IsNotNull())
                {
                    task.Index4 = presets.Index4Default;
                }
                if (presets.Index5Default.IsNotNull())
                {
                    task.Index5 = presets.Index5Default;
                }
                if (presets.Index6Default.IsNotNull())
                {
                    task.Index6 = presets.Index6Default;
                }

                task.TrySetTotalWorkTarget(presets);
            }
            catch
            {
            }
        }


        /// <summary>
        /// Setzt das Arbeitsziel entsprechend der Vorlage (Subject-Preset), sofern am Task noch keines gesetzt ist.
        /// </summary>
        public static void TrySetTotalWorkTarget(this Module.BusinessObjects.Task task, IndexPresetsBase presets)
        {
            // Example: a preset target of 90 minutes on a task with target 0 sets 90, while a task
            // already at 30 minutes keeps 30. A preset target of zero or less never changes the
            // task.
            if (presets.TotalWorkTarget.TotalMinutes > 0)
            {
                if (task.TotalWorkTarget.TotalMinutes <= 0)
                {
                    task.TotalWorkTarget = presets.TotalWorkTarget;
                }
            }
        }


        /// <summary>
        /// Copies defaults from the task's contact into the task and does nothing without a task or
        /// contact. A contact flagged AddNotesToTask adds its notes as a new entry in ToClearText
        /// form. Contact links flagged PassToTaskContacts add their contacts to the task's contact
        /// list. Each index is filled only where the task's is empty, and the contact's user is
        /// taken when the task has none or is new. Nothing checks earlier calls, so every call adds
        /// another notes entry.
        /// </summary>
        public static void SetContactPresets(this Module.BusinessObjects.Task task, IObjectSpace os)
        {
            if (task == null || task.Contact == null)
            {
                return;
            }

            try
            {
                if (task.Contact.AddNotesToTask
                    && task.Contact.Notes.IsNotEmptyOrWhiteSpace()
                    && task.Contact.Notes.ToClearText().Length > 0)
                {
                    var entry = os.CreateObject<TaskEntry>();
                    entry.Text = task.Contact.Notes.ToClearText();
                    task.Entries.Add(entry);
                }

                foreach (var l in task.Contact.ContactLinks.Where(l => l.PassToTaskContacts))
                {
                    task.Contacts.Add(l.Contact);
                }

                if (task.Contact.Index1.IsNotNull()
                    && task.Index1 is null)
                {
                    task.Index1 = task.Contact.Index1;
                }
                if (task.Contact.Index2.IsNotNull()
                    && task.Index2 is null)
                {
                    task.Index2 = task.Contact.Index2;
                }
                if (task.Contact.Index3.IsNotNull()
                    && task.Index3 is null)
                {
                    task.Index3 = task.Contact.Index3;
                }
                if (task.Contact.Index4.IsNotNull()
                    && task.Index4 is null)
                {
                    task.Index4 = task.Contact.Index4;
                }
                if (task.Contact.Index5.IsNotNull()
                    && task.Index5 is null)
                {
                    task.Index5 = task.Contact.Index5;
                }
                if (task.Contact.Index6.IsNotNull()
                    && task.Index6 is null)
                {
                    task.Index6 = task.Contact.Index6;
                }
                if (task.Contact.User.IsNotNull())
                {
                    if (task.User.IsNull() || task.IsNewObject)
                    {
                        task.User = task.Contact.User;
                    }
                }
            }
            catch
            {
            }
            // Runs in its own try block, so a failure in the preset copying above does not skip
            // it. The value is read only when the contact class has a member named UPMandant. Each
            // of two literal values switches on one boolean member of the task, set by name, and
            // any other value changes nothing.
            try
            {
                if (task.Contact.Session.GetClassInfo<Contact>().Members.Any(mi => mi.Name == "UPMandant"))
                {
                    var upmandant = (string)task.Contact.GetMemberValue("UPMandant");
                    if (upmandant == "001")
                    {
                        task.SetMemberValue("UPCompanyITC", true);
                    }
                    else if (upmandant == "400")
                    {
                        task.SetMemberValue("UPCompanyMivevel", true);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        /// <summary>
        /// Builds a temporary task in a fresh object space from the options' indexes, branch,
        /// subject and contact, and validates it under the same contexts as the task overload. When
        /// the options carry a task but no branch, that task's branch is used. The object space is
        /// disposed without CommitChanges, so the temporary task is never saved, and the boolean
        /// result of the task overload is not returned from here.
        /// </summary>
        public static void ValidateForDocumentCreation(this FilePathOptions fpo, XafApplication application, bool noPopup = false)
        {
            using (var os = application.CreateObjectSpace<Module.BusinessObjects.Task>())
            {
                var task = os.CreateObject<Module.BusinessObjects.Task>();

                task.Index1 = os.GetObject(fpo.Index1);
                task.Index2 = os.GetObject(fpo.Index2);
                task.Index3 = os.GetObject(fpo.Index3);
                task.Index4 = os.GetObject(fpo.Index4);
                task.Index5 = os.GetObject(fpo.Index5);
                task.Index6 = os.GetObject(fpo.Index6);
                task.Branch = os.GetObject(fpo.Branch);
                task.Subject = os.GetObject(fpo.DocumentSubject);
                task.Contact = os.GetObject(fpo.Contact);

                if (fpo.Task.IsNotNull()
                    && fpo.Branch.IsNull())
                {
                    task.Branch = os.GetObject(fpo.Task.Branch);
                }

                ValidateForDocumentCreation(task, os, application, noPopup);
            }
        }

        /// <summary>
        /// Validates the single task under the Save context plus the custom "CreateDocument"
        /// context and returns whether all rules passed. With noPopup, the failure callback marks
        /// the event handled, so the validator's default reaction to failed rules is suppressed and
        /// the caller sees only the returned false. Without it, the validation service's default
        /// handling applies.
        /// </summary>
        public static bool ValidateForDocumentCreation(this Module.BusinessObjects.Task task, IObjectSpace os, XafApplication application, bool noPopup = false)
        {
            var ruleSet = DevExpress.Persistent.Validation.Validator.GetService(application.ServiceProvider);
            var contexts = new DevExpress.Persistent.Validation.ContextIdentifiers(new[] { DevExpress.Persistent.Validation.ContextIdentifier.Save.ToString(), "CreateDocument" });
            if (noPopup)
            {
                DevExpress.Persistent.Validation.ValidationFailedDelegate dummyCallback = delegate (DevExpress.Persistent.Validation.ValidationCompletedEventArgs args)
                {
                    args.Handled = true;
                };
                return ruleSet.ValidateAll(os, new Module.BusinessObjects.Task[] { task }, contexts, dummyCallback, null);
            }
            else
            {
                return ruleSet.ValidateAll(os, new Module.BusinessObjects.Task[] { task }, contexts);
            }
        }

        /// <summary>
        /// liefert eine Liste mit Bookmark und zugehörigem Inhalt des sourceObjects
        /// zur Nutzung bei z.B. dem Ausgabe Formatierungsprozess
        /// </summary>
        /// <param name="sourceObject">eines der Objekte Task, Contact, User</param>
        /// <returns></returns>
        public static List<(string, string)> GetPropertiesList(
            this XPBaseObject sourceObject,
            Contact? overrideContact = null)
        {
            List<(string, string)> props = new List<(string, string)>();
            if (sourceObject is not null)
            {
                props = sourceObject.GetPropertyListValuesFromSingleObject();
                if (sourceObject.GetType() == typeof(Task))
                {
                    var con = overrideContact ?? (sourceObject as Task)?.Contact;
                    props.AddRange(con.GetPropertyListValuesFromSingleObject());
                }
                if (sourceObject.GetType() != typeof(ApplicationUser))
                {
                    props.AddRange(sourceObject.GetCurrentUser().GetPropertyListValuesFromSingleObject());
                }
            }

            return props;
        }

        
        /// <summary>
        /// Turns one persistent object into placeholder pairs. ApplicationUser, Contact and
        /// TaskEntry first get hand-built entries and a prefix ("Abs", "Adr", "ActivityEntry");
        /// other types get no prefix. Next, each persistent property is added under the prefix plus
        /// its name, skipping the excluded names and the Contact property. Last, members whose
        /// names start with "UP" are added if their name is still missing. The first entry for a
        /// name wins, so hand-built values take precedence over raw property values.
        /// </summary>
        private static List<(string, string)> GetPropertyListValuesFromSingleObject(this XPBaseObject sourceObject)
        {
            List<(string, string)> props = new List<(string, string)>();
            if (sourceObject == null)
            {
                return props;
            }
            string prefix = string.Empty;

            #region "special treatments"

            if (sourceObject.GetType() == typeof(ApplicationUser))
            {
                // Each user value is emitted under two names, a short one such as AbsName and one
                // with "Benutzer", such as AbsBenutzerName. Signature and picture are always empty
                // here.
                prefix = @"Abs";
                var Benutzer = (ApplicationUser?)sourceObject;

                // The parts are concatenated before Trim, so a missing first or last name leaves
                // no stray space; with both missing, " " trims to an empty string.
                props.Add((prefix + "Benutzer", (Benutzer?.FirstName + " " + Benutzer?.LastName).Trim()));
                props.Add((prefix + "Name", (Benutzer?.FirstName + " " + Benutzer?.LastName).Trim()));
                props.Add((prefix + "Anrede", (Benutzer?.Title ?? "").Trim()));
                props.Add((prefix + "Vorname", (Benutzer?.FirstName ?? "").Trim()));
                props.Add((prefix + "Nachname", (Benutzer?.LastName ?? "").Trim()));
                // Street values are added untrimmed and may be null, unlike the neighbouring
                // entries.
                props.Add((prefix + "Strasse", Benutzer?.BusinessAddress?.Street));
                props.Add((prefix + "Ort", (Benutzer?.BusinessAddress?.ZipPostal + " " + Benutzer?.BusinessAddress?.City).Trim()));
                props.Add((prefix + "Abteilung", (Benutzer?.Department ?? "").Trim()));
                props.Add((prefix + "Tel", (Benutzer?.BusinessTelephoneNumber ?? "").Trim()));
                props.Add((prefix + "Funk", (Benutzer?.MobileTelephoneNumber ?? "").Trim()));
                props.Add((prefix + "Fax", (Benutzer?.FaxNumber ?? "").Trim()));
                props.Add((prefix + "Email", (Benutzer?.EmailAddress ?? "").Trim()));
                props.Add((prefix + "Kurzzeichen", (Benutzer?.ShortName ?? "").Trim()));
                props.Add((prefix + "Firma", (Benutzer?.CompanyName ?? "").Trim()));
                props.Add((prefix + "Signature", ""));
                props.Add((prefix + "Picture", ""));

                props.Add((prefix + "BenutzerName", (Benutzer?.FirstName + " " + Benutzer?.LastName).Trim()));
                props.Add((prefix + "BenutzerAnrede", (Benutzer?.Title ?? "").Trim()));
                props.Add((prefix + "BenutzerVorname", (Benutzer?.FirstName ?? "").Trim()));
                props.Add((prefix + "BenutzerNachname", (Benutzer?.LastName ?? "").Trim()));
                props.Add((prefix + "BenutzerStrasse", Benutzer?.BusinessAddress?.Street));
                props.Add((prefix + "BenutzerOrt", (Benutzer?.BusinessAddress?.ZipPostal + " " + Benutzer?.BusinessAddress?.City).Trim()));
                props.Add((prefix + "BenutzerAbteilung", (Benutzer?.Department ?? "").Trim()));
                props.Add((prefix + "BenutzerTel", (Benutzer?.BusinessTelephoneNumber ?? "").Trim()));
                props.Add((prefix + "BenutzerFunk", (Benutzer?.MobileTelephoneNumber ?? "").Trim()));
                props.Add((prefix + "BenutzerFax", (Benutzer?.FaxNumber ?? "").Trim()));
                props.Add((prefix + "BenutzerEmail", (Benutzer?.EmailAddress ?? "").Trim()));
                props.Add((prefix + "BenutzerKurzzeichen", (Benutzer?.ShortName ?? "").Trim()));
                props.Add((prefix + "BenutzerFirma", (Benutzer?.CompanyName ?? "").Trim()));
                props.Add((prefix + "BenutzerSignature", ""));
                props.Add((prefix + "BenutzerPicture", ""));
            }
            if (sourceObject.GetType() == typeof(Contact))
            {
                prefix = @"Adr";
                var Adresse = (Contact)sourceObject;
                props.Add((prefix + "LetterTitle", Adresse.GetLetterTitle()));
                // The letter closing is a fixed phrase, not a value read from the contact.
                props.Add((prefix + "LetterClose", "Mit freundlichen Grüßen"));
                props.Add((prefix + "CompanyNameTotal", Adresse.LetterHead));
                props.Add((prefix + "MailingAddressStreet", Adresse.MailingAddress?.Street));
                props.Add((prefix + "MailingAddressPostalCode", Adresse.MailingAddress?.ZipPostal));
                props.Add((prefix + "MailingAddressCity", Adresse.MailingAddress?.City));
                props.Add((prefix + "MailingAddressState", Adresse.MailingAddress?.StateProvince));
                props.Add((prefix + "MailingAddressCountry", Adresse.MailingAddress?.Country?.Name));
                props.Add((prefix + "Notes", Adresse.Notes?.ToClearText()));
                props.Add((prefix + "BusinessPhoneNumber", Adresse.BusinessPhoneNumber));
                props.Add((prefix + "BusinessPhoneNumber2", Adresse.BusinessPhoneNumber2));
                props.Add((prefix + "BusinessMobilePhoneNumber", Adresse.MobilePhoneNumber));
                props.Add((prefix + "BusinessFaxNumber", Adresse.BusinessFaxNumber));
                props.Add((prefix + "HomePhoneNumber", Adresse.HomePhoneNumber));
                props.Add((prefix + "DialingPhoneNumber", Adresse.DialingPhoneNumber));
            }
            if (sourceObject.GetType() == typeof(TaskEntry))
            {
                prefix = @"ActivityEntry";
                var entry = (TaskEntry)sourceObject;
                props.Add((prefix + "FilePath", entry.FilePath)); //wegen Signatur
            }
            #endregion

            var mc = sourceObject.Session.GetClassInfo(sourceObject);
            foreach (var bm in mc.PersistentProperties)
            {
                // Excluded names are matched as lower-case substrings, so any property whose name
                // merely contains one of these words is skipped as well.
                if (!bm.Name.ToLower().ContainsAny(new[] { "password", "optimisticlockfield", "gcrecord", "objecttype" })
                    && bm.Name != "Contact")
                {
                    try
                    {
                        var c = bm.Name;
                        // Example: on a Contact, a persistent property "_abc" loses its underscore
                        // and is named "Adr" followed by ToUpperFirstLetter of "abc". If a
                        // hand-built entry already uses that name, the property is skipped.
                        if (c.StartsWith("_"))
                        {
                            c = c.Substring(1);
                        }
                        c = prefix + c.ToUpperFirstLetter();
                        if (props.Any(item => item.Item1 == c))
                        {
                            continue;
                        }
                        // Null values are stored as null and other values as their ToString text;
                        // DateTime values become the short date of the current culture, dropping
                        // the time. A property whose value read throws is left out.
                        var value = bm.GetValue(sourceObject);
                        var sValue = value is not null ? value.ToString().IfEmpty("") : null;
                        if (value is not null && value.IsOfType(typeof(DateTime)))
                        {
                            sValue = ((DateTime)value).ToShortDateString();
                        }

                        props.AddUnique((c, sValue));
                    }
                    catch 
                    { }
                }
            }

            // The name set is taken once before the loop. UP members use prefix plus the raw
            // member name, with no underscore removal or capitalizing, and null values become
            // empty strings.
            var hs = props.Select(p => p.Item1).ToHashSet();
            foreach (var bm in sourceObject.ClassInfo.Members)
            {
                if (bm.Name.StartsWith("UP")
                    && !hs.Contains(prefix + bm.Name))
                {
                    props.Add((prefix + bm.Name, bm.GetValue(sourceObject)?.ToString() ?? ""));
                }
            }

            return props;
        }

        /// <summary>
        /// Fügt die leeren Standardplatzhalter für Betreffzeilen hinzu, sofern noch nicht vorhanden.
        /// </summary>
        public static T AddBetreffProps<T>(this T props) where T : List<(string, string)>
        {
            // The same list instance is returned, typed as the caller's list type, so calls can be
            // chained.
            props.AddUnique(("BetreffV", ""));//VG = gleicher Betreff wie Vorgang
            props.AddUnique(("BetreffH", ""));//gleicher Betreff wie Hinweis
            props.AddUnique(("Betreff", "")); //Betreffzeile in Doppelpunktsyntax
            return props;
        }


        /// <summary>
        /// Gibt ein Land zurück. Existiert das Land schon, dann wird es anhand seines Namens zurückgegeben, ansonsten wird es erst erzeugt.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="os"></param>
        /// <returns></returns>
        public static Country? GetOrCreateCountry(this IObjectSpace os, string name)
        {
            // An empty name yields null. Lookup and a new country both use the trimmed name.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Here truncation comes before Trim, the reverse of GetOrCreateSBOOid and
            // GetOrCreateCategory, so a name with leading blanks can end up shorter than 100
            // characters. A created country exists only in os until the caller commits.
            var trimmed = name.TrimToMaxLength(100)?.Trim();
            Country? res = os.FirstOrDefault<Country>(x => x.Name == trimmed);
            if (res == null)
            {
                res = os.CreateObject<Country>();
                res.Name = trimmed;
            }
            return res;
        }

        /// <summary>
        /// Gibt ein Objekt vom Typ T zurück. Existiert das Objekt schon, dann wird es anhand seines Namens zurückgegeben, ansonsten wird es erst erzeugt.
        /// </summary>
        public static T? GetOrCreateSBOOid<T>(this IObjectSpace os, string name) where T : SimpleBaseObjectOid
        {
            // A blank name gives null. The name is trimmed and cut to 100 characters before the
            // exact-match lookup, and a newly created T gets that same text, so later calls with
            // the same input look for the same stored name.
            if (name.IsEmptyOrWhiteSpace())
            {
                return null;
            }
            var trimmed = name.Trim().TrimToMaxLength(100);
            T? res = os.FirstOrDefault<T>(x => x.Name == trimmed);
            
            if (res is null)
            {
                res = os.CreateObject<T>();
                res.Name = trimmed;
            }
            return res;
        }

        /// <summary>
        /// Gibt eine Kategorie zurück. Existiert sie schon, dann wird sie anhand ihres Namens zurückgegeben, ansonsten wird sie erst erzeugt.
        /// </summary>
        public static Module.BusinessObjects.Category? GetOrCreateCategory(this IObjectSpace os, string? name)
        {
            // Same get-or-create rule as GetOrCreateSBOOid, applied to categories: trim, cut to
            // 100 characters, match exactly, else create in os.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            var trimmed = name.Trim().TrimToMaxLength(100);
            Module.BusinessObjects.Category? res = os.FirstOrDefault<Module.BusinessObjects.Category>(x => x.Name == trimmed);
            if (res == null)
            {
                res = os.CreateObject<Module.BusinessObjects.Category>();
                res.Name = trimmed;
            }
            return res;
        }


        /// <summary>
        /// Holt die Title-Eigenschaft des ersten Kontakts mit gleichem FirstName, sofern dort gesetzt; sonst die eigene
        /// </summary>
        /// <param name="contact"></param>
        public static string GetTitleFromFirstName(this Contact contact)
        {
            // Takes the title from the first contact found with the same first name; the query
            // does not exclude this contact, so it may find itself. A blank first name, no match
            // or a blank title on the match all fall back to the contact's own Title. No order is
            // applied, so among several namesakes the first row the query returns decides.
            if (string.IsNullOrWhiteSpace(contact.FirstName))
            {
                return contact.Title;
            }
            var sameFirstNameContact = contact.Session.Query<Contact>().FirstOrDefault(x => x.FirstName == contact.FirstName);
            if (sameFirstNameContact != null)
            {
                var title = sameFirstNameContact.Title;
                if (title.IsNotEmptyOrWhiteSpace())
                {
                    return title;
                }
            }
            return contact.Title;
        }

        /// <summary>
        /// Berechnet die Arbeitszeit des Users VON 00:00 BIS 24:00 am Tag des übergebenen Datums
        /// </summary>
        /// <param name="user"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        public static int GetWorkTimeUserFromDateInMinutes(this DevExpress.Persistent.BaseImpl.PermissionPolicy.PermissionPolicyUser user, DateTime date)
        {
            // Returns a flat 480 minutes for any weekday, and 0 for weekend days, a null user or a
            // date before the hard-coded lower bound. The user is not otherwise consulted.
            if (user is null || date < new DateTime(2000, 1, 1))
            {
                return 0;
            }
            if (date.IsWeekend())
            {
                return 0;
            }

            return 480;
        }



        /// <summary>
        /// checks if this TaskEntry.File.FullName is used in a different TaskEntry
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public static bool IsFileInOtherTasks(this TaskEntry entry)
        {
            // Searches only the entry's own session; the overload taking an XafApplication extends
            // the check to an unsecured object space. The entry itself is excluded by Oid, and a
            // missing file or blank full name returns false.
            var fullName = entry.File?.FullName;
            if (fullName.IsEmptyOrWhiteSpace())
            {
                return false;
            }
            var oid = entry.Oid;
            return entry.Session
                        .Query<TaskEntry>()
                        .Any(x => x.File.FullName == fullName && x.Oid != oid);
        }

        /// <summary>
        /// Liefert alle anderen TaskEntry-Objekte, die auf dieselbe File.FullName
        /// verweisen wie dieses Objekt (ohne dieses selbst).
        /// </summary>
        public static IReadOnlyList<TaskEntry> GetLinkedEntries(this TaskEntry entry)
        {
            // Same match rule as IsFileInOtherTasks, but returns the matching entries, loaded
            // through the entry's session; an entry without a file path gives an empty array.
            var path = entry.File?.FullName;
            if (path.IsEmptyOrWhiteSpace())
            {
                return Array.Empty<TaskEntry>();
            }
            var oid = entry.Oid;
            return entry.Session
                        .Query<TaskEntry>()
                        .Where(x => x.File.FullName == path && x.Oid != oid)
                        .ToList();
        }


        /// <summary>
        /// Öffnet einen ObjectSpace ohne Berechtigungsprüfung, sofern der Provider das unterstützt,
        /// ansonsten einen gewöhnlichen ObjectSpace.
        /// 
        /// HINWEIS: Caller ist verantwortlich für das Disposing (using var objectSpace = application.CreateUnsecuredObjectSpace()).
        /// </summary>
        public static IObjectSpace CreateUnsecuredObjectSpace(this XafApplication application)
        {
            // Support is detected by the provider's type. Without INonsecuredObjectSpaceProvider,
            // the fallback is a normal object space for TaskEntry in which security still applies,
            // so callers cannot count on seeing every record.
            return application.ObjectSpaceProvider is INonsecuredObjectSpaceProvider nopr
                ? nopr.CreateNonsecuredObjectSpace()
                : application.CreateObjectSpace(typeof(TaskEntry));
        }

        /// <summary>
        /// Variante des IsFileInOtherTasks:
        /// prüft zuerst in der eigenen Session, öffnet sonst einen frischen UnsecuredObjectSpace
        /// und fragt dort nach Vorkommen desselben FullName in 'TaskEntry'.
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="application"></param>
        /// <returns></returns>
        public static bool IsFileInOtherTasks(this TaskEntry? entry, XafApplication application)
        {
            // The check in the entry's own session runs first. The unsecured space is created only
            // when that check finds nothing, and the using declaration disposes it when the method
            // returns.
            if (entry.IsFileInOtherTasks())
            {
                return true;
            }
            if (entry?.File == null || entry.File.FullName.IsEmptyOrWhiteSpace())
            {
                return false;
            }
            using var os = application.CreateUnsecuredObjectSpace();
            return entry.IsFileInOtherTasks(os);
        }

        /// <summary>
        /// Variante des IsFileInOtherTasks, die im übergebenen 'unsecuredObjectSpace' sucht.
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="unsecuredObjectSpace"></param>
        /// <returns></returns>
        public static bool IsFileInOtherTasks(this TaskEntry? entry, IObjectSpace unsecuredObjectSpace)
        {
            var path = entry?.File?.FullName;
            if (path.IsEmptyOrWhiteSpace())
            {
                return false;
            }
            // The null-forgiving operator relies on the path check above: a non-blank path means
            // both entry and File were non-null.
            var oid = entry!.Oid;
            return unsecuredObjectSpace
                .GetObjectsQuery<TaskEntry>()
                .Any(x => x.File.FullName == path && x.Oid != oid);
        }

        /// <summary>
        /// Liefert die Oids der Einträge mit derselben Datei, die zwar vorhanden sind,
        /// aber von der Rolle des Users nicht gelesen werden können.
        /// </summary>
        public static IReadOnlyList<Guid> GetUnreadableLinkedEntryOids(
            this TaskEntry entry,
            IObjectSpace unsecuredObjectSpace,
            IEnumerable<TaskEntry> readableLinkedEntries)
        {
            var path = entry.File?.FullName;
            if (path.IsEmptyOrWhiteSpace())
            {
                return Array.Empty<Guid>();
            }
            // The unsecured query returns every other entry on the same file, together with its
            // task and branch keys, regardless of the user's permissions. Comparing it with the
            // readable set shows which entries the user cannot see. Branch keys are projected as
            // nullable so that entries whose task has no branch can still be compared.
            var oid = entry.Oid;

            // nur Oid, Task-Oid und Branch-Oid werden selektiert
            var others =
                unsecuredObjectSpace.GetObjectsQuery<TaskEntry>()
                .Where(x => x.File.FullName == path && x.Oid != oid)
                .Select(x => new
                {
                    x.Oid,
                    TaskOid = x.Task.Oid,
                    BranchOid = (int?)x.Task.Branch.Oid
                })
                .ToList();

            var ownTaskOid = entry.Task?.Oid;

            // readableLinkedEntries must not contain the same Oid twice, because ToDictionary
            // throws on duplicate keys. Entries without a task are left out here and so count as
            // unreadable below.
            var readable = readableLinkedEntries
                .Where(x => x.Task != null)
                .ToDictionary(
                    x => x.Oid,
                    x => (TaskOid: x.Task.Oid, BranchOid: x.Task.Branch?.Oid));

            // An entry missing from the readable set is always reported. A readable entry is
            // reported only when the own task is known and the entry is not both on the own task
            // and matching its readable copy's task and branch. Example: with own task T, a linked
            // entry on T with matching task and branch is not reported, while a readable entry on
            // another task U is reported, because ownTaskIsSource is false. Without an own task,
            // no readable entry is reported.
            var candidates = others
                .Where(x =>
                {
                    if (!readable.TryGetValue(x.Oid, out var rTask))
                    {
                        // nicht im Readable-Set sichtbar
                        return true;
                    }
                    bool sameTaskAndBranch = x.TaskOid == rTask.TaskOid && x.BranchOid == rTask.BranchOid;
                    if (ownTaskOid.HasValue)
                    {
                        bool ownTaskIsSource = x.TaskOid == ownTaskOid.Value;
                        return !(ownTaskIsSource && sameTaskAndBranch);
                    }
                    return false;
                })
                .Select(x => x.Oid)
                .Distinct()
                .ToList();

            // Distinct removes repeated Oids; otherwise the order follows the unsecured query.
            return candidates;
        }

        /// <summary>
        /// Kopieren ist bei Outlook-Terminen und bei Einträgen mit E-Mail-Entwurf nicht möglich.
        /// </summary>
        public static bool CanCopyToOtherTask(this TaskEntry entry)
        {
            // Copying is refused only for appointments that IsOutlookAppointment recognizes and
            // for entries with an e-mail draft; other appointments can be copied.
            // IsOutlookAppointment returns true on its own errors, so such an error also refuses
            // the copy, while an exception raised in this method itself allows it.
            try
            {
                if (entry.IsOutlookAppointment())
                {
                    return false;
                }
                if (entry.EmailDraftDocument is not null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            return true;
        }

        /// <summary>
        /// Move (Verschieben) ist bei Terminen und bei Einträgen mit E-Mail-Entwurf nicht möglich.
        /// </summary>
        public static bool CanMoveToOtherTask(this TaskEntry entry)
        {
            // Stricter than CanCopyToOtherTask: every appointment is refused, not only the
            // recognized ones. An exception is saved and the move is allowed.
            try
            {
                if (entry.Type == EntryType.Appointment)
                {
                    return false;
                }
                if (entry.EmailDraftDocument is not null)
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            return true;
        }

        /// <summary>
        /// Medientypen, die beim Verlinken auf einen anderen Task ihren Ersteller behalten:
        /// Telefonate sowie ausgehende und interne E-Mails.
        /// </summary>
        public static bool KeepsCreatorWhenLinked(this TaskEntry taskEntry)
        {
            // Phone calls keep their creator in any direction, and e-mails only when outgoing or
            // internal. Incoming e-mails and every other entry type do not.
            return taskEntry.Type == EntryType.PhoneCall
                   || (taskEntry.Type == EntryType.Email
                       && (taskEntry.Direction == EntryDirection.Outgoing
                           || taskEntry.Direction == EntryDirection.Intern));
        }

        /// <summary>
        /// Copies an entry into os for destinationTask, after first loading the source into os so
        /// the clone lives in the same object space. Without keepOriginalCreator, an entry date
        /// that was never stored is cleared on the clone. With it, the four audit fields are copied
        /// from the source. Task is set explicitly afterwards. An appointment is cloned as an
        /// object of its own and pointed at the destination task and that task's contact, so the
        /// clone does not share the source's appointment.
        /// </summary>
        public static TaskEntry GetTaskEntryClone(this TaskEntry taskEntry, IObjectSpace os, Task destinationTask, bool keepOriginalCreator = false)
        {
            var cloner = new DevExpress.Persistent.Base.Cloner();
            var te = os.GetObject(taskEntry);

            TaskEntry newTE = (TaskEntry)cloner.CloneTo(te, typeof(TaskEntry)); // Hinweis: property "task" wird in der Clone-Operation nicht mitgeschrieben
            if (!keepOriginalCreator)
            {
                if (te.GetStoredEntryDate() == null)
                {
                    newTE.EntryDate = null;
                }
            }

            if (keepOriginalCreator)
            {
                newTE.CreatedBy = te.CreatedBy;
                newTE.CreatedOn = te.CreatedOn;
                newTE.UpdatedBy = te.UpdatedBy;
                newTE.UpdatedOn = te.UpdatedOn;
            }


            newTE.Task = destinationTask;
            if (newTE.Type == EntryType.Appointment)
            {
                // The appointment is taken from the caller's instance and loaded into os, and the
                // clone's Appointment is then replaced with the fresh copy.
                var tat = os.GetObject(taskEntry.Appointment);

                Appointment newOfaulEvent = (Appointment)cloner.CloneTo(tat, typeof(Appointment));

                newOfaulEvent.Task = destinationTask;
                newOfaulEvent.Contact = destinationTask.Contact;
                newTE.Appointment = newOfaulEvent;
            }
            return newTE;
        }

        /// <summary>
        /// True only for appointment entries whose lower-cased text contains the marker, so any
        /// letter case in the text matches. An exception is saved and treated as true, which makes
        /// CanCopyToOtherTask refuse the copy.
        /// </summary>
        public static bool IsOutlookAppointment(this TaskEntry entry)
        {
            try
            {
                return entry.Type == EntryType.Appointment && entry.Text != null && entry.Text.ToLower().Contains("outlook:");
            }
            catch (Exception ex)
            {
                ex.Save();
            }
            return true;
        }

        /// <summary>
        /// Extracts the run of word characters after the marker. The text is lower-cased before
        /// matching and the captured id is upper-cased afterwards, so the marker followed by "ab12"
        /// and a space yields "AB12", and the id's original case is lost. A null entry, no marker,
        /// no match or any exception gives an empty string.
        /// </summary>
        public static string GetOutlookEntryID(this TaskEntry entry)
        {
            if (entry.IsNull())
            {
                return string.Empty;
            }
            try
            {
                if (entry.Text.ContainsEquivalenceTo("outlook:"))
                {
                    System.Text.RegularExpressions.Match regexMatch = System.Text.RegularExpressions.Regex.Match(entry.Text.IfEmpty("").ToLower(), "outlook:(?'eid'[\\w\\d]+)");
                    if (regexMatch.Success)
                    {
                        return regexMatch.Groups["eid"].Value.ToUpper();
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the resource-id XML with the Guid type's full name as Type and the user's Id as
        /// Value, with lines separated by CR LF. A null user or null Id gives the outer element
        /// with no ResourceId child.
        /// </summary>
        public static string ToResourceIdString(this ApplicationUser? user)
        {
            if (user?.Id == null)
            {
                return "<ResourceIds>\r\n</ResourceIds>";

            }
            return "<ResourceIds>\r\n<ResourceId Type=\"" + typeof(Guid).FullName + "\" Value=\"" + user.Id + "\" />\r\n</ResourceIds>";
        }

        /// <summary>
        /// fügt ein TaskEntry hinzu und belegt das Phonecall-Objekt
        /// </summary>
        /// <param name="task"></param>
        /// <param name="os"></param>
        /// <param name="contact"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public static TaskEntry AddTaskEntryPhoneCall(this Task task, IObjectSpace os, Contact contact, EntryDirection direction)
        {
            // The new entry and the call reference each other in both directions. The contact is
            // mapped into os and set on the call only, and the entry reaches the task through
            // task.Entries.
            var entry = os.CreateObject<TaskEntry>();
            var phoneCall = os.CreateObject<PhoneCall>();
            phoneCall.Contact = os.GetObject(contact);
            phoneCall.Direction = direction;
            phoneCall.TaskEntry = entry;
            entry.PhoneCall = phoneCall;
            task.Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Incoming calls from the same number at most this far apart are merged by
        /// CreatePhoneCallAndCommitAsync: a call at t and one at t + 45 s give one PhoneCall, while
        /// one at t + 61 s gives a new one. The window is measured from the last call's Date, which
        /// each merge moves forward, so a steady chain of calls keeps merging.
        /// </summary>
        public static readonly TimeSpan IncomingPhoneCallMergeWindow = TimeSpan.FromSeconds(60);

        /// <summary>
        /// hängt das Telefonat als neuen Eintrag an den Task an
        /// </summary>
        /// <param name="phoneCall"></param>
        /// <param name="os">Task Objectspace</param>
        /// <param name="task"></param>
        /// <param name="contact"></param>
        public static void AddPhoneCallToTask(
            this PhoneCall phoneCall,
            IObjectSpace os,
            Task task,
            Contact? contact = null)
        {
            // A null call or task does nothing. Both are loaded into os first, and a given contact
            // replaces the call's contact. The call's text moves to the new entry and is cleared
            // on the call, so a second call of this method for the same call creates an entry
            // without text.
            if (phoneCall is null || task is null)
            {
                return;
            }

            var t = os.GetObject(task);
            var p = os.GetObject(phoneCall);
            if (contact is not null)
            {
                p.Contact = os.GetObject(contact);
            }
            var entry = os.CreateObject<TaskEntry>();
            entry.PhoneCall = p;
            entry.Task = t;
            t.Entries.Add(entry);
            p.TaskEntry = entry;
            entry.Text = p.Text;
            p.Text = null; // Move it from PhoneCall to Entry
        }

        /// <summary>
        /// speichert mit Konfliktprüfung und ruft danach AddOrOpenTask auf
        /// </summary>
        /// <param name="phoneCall"></param>
        /// <param name="application"></param>
        /// <param name="os"></param>
        /// <param name="frame"></param>
        /// <param name="e"></param>
        public static void AddOrOpenTaskWithConflictCheck(
            this PhoneCall phoneCall,
            XafApplication application,
            IObjectSpace os,
            Frame frame,
            SimpleActionExecuteEventArgs e)
        {
            // The commit comes first so that the call is saved, with conflict handling, before
            // AddOrOpenTask maps it into the new view's object space with GetObject.
            os.CommitChangesWithConflictCheck(phoneCall, frame);
            phoneCall.AddOrOpenTask(application, e);
        }

        /// <summary>
        /// öffnet ein Detailfenster der Vorgänge. Falls noch kein Task existiert, wird ein neuer angelegt 
        /// </summary>
        /// <param name="phoneCall"></param>
        /// <param name="application"></param>
        public static void AddOrOpenTask(
            this PhoneCall phoneCall, XafApplication application,
            SimpleActionExecuteEventArgs e)
        {
            // A call already assigned to a task opens that task's detail view. Otherwise a new
            // task detail view is created, and the task takes the call's contact and subject. Only
            // contact presets run, not subject presets, and the call is attached as a new entry in
            // the view's object space. Nothing is committed here. Any exception is shown and
            // rethrown as a user-friendly exception carrying the German message.
            try
            {
                if (phoneCall.Task is not null)
                {
                    application.CreateDetailView(phoneCall.Task, e);
                }
                else
                {
                    var dv = application.CreateNewObjectAndDetailView<Task>(e);
                    var t = dv.CurrentObject as Task;
                    t.Contact = dv.ObjectSpace.GetObject(phoneCall.Contact);
                    t.Subject = phoneCall.Subject;
                    t.SetContactPresets(dv.ObjectSpace);
                    phoneCall.AddPhoneCallToTask(dv.ObjectSpace, t, phoneCall.Contact);
                }
            }
            catch (Exception ex)
            {
                ex.ShowAndThrowUserFriendlyException("Zuordnung leider nicht möglich. Bitte schließen Sie die aktuelle Ansicht und versuchen es erneut.");
            }
        }


        /// <summary>
        /// läuft im worker thread und hat keinen UI-Zugriff, erstellt für das Telefonat einen neuen Eintrag in einem neuen OS
        /// </summary>
        /// <param name="number"></param>
        /// <param name="direction"></param>
        public static async System.Threading.Tasks.Task<PhoneCall> CreatePhoneCallAndCommitAsync(
            this XafApplication application,
            string number,
            EntryDirection direction,
            Contact? contact = null)
        {
            // Runs the whole lookup and save on a thread-pool thread in its own object space,
            // which the using declaration disposes when the lambda ends. The returned PhoneCall
            // belongs to that space, which is already disposed by the time the caller receives it.
            return await System.Threading.Tasks.Task.Run(() =>
            {
                using var uow = application.CreateObjectSpace(typeof(PhoneCall)); // * do not use application.CreateSecuredObjectSpace() in worker thread! *
                var user     = application.Security?.User as ApplicationUser;
                // Without a security user the key is Guid.Empty, which disables merging unless
                // merging across users is configured.
                var currentUserOid = user is not null ? user.Oid : Guid.Empty;

                // eingehende Anrufe derselben Nummer innerhalb des Zeitfensters werden
                // zu einem Telefonat zusammengeführt
                if (direction == EntryDirection.Incoming)
                {
                    // mitarbeiterübergreifend zusammenführen, sofern konfiguriert
                    var numberMatches = GlobalConfig.Instance.PhoneQueueMergeAcrossUsers || currentUserOid != Guid.Empty;
                    if (numberMatches)
                    {
                        var phoneQueue = uow.GetObjectsQuery<PhoneCall>()
                            .Where(p => p.Direction == EntryDirection.Incoming && p.Number == number);

                        // When merging is per user, only calls created by the same user are
                        // considered, and calls without CreatedBy never match.
                        if (!GlobalConfig.Instance.PhoneQueueMergeAcrossUsers)
                        {
                            phoneQueue = phoneQueue.Where(p => p.CreatedBy != null && p.CreatedBy.Oid == currentUserOid);
                        }

                        var lastCall = phoneQueue
                            .OrderByDescending(p => p.Date)
                            .FirstOrDefault();

                        // The newest matching call is merged when its Date is at most
                        // IncomingPhoneCallMergeWindow old. Merging only moves its Date to now and
                        // commits; contacts are not touched and no new call is created.
                        if (lastCall is not null && DateTime.Now - lastCall.Date <= IncomingPhoneCallMergeWindow)
                        {
                            lastCall.Date = DateTime.Now;
                            uow.CommitChanges();
                            return lastCall;
                        }
                    }
                }

                // Contacts are searched with the fixed region argument. When nothing matches, the
                // number starts with "0" and no contact was passed in, one leading zero is dropped
                // and the search repeated, so "0123" is retried as "123".
                var contactOids = uow.FindContacts(number, "DE");
                if (!contactOids.Any() && number.StartsWith("0") && contact.IsNull())
                {
                    // try if number starts with 0 and doesnt exist in PhoneNumbers, remove 0 one time
                    contactOids = uow.FindContacts(number.Substring(1), "DE");
                }
                PhoneCall call = uow.CreateObject<PhoneCall>();
                call.Number = number;
                call.Date = DateTime.Now;
                call.Direction = direction;
                // Without a given contact, every matched contact is added to Contacts, and Contact
                // is set only for exactly one match. A given contact is set directly, and Contacts
                // stays untouched.
                if (contact.IsNull())
                {
                    var query = uow.GetObjectsQuery<Contact>().Where(c => contactOids.Contains(c.Oid));
                    if (query.Any())
                    {
                        call.Contacts.AddRange(query);
                    }
                    if (query.Count() == 1)
                    {
                        call.Contact = query.First();
                    }
                }
                else
                {
                    call.Contact = uow.GetObject(contact);
                }

                uow.CommitChanges();

                return call;
            });
        }





        /// <summary>
        /// Kopiert die Indexwerte, Betreffzeile, Kontakt und Posteingangsbereich von einem Task in gegebene Optionen.
        /// </summary>
        /// <param name="fpo"></param>
        /// <param name="os"></param>
        /// <param name="task"></param>
        public static void PopulateFromTask(this FilePathOptions fpo, IObjectSpace os, Task task)
        {
            // Null arguments throw ArgumentNullException. Every field is overwritten, with null
            // where the task's value is null, and each reference is mapped into os so the options
            // hold objects of that object space. ApplyToTask is the reverse copy.
            if (fpo == null)
                throw new ArgumentNullException(nameof(fpo));
            if (os == null)
                throw new ArgumentNullException(nameof(os));
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            fpo.Index1 = task.Index1 == null ? null : os.GetObject(task.Index1);
            fpo.Index2 = task.Index2 == null ? null : os.GetObject(task.Index2);
            fpo.Index3 = task.Index3 == null ? null : os.GetObject(task.Index3);
            fpo.Index4 = task.Index4 == null ? null : os.GetObject(task.Index4);
            fpo.Index5 = task.Index5 == null ? null : os.GetObject(task.Index5);
            fpo.Index6 = task.Index6 == null ? null : os.GetObject(task.Index6);
            fpo.Branch = task.Branch == null ? null : os.GetObject(task.Branch);
            fpo.Contact = task.Contact == null ? null : os.GetObject(task.Contact);
            fpo.DocumentSubject = task.Subject == null ? null : os.GetObject(task.Subject);
        }

        /// <summary>
        /// Kopiert die Indexwerte, Betreffzeile, Kontakt und Posteingangsbereich von gegebenen Optionen in einen Task.
        /// </summary>
        /// <param name="fpo"></param>
        /// <param name="os"></param>
        /// <param name="task"></param>
        public static void ApplyToTask(this FilePathOptions fpo, IObjectSpace os, Task task)
        {
            if (fpo == null)
                throw new ArgumentNullException(nameof(fpo));
            if (os == null)
                throw new ArgumentNullException(nameof(os));
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            // Overwrites all nine fields, clearing those the options leave null. SetSubjectPresets
            // then runs with index defaults enabled, so a subject preset with non-null index
            // defaults replaces the index values just copied, and on a new task also the branch.
            task.Index1 = fpo.Index1 == null ? null : os.GetObject(fpo.Index1);
            task.Index2 = fpo.Index2 == null ? null : os.GetObject(fpo.Index2);
            task.Index3 = fpo.Index3 == null ? null : os.GetObject(fpo.Index3);
            task.Index4 = fpo.Index4 == null ? null : os.GetObject(fpo.Index4);
            task.Index5 = fpo.Index5 == null ? null : os.GetObject(fpo.Index5);
            task.Index6 = fpo.Index6 == null ? null : os.GetObject(fpo.Index6);
            task.Branch = fpo.Branch == null ? null : os.GetObject(fpo.Branch);
            task.Contact = fpo.Contact == null ? null : os.GetObject(fpo.Contact);
            task.Subject = fpo.DocumentSubject == null ? null : os.GetObject(fpo.DocumentSubject);

            task.SetSubjectPresets(os);
        }

        /// <summary>
        /// erzeugt Dateipfad-Optionen für den Task mit Kontakt, Vorlagenpfad und Betreff
        /// </summary>
        /// <param name="task"></param>
        /// <param name="os"></param>
        /// <param name="sourceFile"></param>
        /// <param name="subject">Gegebenenfalls der Betreff; sonst der Dateiname ohne Endung</param>
        /// <returns></returns>
        public static FilePathOptions GetFilePathOptions(this Task task, IObjectSpace os, string sourceFile, string subject = "", Contact? overrideContact = null)
        {
            // The options object is created with new rather than through os; only the referenced
            // task and contact are mapped into os. overrideContact takes precedence over the
            // task's contact, and without either the contact stays unset. A blank subject falls
            // back to the template file name without extension, so "Offer.docx" gives "Offer".
            var fpo = new FilePathOptions();
            fpo.Task = os.GetObject(task);

            var contact = overrideContact ?? task.Contact;
            if (contact != null)
            {
                fpo.Contact = os.GetObject(contact);
            }

            fpo.TemplatePath = sourceFile;
            fpo.DocumentSubject = subject.IfEmptyOrWhiteSpace(Path.GetFileNameWithoutExtension(sourceFile));
            return fpo;
        }


        /// <summary>
        /// fügt einen TaskEntry hinzu
        /// </summary>
        /// <param name="task"></param>
        /// <param name="os"></param>
        /// <returns></returns>
        public static TaskEntry AddTaskEntry(this Task task, IObjectSpace os)
        {
            // Sets the entry's Task to the task loaded into os but does not add the entry to
            // task.Entries itself, unlike AddTaskEntryPost, and copies no contact or type.
            var entry = os.CreateObject<TaskEntry>();
            entry.Task = os.GetObject(task);
            return entry;
        }

        /// <summary>
        /// fügt einen TaskEntry vom Type Post hinzu (für Ausgehendes und Eingehendes), Kontakt des Tasks wird übernommen
        /// </summary>
        /// <param name="task"></param>
        /// <param name="os"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        public static TaskEntry AddTaskEntryPost(this Task task, IObjectSpace os, EntryDirection direction)
        {
            // Adds the entry through task.Entries without setting entry.Task directly. The task's
            // contact, if any, is mapped into os and copied, and the type is fixed to Post for
            // either direction.
            var entry = os.CreateObject<TaskEntry>();
            if (task.Contact != null)
            {
                entry.Contact = os.GetObject(task.Contact);
            }
            entry.Direction = direction;
            entry.Type = EntryType.Post;
            task.Entries.Add(entry);
            return entry;
        }


        /// <summary>
        /// A null object space throws, and three blank parts return null without querying.
        /// Otherwise the first contact whose first name, last name and company name all equal the
        /// arguments exactly is returned, so a contact that differs in any one part, even by
        /// spacing, is not reported.
        /// </summary>
        public static Contact? CheckForPossibleContactDuplicate(this IObjectSpace uow, string first, string last, string company)
        {
            if (uow == null)
            {
                throw new ArgumentNullException(nameof(uow));
            }
            if (string.IsNullOrWhiteSpace(first) && string.IsNullOrWhiteSpace(last) && string.IsNullOrWhiteSpace(company))
            {
                return null;
            }
            return uow
                    .GetObjectsQuery<Contact>()
                    .FirstOrDefault(c => c.FirstName == first && c.LastName == last && c.CompanyName == company);
        }



    }
}
