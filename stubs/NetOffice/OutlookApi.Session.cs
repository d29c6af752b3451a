// Stand-in for NetOffice Outlook (NetOffice.OutlookApi): application, session, stores, folders, explorer and
// inspector. Outlook does not run here: one in-memory session, shared by every Application, holds the folders
// and items, so the product's Outlook code runs and its results can be read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NetOffice.OutlookApi.Enums;

namespace NetOffice.OutlookApi
{
    public partial class _Application : COMObject
    {
    }

    /// <summary>Outlook. Every instance works on the same in-memory session, as every COM proxy reaches the one running Outlook.</summary>
    public partial class Application : _Application
    {
        private static readonly object SyncRoot = new object();
        private static NameSpace _session;

        public Application()
        {
        }

        /// <summary>Host member (no Outlook API): drops the in-memory session, e.g. between tests.</summary>
        public static void ResetInMemorySession()
        {
            lock (SyncRoot) _session = null;
        }

        public NameSpace Session
        {
            get
            {
                lock (SyncRoot)
                    return _session ??= new NameSpace();
            }
        }

        public NameSpace GetNamespace(string type)
        {
            if (!string.Equals(type, "MAPI", StringComparison.OrdinalIgnoreCase))
                throw new COMException($"Namespace '{type}' is not supported; Outlook knows only MAPI.");
            return Session;
        }

        public string Name => "Outlook";

        /// <summary>
        /// Outlook's CreateItem also makes task, note, journal, post and distribution-list items.
        /// This stub throws a COMException for any type other than mail, appointment and contact.
        /// The same limit applies to Items.Add through MAPIFolder.CreateItem.
        /// </summary>
        public object CreateItem(OlItemType itemType)
        {
            var session = Session;
            switch (itemType)
            {
                case OlItemType.olMailItem:
                    return new MailItem(session, session.GetDefaultFolder(OlDefaultFolders.olFolderDrafts));
                case OlItemType.olAppointmentItem:
                    return new AppointmentItem(session, session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar));
                case OlItemType.olContactItem:
                    return new ContactItem(session, session.GetDefaultFolder(OlDefaultFolders.olFolderContacts));
                default:
                    throw new COMException($"Creating items of type {itemType} is not supported by the in-memory Outlook.");
            }
        }

        public Explorer ActiveExplorer() => Session.Explorer;

        /// <summary>The inspector shown last and not closed yet, or null.</summary>
        public Inspector ActiveInspector() => Session.OpenInspectors.LastOrDefault();

