using System;
using DevExpress.ExpressApp;

namespace Elledex.Extensions
{
    public static class ObjectSpaceCreateExtensions
    {
        /// <summary>Creates a new object of type T in the object space and passes it to initialize before returning it.</summary>
        public static T CreateObject<T>(this IObjectSpace os, Action<T> initialize)
        {
            var obj = os.CreateObject<T>();
            initialize?.Invoke(obj);
            return obj;
        }
    }
}
