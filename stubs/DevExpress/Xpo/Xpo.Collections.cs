// Stand-in for DevExpress XPO collections, queries and views (DevExpress.Xpo: XPCollection, XPCollection<T>, XPQuery<T>, XPView, SortProperty).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.Data.Filtering;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.Xpo
{
    public partial class SortProperty
    {
        public SortProperty() { }
        public SortProperty(string propertyName, SortingDirection sortingDirection) : this(new OperandProperty(propertyName), sortingDirection) { }
        public SortProperty(CriteriaOperator property, SortingDirection sortingDirection) { Property = property; Direction = sortingDirection; }
        public CriteriaOperator Property { get; set; }
        public string PropertyName
        {
            get => (Property as OperandProperty)?.PropertyName ?? Property?.ToString();
            set => Property = new OperandProperty(value);
        }
        public SortingDirection Direction { get; set; }
    }

    public partial class SortingCollection : List<SortProperty>
    {
        public SortingCollection() { }
        public SortingCollection(params SortProperty[] sortProperties) : base(sortProperties ?? new SortProperty[0]) { }

        internal static IEnumerable<object> Apply(IEnumerable<object> items, IEnumerable<SortProperty> sorting)
        {
            if (sorting == null) return items;
            IOrderedEnumerable<object> ordered = null;
            var comparer = Comparer<object>.Create(CompareValues);
            foreach (var s in sorting)
            {
                Func<object, object> key = o => ReferenceEquals(s.Property, null) ? null : s.Property.Evaluate(o);
                if (ordered == null)
                    ordered = s.Direction == SortingDirection.Ascending ? items.OrderBy(key, comparer) : items.OrderByDescending(key, comparer);
                else
                    ordered = s.Direction == SortingDirection.Ascending ? ordered.ThenBy(key, comparer) : ordered.ThenByDescending(key, comparer);
            }
            return (IEnumerable<object>)ordered ?? items;
        }

        static int CompareValues(object a, object b)
        {
            if (a == null) return b == null ? 0 : -1;
            if (b == null) return 1;
            if (a is IComparable c && a.GetType() == b.GetType()) return c.CompareTo(b);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.CurrentCulture);
        }
    }

    /// <summary>
    /// List of persistent objects: either the stored objects of a class that fit Criteria (loaded on first
    /// access), or the items of an association collection owned by one object.
    /// </summary>
    public abstract partial class XPBaseCollection : IList, IBindingList, IDisposable
    {
        internal readonly List<object> items = new List<object>();
        readonly object owner;
        readonly XPMemberInfo ownerMember;
        CriteriaOperator criteria;
        CriteriaOperator filter;
        bool loaded;

        protected XPBaseCollection(Session session, Type objectType)
        {
            Session = session ?? XpoDefault.Session;
            ObjectType = objectType;
            Sorting = new SortingCollection();
        }

        internal XPBaseCollection(Session session, Type objectType, object owner, XPMemberInfo ownerMember) : this(session, objectType)
        {
            this.owner = owner;
            this.ownerMember = ownerMember;
        }

        public Session Session { get; }
        public Type ObjectType { get; }
        public XPClassInfo ObjectClassInfo => Session.GetClassInfo(ObjectType);
        public SortingCollection Sorting { get; set; }
        public int TopReturnedObjects { get; set; }
        public bool LoadingEnabled { get; set; } = true;
        public bool SelectDeleted { get; set; }
        public bool IsLoaded => loaded;
        public bool DeleteObjectOnRemove { get; set; }
        public object Owner => owner;

        public CriteriaOperator Criteria
        {
            get => criteria;
            set { criteria = value; loaded = false; ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.Reset, -1)); }
        }

        /// <summary>Criteria as text (parsed on set).</summary>
        public string CriteriaString
        {
            get => ReferenceEquals(criteria, null) ? string.Empty : criteria.ToString();
            set => Criteria = CriteriaOperator.Parse(value);
        }

        /// <summary>Client-side filter applied to the loaded objects.</summary>
        public CriteriaOperator Filter
        {
            get => filter;
            set { filter = value; ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.Reset, -1)); }
        }

        public event ListChangedEventHandler ListChanged;
        public event EventHandler<XPCollectionChangedEventArgs> CollectionChanged;

        public void Load() => EnsureLoaded();
        public void Reload() { loaded = false; EnsureLoaded(); }
        /// <summary>
        /// Loading happens synchronously before the task is returned, and the cancellation token is
        /// never read. The task is therefore already complete and cannot be cancelled, unlike XPO,
        /// where loading runs asynchronously.
        /// </summary>
        public Task LoadAsync(CancellationToken cancellationToken = default) { Load(); return Task.CompletedTask; }

        internal void EnsureLoaded()
        {
            if (loaded || !LoadingEnabled) return;
            loaded = true;
            if (owner != null)
            {
                // Association: stored (and this session's new) objects whose reference points back to the owner, or
                // the objects a many-to-many association links to it.
                var back = ownerMember?.GetAssociatedMember();
                if (back == null) return;
                var candidates = Session.LoadAssociated(ownerMember, back, owner)
                    .Concat(back.IsCollection ? new object[0] : Session.GetObjectsToSave().Cast<object>().Where(ObjectType.IsInstanceOfType));
                foreach (var o in candidates)
                    if (!items.Contains(o) && (back.IsCollection || ReferenceEquals(back.GetValue(o), owner)) && !(o is PersistentBase pb && pb.IsDeleted && !SelectDeleted))
                        items.Add(o);
                return;
            }
            items.Clear();
            IEnumerable<object> result = Session.QueryObjects(ObjectType, criteria, SelectDeleted);
            result = SortingCollection.Apply(result, Sorting);
            if (TopReturnedObjects > 0) result = result.Take(TopReturnedObjects);
            items.AddRange(result);
        }

        IEnumerable<object> Visible
        {
            get
            {
                EnsureLoaded();
                IEnumerable<object> r = items;
                if (!ReferenceEquals(filter, null)) r = r.Where(o => CriteriaOperator.Fit(filter, o));
                if (owner != null && Sorting.Count > 0) r = SortingCollection.Apply(r, Sorting);
                return r;
            }
        }

        internal List<object> VisibleList => Visible.ToList();

        public int Count => VisibleList.Count;

        public object this[int index] { get => VisibleList[index]; set => throw new NotSupportedException(); }

        public int BaseAdd(object newObject)
        {
            EnsureLoaded();
            if (newObject == null || items.Contains(newObject)) return items.IndexOf(newObject);
            items.Add(newObject);
            AfterAdd(newObject);
            CollectionChanged?.Invoke(this, new XPCollectionChangedEventArgs(XPCollectionChangedType.AfterAdd, newObject));
            ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.ItemAdded, items.Count - 1));
            return items.Count - 1;
        }

        public bool BaseRemove(object theObject)
        {
            EnsureLoaded();
            int index = items.IndexOf(theObject);
            if (index < 0) return false;
            items.RemoveAt(index);
            AfterRemove(theObject);
            CollectionChanged?.Invoke(this, new XPCollectionChangedEventArgs(XPCollectionChangedType.AfterRemove, theObject));
            ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
            if (DeleteObjectOnRemove) Session.Delete(theObject);
            return true;
        }

        public int BaseIndexOf(object value) => VisibleList.IndexOf(value);

        void AfterAdd(object child)
        {
            var back = ownerMember?.GetAssociatedMember();
            if (back == null) return;
            if (back.IsCollection)
            {
                Session.NoteLinkChange(ownerMember, owner, child, true);
                (owner as PersistentBase)?.RaiseCollectionChanged(ownerMember.Name);
                (back.GetValue(child) as XPBaseCollection)?.AddFromAssociation(owner);
            }
            else if (!ReferenceEquals(back.GetValue(child), owner))
                back.SetValue(child, owner);
        }

        void AfterRemove(object child)
        {
            var back = ownerMember?.GetAssociatedMember();
            if (back == null) return;
            if (back.IsCollection)
            {
                Session.NoteLinkChange(ownerMember, owner, child, false);
                (owner as PersistentBase)?.RaiseCollectionChanged(ownerMember.Name);
                (back.GetValue(child) as XPBaseCollection)?.RemoveFromAssociation(owner);
            }
            else if (ReferenceEquals(back.GetValue(child), owner))
                back.SetValue(child, null);
        }

        /// <summary>An association collection forgets its items and reads them again on next use.</summary>
        internal void ResetLoaded()
        {
            if (owner == null || !loaded) return;
            loaded = false;
            items.Clear();
            ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        internal void AddFromAssociation(object child)
        {
            if (!loaded || items.Contains(child)) return;
            items.Add(child);
            ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.ItemAdded, items.Count - 1));
        }

        internal void RemoveFromAssociation(object child)
        {
            int index = items.IndexOf(child);
            if (index < 0) return;
            items.RemoveAt(index);
            ListChanged?.Invoke(this, new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
        }

        int IList.Add(object value) => BaseAdd(value);
        void IList.Clear() { foreach (var o in items.ToList()) BaseRemove(o); }
        bool IList.Contains(object value) => VisibleList.Contains(value);
        int IList.IndexOf(object value) => BaseIndexOf(value);
        void IList.Insert(int index, object value) => BaseAdd(value);
        void IList.Remove(object value) => BaseRemove(value);
        void IList.RemoveAt(int index) => BaseRemove(VisibleList[index]);
        bool IList.IsFixedSize => false;
        bool IList.IsReadOnly => false;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)VisibleList).CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => items;
        IEnumerator IEnumerable.GetEnumerator() => VisibleList.GetEnumerator();

        bool IBindingList.AllowNew => true;
        bool IBindingList.AllowEdit => true;
        bool IBindingList.AllowRemove => true;
        bool IBindingList.SupportsChangeNotification => true;
        bool IBindingList.SupportsSearching => false;
        bool IBindingList.SupportsSorting => false;
        bool IBindingList.IsSorted => Sorting.Count > 0;
        PropertyDescriptor IBindingList.SortProperty => null;
        ListSortDirection IBindingList.SortDirection => ListSortDirection.Ascending;
        object IBindingList.AddNew()
        {
            var o = Session.GetClassInfo(ObjectType).CreateNewObject(Session);
            BaseAdd(o);
            return o;
        }
        void IBindingList.AddIndex(PropertyDescriptor property) { }
        void IBindingList.ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            Sorting.Clear();
            Sorting.Add(new SortProperty(property.Name, direction == ListSortDirection.Ascending ? SortingDirection.Ascending : SortingDirection.Descending));
            Reload();
        }
        int IBindingList.Find(PropertyDescriptor property, object key) => VisibleList.FindIndex(o => Equals(property.GetValue(o), key));
        void IBindingList.RemoveIndex(PropertyDescriptor property) { }
        void IBindingList.RemoveSort() { Sorting.Clear(); Reload(); }

        public virtual void Dispose() { }
    }

    public enum XPCollectionChangedType { BeforeAdd, AfterAdd, BeforeRemove, AfterRemove }

    public partial class XPCollectionChangedEventArgs : EventArgs
    {
        public XPCollectionChangedEventArgs(XPCollectionChangedType collectionChangedType, object changedObject)
        {
            CollectionChangedType = collectionChangedType; ChangedObject = changedObject;
        }
        public XPCollectionChangedType CollectionChangedType { get; }
        public object ChangedObject { get; }
    }

    /// <summary>Untyped XPCollection (the element class is given at construction).</summary>
    public partial class XPCollection : XPBaseCollection
    {
        public XPCollection(Session session, Type objType) : base(session, objType) { }
        public XPCollection(Session session, Type objType, CriteriaOperator theCriteria, params SortProperty[] sortProperties) : base(session, objType)
        {
            Criteria = theCriteria;
            if (sortProperties != null) Sorting.AddRange(sortProperties);
        }
        public XPCollection(Session session, XPClassInfo objClassInfo) : this(session, objClassInfo.ClassType) { }
        public XPCollection(Session session, XPClassInfo objClassInfo, CriteriaOperator theCriteria, params SortProperty[] sortProperties)
            : this(session, objClassInfo.ClassType, theCriteria, sortProperties) { }
        public XPCollection(Type objType) : base(XpoDefault.Session, objType) { }
        internal XPCollection(Session session, object owner, XPMemberInfo member)
            : base(session, member?.CollectionElementType?.ClassType ?? typeof(object), owner, member) { }

        public int Add(object newObject) => BaseAdd(newObject);
        public bool Remove(object theObject) => BaseRemove(theObject);
    }

    /// <summary>Typed XPCollection.</summary>
    public partial class XPCollection<T> : XPBaseCollection, IList<T>, IReadOnlyList<T>
    {
        public XPCollection() : base(XpoDefault.Session, typeof(T)) { }
        public XPCollection(Session session) : base(session, typeof(T)) { }
        public XPCollection(Session session, bool loadingEnabled) : base(session, typeof(T)) { LoadingEnabled = loadingEnabled; }
        public XPCollection(Session session, CriteriaOperator theCriteria, params SortProperty[] sortProperties) : base(session, typeof(T))
        {
            Criteria = theCriteria;
            if (sortProperties != null) Sorting.AddRange(sortProperties);
        }
        public XPCollection(Session session, IEnumerable<T> originalCollection) : base(session, typeof(T))
        {
            LoadingEnabled = false;
            items.AddRange((originalCollection ?? Enumerable.Empty<T>()).Cast<object>());
        }
        internal XPCollection(Session session, object owner, XPMemberInfo member) : base(session, typeof(T), owner, member) { }

        public new T this[int index] { get => (T)base[index]; set => throw new NotSupportedException(); }

        public void Add(T newObject) => BaseAdd(newObject);
        public void AddRange(IEnumerable<T> newObjects) { foreach (var o in newObjects ?? Enumerable.Empty<T>()) BaseAdd(o); }
        public bool Remove(T theObject) => BaseRemove(theObject);
        public bool Contains(T theObject) => VisibleList.Contains(theObject);
        public int IndexOf(T theObject) => BaseIndexOf(theObject);
        public void Insert(int index, T newObject) => BaseAdd(newObject);
        public void RemoveAt(int index) => BaseRemove(VisibleList[index]);
        public void Clear() { foreach (var o in items.ToList()) BaseRemove(o); }
        public void CopyTo(T[] array, int arrayIndex) => VisibleList.Cast<T>().ToList().CopyTo(array, arrayIndex);
        public T Lookup(object key) => VisibleList.Cast<T>().FirstOrDefault(o => Equals(Session.GetKeyValue(o), key));
        bool ICollection<T>.IsReadOnly => false;
        public IEnumerator<T> GetEnumerator() => VisibleList.Cast<T>().GetEnumerator();
    }

    /// <summary>LINQ over the stored objects of T; each enumeration reads the current store contents.</summary>
    public partial class XPQuery<T> : IOrderedQueryable<T>
    {
        public XPQuery(Session session) { Session = session ?? throw new ArgumentNullException(nameof(session)); Expression = Expression.Constant(this); Provider = new XPQueryProvider(this); }
        public XPQuery(IDataLayer dataLayer) : this(new Session(dataLayer)) { }
        public XPQuery(Session session, bool inTransaction) : this(session) { InTransaction = inTransaction; }

        public Session Session { get; }
        /// <summary>
        /// InTransaction is stored but never read. Snapshot always returns the session's instances
        /// with their unsaved changes, whereas in XPO only a query created with inTransaction true
        /// includes the session's uncommitted changes.
        /// </summary>
        public bool InTransaction { get; }
        public Type ElementType => typeof(T);
        public Expression Expression { get; }
        public IQueryProvider Provider { get; }

        /// <summary>The session's instances of the stored objects of T (with the session's unsaved changes to them).</summary>
        internal IQueryable<T> Snapshot() => Session.QueryObjects(typeof(T), null).Cast<T>().ToList().AsQueryable();

        public IEnumerator<T> GetEnumerator() => Snapshot().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static XPQuery<T> TransformExpression(Session session, Expression expression) => new XPQuery<T>(session);

        sealed class XPQueryProvider : IQueryProvider
        {
            readonly XPQuery<T> root;
            public XPQueryProvider(XPQuery<T> root) { this.root = root; }

            Expression Bind(Expression expression) => new RootReplacer(root).Visit(expression);

            public IQueryable CreateQuery(Expression expression)
            {
                var elementType = expression.Type.GetInterfaces().Concat(new[] { expression.Type })
                    .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
                return (IQueryable)Activator.CreateInstance(typeof(Query<>).MakeGenericType(typeof(T), elementType), this, expression);
            }

            public IQueryable<TElement> CreateQuery<TElement>(Expression expression) => new Query<TElement>(this, expression);
            /// <summary>
            /// Queries are compiled and run as LINQ to Objects over the snapshot list, so any .NET
            /// method call inside a predicate works here. XPO's own provider translates the
            /// expression into criteria and throws NotSupportedException for calls it cannot
            /// translate.
            /// </summary>
            public object Execute(Expression expression) => Expression.Lambda(Bind(expression)).Compile().DynamicInvoke();
            public TResult Execute<TResult>(Expression expression) => Expression.Lambda<Func<TResult>>(Bind(expression)).Compile()();

            internal IEnumerable<TElement> Enumerate<TElement>(Expression expression)
                => Expression.Lambda<Func<IEnumerable<TElement>>>(Bind(expression)).Compile()();
        }

        sealed class RootReplacer : ExpressionVisitor
        {
            readonly XPQuery<T> root;
            public RootReplacer(XPQuery<T> root) { this.root = root; }
            protected override Expression VisitConstant(ConstantExpression node)
                => ReferenceEquals(node.Value, root) ? Expression.Constant(root.Snapshot(), typeof(IQueryable<T>)) : node;

            /// <summary>A persistent reference compared with a key value (x.User == userId) or with an object of another session compares the keys, as XPO's LINQ does.</summary>
            protected override Expression VisitBinary(BinaryExpression node)
            {
                if ((node.NodeType == ExpressionType.Equal || node.NodeType == ExpressionType.NotEqual) && node.Method == null)
                {
                    Expression Strip(Expression e) => e.NodeType == ExpressionType.Convert ? ((UnaryExpression)e).Operand : e;
                    bool Persistent(Type t) => typeof(PersistentBase).IsAssignableFrom(t);
                    var left = Strip(node.Left);
                    var right = Strip(node.Right);
                    if (Persistent(left.Type) && Persistent(right.Type))
                    {
                        Expression same = Expression.Call(typeof(CriteriaEvaluator).GetMethod(nameof(CriteriaEvaluator.AreEqual)), Expression.Convert(Visit(left), typeof(object)), Expression.Convert(Visit(right), typeof(object)));
                        return node.NodeType == ExpressionType.Equal ? same : Expression.Not(same);
                    }
                    if (Persistent(left.Type) != Persistent(right.Type))
                    {
                        var call = Expression.Call(Expression.Constant(root.Session), typeof(Session).GetMethod(nameof(Session.GetKeyValue)), Expression.Convert(Visit(Persistent(left.Type) ? left : right), typeof(object)));
                        var other = Expression.Convert(Visit(Persistent(left.Type) ? right : left), typeof(object));
                        Expression equal = Expression.Call(typeof(object).GetMethod(nameof(object.Equals), new[] { typeof(object), typeof(object) }), call, other);
                        return node.NodeType == ExpressionType.Equal ? equal : Expression.Not(equal);
                    }
                }
                return base.VisitBinary(node);
            }
        }

        sealed class Query<TElement> : IOrderedQueryable<TElement>
        {
            readonly XPQueryProvider provider;
            public Query(XPQueryProvider provider, Expression expression) { this.provider = provider; Expression = expression; }
            public Type ElementType => typeof(TElement);
            public Expression Expression { get; }
            public IQueryProvider Provider => provider;
            public IEnumerator<TElement> GetEnumerator() => provider.Enumerate<TElement>(Expression).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    /// <summary>Async forms of the LINQ operators for XPQuery (run synchronously over the in-memory store).</summary>
    public static partial class XPQueryExtensions
    {
        /// <summary>
        /// Each operator runs the query before returning, so every task is already complete, and
        /// the cancellation token is never read. XPO's async operators run the query asynchronously
        /// and honour cancellation.
        /// </summary>
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default) => Task.FromResult(source.ToList());
        public static Task<T[]> ToArrayAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default) => Task.FromResult(source.ToArray());
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default) => Task.FromResult(source.FirstOrDefault());
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default) => Task.FromResult(source.FirstOrDefault(predicate));
        public static Task<T> FirstAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default) => Task.FromResult(source.First());
        public static Task<T> FirstAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default) => Task.FromResult(source.First(predicate));
        public static Task<T> SingleOrDefaultAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default) => Task.FromResult(source.SingleOrDefault());
        public static Task<T> SingleOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default) => Task.FromResult(source.SingleOrDefault(predicate));
        public static Task<int> CountAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default) => Task.FromResult(source.Count());
        public static Task<int> CountAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default) => Task.FromResult(source.Count(predicate));
        public static Task<bool> AnyAsync<T>(this IQueryable<T> source, CancellationToken cancellationToken = default) => Task.FromResult(source.Any());
        public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default) => Task.FromResult(source.Any(predicate));
    }

    /// <summary>One row of an XPView: the values of the view's properties.</summary>
    public partial class ViewRecord
    {
        readonly object[] values;
        readonly XPView view;
        internal ViewRecord(XPView view, object source, object[] values) { this.view = view; Source = source; this.values = values; }
        internal object Source { get; }
        public object this[int index] => values[index];
        public object this[string name] => values[view.Properties.FindIndex(p => p.Name == name)];
        public object GetObject() => Source;
    }

    public partial class ViewProperty
    {
        public ViewProperty() { }
        public ViewProperty(string name, SortDirection sorting, CriteriaOperator property, bool group, bool fetch)
        { Name = name; Sorting = sorting; Property = property; Group = group; Fetch = fetch; }
        public string Name { get; set; }
        public CriteriaOperator Property { get; set; }
        public SortDirection Sorting { get; set; }
        public bool Group { get; set; }
        public bool Fetch { get; set; } = true;
    }

    public enum SortDirection { None, Ascending, Descending }

    /// <summary>Rows of selected property values of the stored objects of a class that fit Criteria.</summary>
    public partial class XPView : IList, IDisposable
    {
        List<ViewRecord> records;

        public XPView(Session session, Type objType) { Session = session; ObjectType = objType; }
        public XPView(Session session, Type objType, string props, CriteriaOperator criteria) : this(session, objType)
        {
            foreach (var p in (props ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)) AddProperty(p.Trim());
            Criteria = criteria;
        }
        public XPView(Session session, XPClassInfo classInfo) : this(session, classInfo.ClassType) { }

        public Session Session { get; }
        public Type ObjectType { get; }
        public List<ViewProperty> Properties { get; } = new List<ViewProperty>();
        public SortingCollection Sorting { get; set; } = new SortingCollection();
        public int TopReturnedRecords { get; set; }

        CriteriaOperator criteria;
        public CriteriaOperator Criteria { get => criteria; set { criteria = value; records = null; } }

        public ViewProperty AddProperty(string property) => AddProperty(property, property);
        public ViewProperty AddProperty(string name, string property) => AddProperty(name, new OperandProperty(property));
        public ViewProperty AddProperty(string name, CriteriaOperator property, bool group = false, bool fetch = true, SortDirection sorting = SortDirection.None)
        {
            var p = new ViewProperty(name, sorting, property, group, fetch);
            Properties.Add(p);
            records = null;
            return p;
        }

        public void Reload() => records = null;
        public void Load() => EnsureLoaded();
        /// <summary>
        /// As in XPBaseCollection.LoadAsync, loading is synchronous and the token is ignored.
        /// </summary>
        public Task LoadAsync(CancellationToken cancellationToken = default) { Load(); return Task.CompletedTask; }

        List<ViewRecord> EnsureLoaded()
        {
            if (records != null) return records;
            IEnumerable<object> objs = Session.QueryObjects(ObjectType, criteria);
            objs = SortingCollection.Apply(objs, Sorting);
            if (TopReturnedRecords > 0) objs = objs.Take(TopReturnedRecords);
            // Every stored object that fits Criteria gives exactly one record, and Group, Fetch
            // and each ViewProperty's own Sorting are never read. XPO's XPView groups rows on
            // properties marked Group and orders records by the ViewProperty sort directions.
            records = objs.Select(o => new ViewRecord(this, o, Properties.Select(p => p.Property.Evaluate(o)).ToArray())).ToList();
            return records;
        }

        public int Count => EnsureLoaded().Count;
        public ViewRecord this[int index] => EnsureLoaded()[index];
        object IList.this[int index] { get => this[index]; set => throw new NotSupportedException(); }
        int IList.Add(object value) => throw new NotSupportedException();
        void IList.Clear() => throw new NotSupportedException();
        bool IList.Contains(object value) => EnsureLoaded().Contains(value as ViewRecord);
        int IList.IndexOf(object value) => EnsureLoaded().IndexOf(value as ViewRecord);
        void IList.Insert(int index, object value) => throw new NotSupportedException();
        void IList.Remove(object value) => throw new NotSupportedException();
        void IList.RemoveAt(int index) => throw new NotSupportedException();
        bool IList.IsFixedSize => true;
        bool IList.IsReadOnly => true;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)EnsureLoaded()).CopyTo(array, index);
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        public IEnumerator GetEnumerator() => EnsureLoaded().GetEnumerator();

        public void Dispose() { records = null; }
    }
}
