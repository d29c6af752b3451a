// Stand-in for NetOffice core (NetOffice, NetOffice.Exceptions): the wrapper base that the Outlook and Word
// stand-ins build on. There is no COM here: every wrapper is a plain in-memory object.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace NetOffice
{
    /// <summary>A wrapped Office object; here an in-memory object with no COM proxy behind it.</summary>
    public partial interface ICOMObject : IDisposable
    {
        Core Factory { get; }
        object UnderlyingObject { get; }
        ICOMObject ParentObject { get; }
        bool IsDisposed { get; }
        void DisposeChildInstances();
    }

    public partial class COMObject : ICOMObject
    {
        private readonly List<ICOMObject> _childs = new List<ICOMObject>();

        public COMObject()
        {
        }

        public COMObject(ICOMObject parentObject)
        {
            ParentObject = parentObject;
            (parentObject as COMObject)?.AddChild(this);
        }

        public virtual Core Factory => Core.Default;

        /// <summary>The COM proxy; null because nothing but managed memory stands behind the stand-ins.</summary>
        public virtual object UnderlyingObject => null;

        public ICOMObject ParentObject { get; protected set; }

        public bool IsDisposed { get; private set; }

        internal void AddChild(ICOMObject child)
        {
            lock (_childs) _childs.Add(child);
        }

        /// <summary>Disposes the wrappers created below this one; the in-memory data they stand for stays.</summary>
        public virtual void DisposeChildInstances()
        {
            ICOMObject[] childs;
            lock (_childs)
            {
                childs = _childs.ToArray();
                _childs.Clear();
            }
            foreach (var child in childs)
                child.Dispose();
        }

        /// <summary>Releases the wrapper. The in-memory item stays in its folder, as an Outlook item stays in its store.</summary>
        public virtual void Dispose()
        {
            DisposeChildInstances();
            IsDisposed = true;
        }
    }

    /// <summary>The NetOffice factory: late-bound access to members by name.</summary>
    public partial class Core
    {
        public static Core Default { get; } = new Core();

        public T ExecuteBaseReferencePropertyGet<T>(ICOMObject caller, string name)
        {
            if (caller == null) throw new ArgumentNullException(nameof(caller));
            var property = caller.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null)
                throw new Exceptions.PropertyGetCOMException($"Property '{name}' not found on {caller.GetType().Name}.");
            return (T)property.GetValue(caller);
        }
    }
}

namespace NetOffice.Exceptions
{
    public partial class NetOfficeException : Exception
    {
        public NetOfficeException(string message) : base(message) { }
        public NetOfficeException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Thrown when an Office application or one of its objects is not available.</summary>
    public partial class AvailabilityException : NetOfficeException
    {
        public AvailabilityException(string message) : base(message) { }
        public AvailabilityException(string message, Exception innerException) : base(message, innerException) { }
    }

    public partial class PropertyGetCOMException : NetOfficeException
    {
        public PropertyGetCOMException(string message) : base(message) { }
    }
}
