/*
 * Holds the XafApplication passed to SetApplication. The extension property on IServiceProvider
 * resolves IApplicationProvider and returns its Application as a WinApplication, or null when the
 * service is not registered, no application is set, or the cast fails.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Win;
using Elledex.Module.Services;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Elledex.Module.Win.Services {
    public class WinApplicationProvider : IApplicationProvider {
        public XafApplication? Application { get; private set; }

        public void SetApplication( XafApplication application ) {
            this.Application = application;
        }
    }

    public static class ServiceProviderExtensions {
        extension( IServiceProvider sp ) {
            public WinApplication? WinApplication
           => sp.GetService<IApplicationProvider>()?.Application as DevExpress.ExpressApp.Win.WinApplication;
        }
    }
}
