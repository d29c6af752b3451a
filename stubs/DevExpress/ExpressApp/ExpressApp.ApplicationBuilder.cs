// Stand-in for the DevExpress XAF application builder (DevExpress.ExpressApp.ApplicationBuilder): only the members Elledex calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.ApplicationBuilder
{
    /// <summary>Builds an application: services, modules, object space providers, build steps.</summary>
    public partial interface IXafApplicationBuilder<TBuilder> where TBuilder : IXafApplicationBuilder<TBuilder>
    {
        IServiceCollection Services { get; }
        IModuleBuilder<TBuilder> Modules { get; }
        IObjectSpaceProviderBuilder<TBuilder> ObjectSpaceProviders { get; }
        TBuilder UseApplication<TApplication>() where TApplication : XafApplication;
        TBuilder AddBuildStep(Action<XafApplication> step);
    }

    /// <summary>Adds modules; Context is the application builder.</summary>
    public partial interface IModuleBuilder<TContext>
    {
        TContext Context { get; }
        IModuleBuilder<TContext> Add<TModule>() where TModule : ModuleBase, new();
        IModuleBuilder<TContext> Add(ModuleBase module);
        IModuleBuilder<TContext> Add(Type moduleType);
    }

    /// <summary>Adds object space providers; Context is the application builder.</summary>
    public partial interface IObjectSpaceProviderBuilder<TContext>
    {
        TContext Context { get; }
        IObjectSpaceProviderBuilder<TContext> Add(Func<XafApplication, IServiceProvider, IObjectSpaceProvider> createProvider);
        IObjectSpaceProviderBuilder<TContext> AddNonPersistent();
    }

    /// <summary>Configures security; Context is the application builder.</summary>
    public partial interface ISecurityBuilder<TContext>
    {
        TContext Context { get; }
    }

    /// <summary>Common builder implementation; the platform builders (e.g. the WinForms one) derive from it.</summary>
    public abstract partial class XafApplicationBuilder<TApplicationBase, TBuilder> : IXafApplicationBuilder<TBuilder>
        where TApplicationBase : XafApplication
        where TBuilder : class, IXafApplicationBuilder<TBuilder>
    {
        private readonly List<Action<XafApplication>> buildSteps = new List<Action<XafApplication>>();
        private readonly ModuleBuilder modules;
        private readonly ObjectSpaceProviderBuilder objectSpaceProviders;
        private Type applicationType = typeof(TApplicationBase);

        protected XafApplicationBuilder()
        {
            Services = new ServiceCollection();
            modules = new ModuleBuilder(this);
            objectSpaceProviders = new ObjectSpaceProviderBuilder(this);
        }

        private TBuilder Self => (TBuilder)(object)this;
        public IServiceCollection Services { get; }
        public IModuleBuilder<TBuilder> Modules => modules;
        public IObjectSpaceProviderBuilder<TBuilder> ObjectSpaceProviders => objectSpaceProviders;

        public TBuilder UseApplication<TApplication>() where TApplication : XafApplication
        {
            applicationType = typeof(TApplication);
            return Self;
        }
        public TBuilder AddBuildStep(Action<XafApplication> step)
        {
            if (step != null) buildSteps.Add(step);
            return Self;
        }

        /// <summary>Creates the application, its service provider, modules and providers, then runs the build steps.</summary>
        public virtual TApplicationBase Build()
        {
            var app = (TApplicationBase)Activator.CreateInstance(applicationType);
            Services.AddSingleton<XafApplication>(app);
            var factory = new ApplicationObjectSpaceFactory(app);
            Services.AddSingleton<INonSecuredObjectSpaceFactory>(factory);
            Services.AddSingleton<DevExpress.ExpressApp.Core.IObjectSpaceFactory>(factory);
            var serviceProvider = Services.BuildServiceProvider();
            app.ServiceProvider = serviceProvider;
            foreach (var m in modules.Items) if (app.Modules.FindModule(m.GetType()) == null) app.Modules.Add(m);
            foreach (var create in objectSpaceProviders.Factories)
            {
                var provider = create(app, serviceProvider);
                if (provider != null) app.ObjectSpaceProviders.Add(provider);
            }
            OnBuilding(app);
            foreach (var step in buildSteps) step(app);
            return app;
        }
        protected virtual void OnBuilding(TApplicationBase application) { }

        private sealed class ModuleBuilder : IModuleBuilder<TBuilder>
        {
            private readonly XafApplicationBuilder<TApplicationBase, TBuilder> owner;
            public ModuleBuilder(XafApplicationBuilder<TApplicationBase, TBuilder> owner) { this.owner = owner; }
            public List<ModuleBase> Items { get; } = new List<ModuleBase>();
            public TBuilder Context => owner.Self;
            public IModuleBuilder<TBuilder> Add<TModule>() where TModule : ModuleBase, new() => Items.Any(m => m is TModule) ? this : Add(new TModule());
            public IModuleBuilder<TBuilder> Add(ModuleBase module)
            {
                if (module != null && !Items.Any(m => m.GetType() == module.GetType())) Items.Add(module);
                return this;
            }
            public IModuleBuilder<TBuilder> Add(Type moduleType) => Add((ModuleBase)Activator.CreateInstance(moduleType));
        }

        private sealed class ObjectSpaceProviderBuilder : IObjectSpaceProviderBuilder<TBuilder>
        {
            private readonly XafApplicationBuilder<TApplicationBase, TBuilder> owner;
            public ObjectSpaceProviderBuilder(XafApplicationBuilder<TApplicationBase, TBuilder> owner) { this.owner = owner; }
            public List<Func<XafApplication, IServiceProvider, IObjectSpaceProvider>> Factories { get; } = new List<Func<XafApplication, IServiceProvider, IObjectSpaceProvider>>();
            public TBuilder Context => owner.Self;
            public IObjectSpaceProviderBuilder<TBuilder> Add(Func<XafApplication, IServiceProvider, IObjectSpaceProvider> createProvider)
            {
                if (createProvider != null) Factories.Add(createProvider);
                return this;
            }
            public IObjectSpaceProviderBuilder<TBuilder> AddNonPersistent()
                => Add((app, sp) => new NonPersistentObjectSpaceProvider(app.TypesInfo, null));
        }
    }
}