        /// <summary>
        /// Outlook's Quit closes the application. This stub only closes the open inspectors without
        /// saving them. The in-memory session and its folders and items stay in place.
        /// </summary>
        public void Quit()
        {
            foreach (var inspector in Session.OpenInspectors.ToArray())
                inspector.Close(OlInspectorClose.olDiscard);
        }
    }

    public partial class _NameSpace : COMObject
    {
    }

    /// <summary>The MAPI session: one in-memory store with Outlook's default folders.</summary>
    public partial class NameSpace : _NameSpace
    {
        private readonly List<Store> _stores = new List<Store>();
        internal readonly List<Inspector> OpenInspectors = new List<Inspector>();

        internal NameSpace()
        {
            DefaultStore = new Store(this, "Outlook");
            _stores.Add(DefaultStore);
            Explorer = new Explorer(this);
            Categories = new Categories();
            Accounts = new Accounts();
        }

        public Application Application => new Application();

        public string Type => "MAPI";

        public Store DefaultStore { get; }

        public IEnumerable<Store> Stores => _stores.ToArray();

        internal Explorer Explorer { get; }

        public Categories Categories { get; }

        public Accounts Accounts { get; }

        /// <summary>Host member (no Outlook API): adds another store (mailbox, PST, public folders).</summary>
        public Store AddStore(string displayName, OlExchangeStoreType storeType = OlExchangeStoreType.olNotOnExchange)
        {
            var store = new Store(this, displayName) { ExchangeStoreType = storeType };
            lock (_stores) _stores.Add(store);
            return store;
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType) => DefaultStore.GetDefaultFolder(folderType);

        public MAPIFolder GetFolderFromID(string entryIDFolder, object entryIDStore = null)
        {
            var folder = AllFolders().FirstOrDefault(f => f.EntryID == entryIDFolder
                && (entryIDStore == null || string.IsNullOrEmpty(entryIDStore as string) || f.StoreID == (string)entryIDStore));
            return folder ?? throw new COMException($"The folder '{entryIDFolder}' could not be found.", unchecked((int)0x8004010F));
        }

        public object GetItemFromID(string entryIDItem, object entryIDStore = null)
        {
            foreach (var folder in AllFolders())
            {
                if (entryIDStore is string storeId && storeId.Length > 0 && folder.StoreID != storeId) continue;
                var item = folder.FindByEntryID(entryIDItem);
                if (item != null) return item;
            }
            throw new COMException($"The item '{entryIDItem}' could not be found.", unchecked((int)0x8004010F));
        }

        /// <summary>Opens an Outlook .msg file as an item that lives in no folder.</summary>
        public object OpenSharedItem(string path) => MsgFiles.Read(this, path);

        /// <summary>Shows Outlook's folder picker: a small dialog listing the session's folders. Null when cancelled.</summary>
        public MAPIFolder PickFolder() => FolderPicker.Pick(AllFolders().ToList());

        internal IEnumerable<MAPIFolder> AllFolders()
        {
            Store[] stores;
            lock (_stores) stores = _stores.ToArray();
            return stores.SelectMany(s => s.AllFolders());
        }

        internal void InspectorOpened(Inspector inspector)
        {
            lock (OpenInspectors)
            {
                OpenInspectors.Remove(inspector);
                OpenInspectors.Add(inspector);
            }
        }

        internal void InspectorClosed(Inspector inspector)
        {
            lock (OpenInspectors) OpenInspectors.Remove(inspector);
        }
    }

    public partial class Store : COMObject
    {
        private readonly Dictionary<OlDefaultFolders, MAPIFolder> _defaultFolders = new Dictionary<OlDefaultFolders, MAPIFolder>();

        internal Store(NameSpace session, string displayName)
        {
            Session = session;
            DisplayName = displayName;
            StoreID = Ids.NewStoreId();
            RootFolder = new MAPIFolder(session, this, null, displayName, OlItemType.olMailItem);
        }

        public NameSpace Session { get; }

        public string DisplayName { get; set; }

        public string StoreID { get; }

        public OlExchangeStoreType ExchangeStoreType { get; set; } = OlExchangeStoreType.olNotOnExchange;

        internal MAPIFolder RootFolder { get; }

        public MAPIFolder GetRootFolder() => RootFolder;

        /// <summary>
        /// Outlook's default folders exist in the store from the start. Here each one is added
        /// under the root folder only when first requested, so the root's Folders collection lists
        /// them in the order they were asked for.
        /// </summary>
        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType)
        {
            lock (_defaultFolders)
            {
                if (_defaultFolders.TryGetValue(folderType, out var folder))
                    return folder;
                var (name, itemType) = DefaultFolderInfo(folderType);
                folder = RootFolder.AddSubFolder(name, itemType);
                _defaultFolders[folderType] = folder;
                return folder;
            }
        }

        internal IEnumerable<MAPIFolder> AllFolders()
        {
            var stack = new Stack<MAPIFolder>();
            stack.Push(RootFolder);
            while (stack.Count > 0)
            {
                var folder = stack.Pop();
                yield return folder;
                foreach (var sub in folder.SubFolderList().Reverse())
                    stack.Push(sub);
            }
        }

        private static (string, OlItemType) DefaultFolderInfo(OlDefaultFolders folderType)
        {
            switch (folderType)
            {
                case OlDefaultFolders.olFolderDeletedItems: return ("Deleted Items", OlItemType.olMailItem);
                case OlDefaultFolders.olFolderOutbox: return ("Outbox", OlItemType.olMailItem);
                case OlDefaultFolders.olFolderSentMail: return ("Sent Items", OlItemType.olMailItem);
                case OlDefaultFolders.olFolderInbox: return ("Inbox", OlItemType.olMailItem);
                case OlDefaultFolders.olFolderCalendar: return ("Calendar", OlItemType.olAppointmentItem);
                case OlDefaultFolders.olFolderContacts: return ("Contacts", OlItemType.olContactItem);
                case OlDefaultFolders.olFolderJournal: return ("Journal", OlItemType.olJournalItem);
                case OlDefaultFolders.olFolderNotes: return ("Notes", OlItemType.olNoteItem);
                case OlDefaultFolders.olFolderTasks: return ("Tasks", OlItemType.olTaskItem);
                case OlDefaultFolders.olFolderDrafts: return ("Drafts", OlItemType.olMailItem);
                default: return (folderType.ToString().Substring("olFolder".Length), OlItemType.olMailItem);
            }
        }
    }

    internal static class Ids
    {
        public static string NewEntryId() => "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        public static string NewStoreId() => "0000000038A1BB1005E5101AA1BB08002B2A56C2" + Guid.NewGuid().ToString("N").ToUpperInvariant();
    }

    public partial class MAPIFolder : COMObject
    {
        private readonly List<OutlookItem> _items = new List<OutlookItem>();
        private readonly List<MAPIFolder> _folders = new List<MAPIFolder>();
        private readonly MAPIFolder _parentFolder;

        internal MAPIFolder(NameSpace session, Store store, MAPIFolder parentFolder, string name, OlItemType defaultItemType)
        {
            Session = session;
            Store = store;
            _parentFolder = parentFolder;
            Name = name;
            DefaultItemType = defaultItemType;
            EntryID = Ids.NewEntryId();
        }

        public NameSpace Session { get; }

        public Application Application => Session.Application;

        /// <summary>The parent folder, or the session for a store's top folder.</summary>
        public object Parent => (object)_parentFolder ?? Session;

        public string Name { get; set; }

        public string EntryID { get; }

        public string StoreID => Store.StoreID;

        public Store Store { get; }

        public OlItemType DefaultItemType { get; }

        public string FolderPath => _parentFolder == null ? "\\\\" + Name : _parentFolder.FolderPath + "\\" + Name;

        public string FullFolderPath => FolderPath;

        public Items Items => new Items(this, ItemList());

        public Folders Folders => new Folders(this);

        /// <summary>
        /// The tableContents argument is ignored, so the table always holds the folder's ordinary
        /// items. Outlook's olHiddenItems would return the folder's hidden items instead.
        /// </summary>
        public Table GetTable(object filter = null, object tableContents = null)
        {
            var items = ItemList();
            if (filter is string f && f.Length > 0)
            {
                var parsed = ItemFilter.Parse(f);
                items = items.Where(parsed.Matches).ToList();
            }
            return new Table(items);
        }

        internal MAPIFolder AddSubFolder(string name, OlItemType itemType)
        {
            var folder = new MAPIFolder(Session, Store, this, name, itemType);
            lock (_folders) _folders.Add(folder);
            return folder;
        }

        internal MAPIFolder[] SubFolderList()
        {
            lock (_folders) return _folders.ToArray();
        }

        internal List<OutlookItem> ItemList()
        {
            lock (_items) return _items.ToList();
        }

        internal void AddItem(OutlookItem item)
        {
            lock (_items)
                if (!_items.Contains(item)) _items.Add(item);
        }

        internal bool RemoveItem(OutlookItem item)
        {
            lock (_items) return _items.Remove(item);
        }

        internal OutlookItem FindByEntryID(string entryId)
        {
            lock (_items) return _items.FirstOrDefault(i => i.EntryID == entryId);
        }

        internal OutlookItem CreateItem(OlItemType itemType)
        {
            switch (itemType)
            {
                case OlItemType.olMailItem: return new MailItem(Session, this);
                case OlItemType.olAppointmentItem: return new AppointmentItem(Session, this);
                case OlItemType.olContactItem: return new ContactItem(Session, this);
                default: throw new COMException($"Creating items of type {itemType} is not supported by the in-memory Outlook.");
            }
        }
    }

    public partial class Folders : COMObject, IEnumerable<MAPIFolder>
    {
        private readonly MAPIFolder _owner;

        internal Folders(MAPIFolder owner)
        {
            _owner = owner;
        }

        public int Count => _owner.SubFolderList().Length;

        /// <summary>
        /// An unknown folder name gives null here. Outlook raises an error when no subfolder has
        /// that name.
        /// </summary>
        public MAPIFolder this[object index] => index is int i
            ? _owner.SubFolderList()[i - 1]
            : _owner.SubFolderList().FirstOrDefault(f => string.Equals(f.Name, Convert.ToString(index), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only Calendar, Contacts and Tasks get their own item type. Journal, Notes and any other
        /// OlDefaultFolders value make a mail folder here, whereas Outlook creates a journal or
        /// note folder.
        /// </summary>
        public MAPIFolder Add(string name, object type = null)
            => _owner.AddSubFolder(name, type is OlDefaultFolders df ? DefaultItemTypeOf(df) : _owner.DefaultItemType);

        private static OlItemType DefaultItemTypeOf(OlDefaultFolders folder)
        {
            switch (folder)
            {
                case OlDefaultFolders.olFolderCalendar: return OlItemType.olAppointmentItem;
                case OlDefaultFolders.olFolderContacts: return OlItemType.olContactItem;
                case OlDefaultFolders.olFolderTasks: return OlItemType.olTaskItem;
                default: return OlItemType.olMailItem;
            }
        }

        public IEnumerator<MAPIFolder> GetEnumerator() => ((IEnumerable<MAPIFolder>)_owner.SubFolderList()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The items of a folder, as they were when the collection was taken.</summary>
    public partial class Items : COMObject, IEnumerable<object>
    {
        private readonly MAPIFolder _folder;
        private List<OutlookItem> _items;
        private ItemFilter _lastFind;
        private int _findPosition;

        internal Items(MAPIFolder folder, List<OutlookItem> items)
        {
            _folder = folder;
            _items = items;
        }

        public MAPIFolder Parent => _folder;

        public int Count => _items.Count;

        /// <summary>Recurring appointments are kept as single items in memory, so this only records the wish.</summary>
        public bool IncludeRecurrences { get; set; }

        public object this[object index] => index is int i
            ? _items[i - 1]
            : _items.FirstOrDefault(x => string.Equals(x.Subject, Convert.ToString(index), StringComparison.OrdinalIgnoreCase));

        /// <summary>Creates a new, unsaved item of the given type (the folder's type by default); it joins the folder on Save.</summary>
        public object Add(object type = null)
        {
            var itemType = type is OlItemType t ? t : type is int n ? (OlItemType)n : _folder.DefaultItemType;
            return _folder.CreateItem(itemType);
        }

        public object Find(string filter)
        {
            _lastFind = ItemFilter.Parse(filter);
            _findPosition = 0;
            return FindNext();
        }

        public object FindNext()
        {
            if (_lastFind == null) return null;
            while (_findPosition < _items.Count)
            {
                var item = _items[_findPosition++];
                if (_lastFind.Matches(item)) return item;
            }
            return null;
        }

        public Items Restrict(string filter)
        {
            var parsed = ItemFilter.Parse(filter);
            return new Items(_folder, _items.Where(parsed.Matches).ToList()) { IncludeRecurrences = IncludeRecurrences };
        }

        public void Sort(string property, object descending = null)
        {
            var name = property.Trim().TrimStart('[').TrimEnd(']');
            var desc = descending is bool b && b;
            var sorted = _items.OrderBy(i => i.TryGetFilterValue(name, out var v) ? v : null, Comparer<object>.Create(CompareObjects)).ToList();
            if (desc) sorted.Reverse();
            _items = sorted;
        }

        private static int CompareObjects(object x, object y)
        {
            if (x == null) return y == null ? 0 : -1;
            if (y == null) return 1;
            if (x is IComparable c && x.GetType() == y.GetType()) return c.CompareTo(y);
            return string.Compare(Convert.ToString(x), Convert.ToString(y), StringComparison.CurrentCultureIgnoreCase);
        }

        public object GetFirst()
        {
            _findPosition = 0;
            _lastFind = null;
            return _items.Count > 0 ? _items[_findPosition++] : null;
        }

        public object GetNext() => _findPosition < _items.Count ? _items[_findPosition++] : null;

        public IEnumerator<object> GetEnumerator() => _items.Cast<object>().ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A table over a folder's items with the columns asked for.</summary>
    public partial class Table : COMObject
    {
        private readonly List<OutlookItem> _items;
        private int _position;

        internal Table(List<OutlookItem> items)
        {
            _items = items;
            Columns = new Columns();
            foreach (var name in new[] { "EntryID", "Subject", "CreationTime", "LastModificationTime", "MessageClass" })
                Columns.Add(name);
        }

        public Columns Columns { get; }

        public bool EndOfTable => _position >= _items.Count;

        public int GetRowCount() => _items.Count;

        /// <summary>Up to maxRows rows from the current position, one column per entry of Columns.</summary>
        public object GetArray(int maxRows)
        {
            var rows = Math.Max(0, Math.Min(maxRows, _items.Count - _position));
            var names = Columns.Names;
            var result = new object[rows, names.Count];
            for (var r = 0; r < rows; r++)
            {
                var item = _items[_position + r];
                for (var c = 0; c < names.Count; c++)
                    result[r, c] = item.TryGetFilterValue(names[c], out var value) ? value : null;
            }
            _position += rows;
            return result;
        }

        public void MoveToStart() => _position = 0;
    }

    public partial class Columns : COMObject
    {
        internal readonly List<string> Names = new List<string>();

        public int Count => Names.Count;

        public Column Add(string name)
        {
            Names.Add(name);
            return new Column(name);
        }

        public void RemoveAll() => Names.Clear();
    }

    public partial class Column : COMObject
    {
        internal Column(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public partial class Account : COMObject
    {
        /// <summary>Host member (no Outlook API): an account sending from the given address, delivering to the store.</summary>
        public Account(string smtpAddress, string displayName, Store deliveryStore)
        {
            SmtpAddress = smtpAddress;
            DisplayName = displayName;
            UserName = displayName;
            DeliveryStore = deliveryStore;
        }

        public string SmtpAddress { get; }

        public string DisplayName { get; }

        public string UserName { get; }

        public Store DeliveryStore { get; }
    }

    public partial class Accounts : COMObject, IEnumerable<Account>
    {
        private readonly List<Account> _accounts = new List<Account>();

        public int Count => _accounts.Count;

        public Account this[int index] => _accounts[index - 1];

        /// <summary>Host member (no Outlook API): registers an account with the session.</summary>
        public void Add(Account account)
        {
            lock (_accounts) _accounts.Add(account);
        }

        public IEnumerator<Account> GetEnumerator()
        {
            lock (_accounts) return _accounts.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Category : COMObject
    {
        internal Category(string name, OlCategoryColor color)
        {
            Name = name;
            Color = color;
            CategoryID = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
        }

        public string Name { get; set; }

        public OlCategoryColor Color { get; set; }

        public string CategoryID { get; }
    }

    /// <summary>The session's master category list.</summary>
    public partial class Categories : COMObject, IEnumerable<Category>
    {
        private readonly List<Category> _categories = new List<Category>();

        public int Count => _categories.Count;

        /// <summary>By 1-based index or by name; null when no category has that name.</summary>
        public Category this[object index]
        {
            get
            {
                lock (_categories)
                    return index is int i
                        ? _categories[i - 1]
                        : _categories.FirstOrDefault(c => string.Equals(c.Name, Convert.ToString(index), StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The shortcutKey argument is ignored. Outlook assigns the given keyboard shortcut to the
        /// new category.
        /// </summary>
        public Category Add(string name, object color = null, object shortcutKey = null)
        {
            lock (_categories)
            {
                if (_categories.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                    throw new COMException($"The category '{name}' already exists.");
                var category = new Category(name, color is OlCategoryColor cc ? cc : OlCategoryColor.olCategoryColorNone);
                _categories.Add(category);
                return category;
            }
        }

        public void Remove(object index)
        {
            var category = this[index];
            lock (_categories) _categories.Remove(category);
        }

        public IEnumerator<Category> GetEnumerator()
        {
            lock (_categories) return _categories.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class _Explorer : COMObject
    {
    }

    /// <summary>Outlook's main window: the current folder and the selected items.</summary>
    public partial class Explorer : _Explorer
    {
        private readonly NameSpace _session;
        private MAPIFolder _currentFolder;

        internal Explorer(NameSpace session)
        {
            _session = session;
            Selection = new Selection();
            NavigationPane = new NavigationPane(session);
        }

        public Selection Selection { get; }

        public NavigationPane NavigationPane { get; }

        public MAPIFolder CurrentFolder
        {
            get => _currentFolder ??= _session.GetDefaultFolder(OlDefaultFolders.olFolderInbox);
            set => _currentFolder = value;
        }

        public string Caption => CurrentFolder.Name + " - Outlook";

        public void SelectFolder(MAPIFolder folder) => CurrentFolder = folder;

        public void ClearSelection() => Selection.Clear();

        /// <summary>
        /// Does nothing in this stub. In Outlook, Activate brings the explorer window to the front.
        /// </summary>
        public void Activate()
        {
        }

        /// <summary>
        /// Does nothing in this stub. In Outlook, Display shows the explorer window.
        /// </summary>
        public void Display()
        {
        }
    }

    public partial class Selection : COMObject, IEnumerable<object>
    {
        private readonly List<object> _items = new List<object>();

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public object this[int index]
        {
            get { lock (_items) return _items[index - 1]; }
        }

        /// <summary>Host member (no Outlook API): selects an item, as the user would by clicking it.</summary>
        public void Add(object item)
        {
            lock (_items)
                if (!_items.Contains(item)) _items.Add(item);
        }

        /// <summary>Host member (no Outlook API): clears the selection.</summary>
        public void Clear()
        {
            lock (_items) _items.Clear();
        }

        public IEnumerator<object> GetEnumerator()
        {
            lock (_items) return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public delegate void Inspector_CloseEventHandler();

    public partial class _Inspector : COMObject
    {
        public virtual string Caption { get; protected set; }
    }

    /// <summary>The window showing one item.</summary>
    public partial class Inspector : _Inspector
    {
        private readonly NameSpace _session;
        private WordApi.Document _wordEditor;

        internal Inspector(NameSpace session, OutlookItem item)
        {
            _session = session;
            CurrentItem = item;
        }

        public object CurrentItem { get; }

        public override string Caption
        {
            get => ((OutlookItem)CurrentItem).Subject.IfNullOrEmpty("Untitled") + " - " + ((OutlookItem)CurrentItem).KindCaption;
            protected set { }
        }

        public bool Visible { get; private set; }

        /// <summary>The item's body as a Word document; edits go back into the item's body.</summary>
        public object WordEditor
        {
            get
            {
                var item = (OutlookItem)CurrentItem;
                if (_wordEditor == null)
                    _wordEditor = WordApi.Document.ForItemBody(item.Body ?? string.Empty, text => item.SetBodyFromEditor(text));
                return _wordEditor;
            }
        }

        public event Inspector_CloseEventHandler CloseEvent;

        /// <summary>
        /// The modal argument is ignored here. Outlook's modal Display blocks the caller until the
        /// inspector closes, but this stub returns at once and only marks the inspector visible and
        /// most recent.
        /// </summary>
        public void Display(object modal = null)
        {
            Visible = true;
            _session.InspectorOpened(this);
        }

        public void Activate() => Display();

        public void Close(OlInspectorClose saveMode)
        {
            if (!Visible) return;
            // Only olSave saves the item. olPromptForSave does the same as olDiscard here: no
            // prompt is shown and nothing is saved, whereas Outlook asks the user.
            if (saveMode == OlInspectorClose.olSave)
                ((OutlookItem)CurrentItem).Save();
            Visible = false;
            _session.InspectorClosed(this);
            CloseEvent?.Invoke();
        }
    }

    public partial class NavigationPane : COMObject
    {
        internal NavigationPane(NameSpace session)
        {
            Modules = new NavigationModules(session);
        }

        public NavigationModules Modules { get; }
    }

    public partial class NavigationModules : COMObject
    {
        private readonly NameSpace _session;

        internal NavigationModules(NameSpace session)
        {
            _session = session;
        }

        public NavigationModule GetNavigationModule(OlNavigationModuleType moduleType) => new NavigationModule(_session, moduleType);
    }

    public partial class NavigationModule : COMObject
    {
        private readonly NameSpace _session;

        internal NavigationModule(NameSpace session, OlNavigationModuleType moduleType)
        {
            _session = session;
            NavigationModuleType = moduleType;
        }

        public OlNavigationModuleType NavigationModuleType { get; }

        public string Name => NavigationModuleType.ToString().Substring("olModule".Length);

        /// <summary>The module's folder groups: one group per store with the folders of the module's item type.</summary>
        public NavigationGroups NavigationGroups => new NavigationGroups(_session, ItemTypeOf(NavigationModuleType));

        private static OlItemType ItemTypeOf(OlNavigationModuleType moduleType)
        {
            switch (moduleType)
            {
                case OlNavigationModuleType.olModuleCalendar: return OlItemType.olAppointmentItem;
                case OlNavigationModuleType.olModuleContacts: return OlItemType.olContactItem;
                case OlNavigationModuleType.olModuleTasks: return OlItemType.olTaskItem;
                default: return OlItemType.olMailItem;
            }
        }
    }

    public partial class _NavigationGroups : COMObject
    {
    }

    public partial class NavigationGroups : _NavigationGroups
    {
        private readonly List<NavigationGroup> _groups;

        internal NavigationGroups(NameSpace session, OlItemType itemType)
        {
            _groups = session.Stores
                .Select(s => new NavigationGroup(s.DisplayName, s.AllFolders().Where(f => f.DefaultItemType == itemType && f != s.RootFolder).ToList()))
                .Where(g => g.FolderList.Count > 0)
                .ToList();
        }

        public int Count => _groups.Count;

        public NavigationGroup this[object index] => index is int i
            ? _groups[i - 1]
            : _groups.FirstOrDefault(g => g.Name == Convert.ToString(index));
    }

    public partial class NavigationGroup : COMObject
    {
        internal readonly List<MAPIFolder> FolderList;

        internal NavigationGroup(string name, List<MAPIFolder> folders)
        {
            Name = name;
            FolderList = folders;
        }

        public string Name { get; }

        public NavigationFolders NavigationFolders => new NavigationFolders(FolderList.Select(f => new NavigationFolder(f)).ToList());
    }

    public partial class NavigationFolders : COMObject, IEnumerable<NavigationFolder>
    {
        private readonly List<NavigationFolder> _folders;

        internal NavigationFolders(List<NavigationFolder> folders)
        {
            _folders = folders;
        }

        public int Count => _folders.Count;

        public NavigationFolder this[int index] => _folders[index - 1];

        public IEnumerator<NavigationFolder> GetEnumerator() => _folders.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class NavigationFolder : COMObject
    {
        internal NavigationFolder(MAPIFolder folder)
        {
            Folder = folder;
        }

        public MAPIFolder Folder { get; }

        public string DisplayName => Folder.Name;
    }

    /// <summary>NetOffice.OutlookApi.Object: a late-bound Outlook object.</summary>
    public partial class Object : COMObject
    {
    }

    internal static class StringHelpers
    {
        public static string IfNullOrEmpty(this string value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;
    }
}
