// Stand-in for the XPO object space providers of the XAF application builder (DevExpress.ExpressApp.ApplicationBuilder:
// AddXpo, AddSecuredXpo): only the members Elledex calls.
using System;
using DevExpress.ExpressApp.Xpo;

namespace DevExpress.ExpressApp.ApplicationBuilder
{
    /// <summary>Options of an XPO object space provider.</summary>
    public partial class XPObjectSpaceProviderOptions
    {
        /// <summary>The connection string; a string that names no registered XpoProvider opens the process-wide
        /// in-memory store of that string (e.g. "XpoProvider=InMemoryDataStore;Database=Elledex").</summary>
        public string ConnectionString { get; set; }
        public bool ThreadSafe { get; set; }
        public bool EnablePoolingInConnectionString { get; set; } = true;
    }

    public static partial class XpoObjectSpaceProviderBuilderExtensions
    {
        /// <summary>Adds an XPO object space provider whose object spaces the security system guards.
        /// Object spaces do not filter objects by permission; the UI hides what the roles deny.</summary>
        public static IObjectSpaceProviderBuilder<TContext> AddSecuredXpo<TContext>(this IObjectSpaceProviderBuilder<TContext> builder, Action<XafApplication, XPObjectSpaceProviderOptions> configureOptions)
            => builder.Add((application, serviceProvider) => CreateProvider(application, configureOptions, true));

        /// <summary>Adds an XPO object space provider.</summary>
        public static IObjectSpaceProviderBuilder<TContext> AddXpo<TContext>(this IObjectSpaceProviderBuilder<TContext> builder, Action<XafApplication, XPObjectSpaceProviderOptions> configureOptions)
            => builder.Add((application, serviceProvider) => CreateProvider(application, configureOptions));

        private static IObjectSpaceProvider CreateProvider(XafApplication application, Action<XafApplication, XPObjectSpaceProviderOptions> configureOptions, bool secured = false)
        {
            var options = new XPObjectSpaceProviderOptions { ConnectionString = application?.ConnectionString };
            configureOptions?.Invoke(application, options);
            return secured ? new DevExpress.ExpressApp.Security.SecuredXPObjectSpaceProvider(options.ConnectionString, null, options.ThreadSafe)
                : new XPObjectSpaceProvider(options.ConnectionString, null, options.ThreadSafe);
        }
    }
}
