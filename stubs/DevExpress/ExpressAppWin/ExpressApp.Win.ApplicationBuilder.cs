// Stand-in for the DevExpress XAF WinForms application builder (DevExpress.ExpressApp.Win.ApplicationBuilder): only the members Elledex calls.
using System;
using System.Collections.Generic;
using DevExpress.ExpressApp.ApplicationBuilder;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.Win.ApplicationBuilder
{
    /// <summary>Fluent configuration of a <see cref="WinApplication"/>.</summary>
    public partial interface IWinApplicationBuilder
    {
        /// <summary>Services registered in the application's service provider.</summary>
        IServiceCollection Services { get; }

        IModuleBuilder<IWinApplicationBuilder> Modules { get; }

        IObjectSpaceProviderBuilder<IWinApplicationBuilder> ObjectSpaceProviders { get; }

        ISecurityBuilder<IWinApplicationBuilder> Security { get; }

        /// <summary>Sets the application class that <see cref="Build"/> creates.</summary>
        IWinApplicationBuilder UseApplication<TApplication>() where TApplication : WinApplication, new();

        /// <summary>Adds an action that runs on the new application at the end of <see cref="Build"/>.</summary>
        IWinApplicationBuilder AddBuildStep(Action<XafApplication> step);

        WinApplication Build();
    }

    public partial class WinApplicationBuilder : IWinApplicationBuilder
    {
        private readonly List<Action<XafApplication>> buildSteps = new List<Action<XafApplication>>();
        private readonly WinModuleBuilder modules;
        private Type applicationType = typeof(WinApplication);

        public WinApplicationBuilder()
        {
            modules = new WinModuleBuilder(this);
            ObjectSpaceProviders = new ObjectSpaceProviderBuilder<IWinApplicationBuilder>(this);
            Security = new SecurityBuilder<IWinApplicationBuilder>(this);
        }

        public IServiceCollection Services { get; } = new ServiceCollection();

        public IModuleBuilder<IWinApplicationBuilder> Modules => modules;

        public IObjectSpaceProviderBuilder<IWinApplicationBuilder> ObjectSpaceProviders { get; }

        public ISecurityBuilder<IWinApplicationBuilder> Security { get; }

        public IWinApplicationBuilder UseApplication<TApplication>() where TApplication : WinApplication, new()
        {
            applicationType = typeof(TApplication);
            return this;
        }

        public IWinApplicationBuilder AddBuildStep(Action<XafApplication> step)
        {
            if (step != null)
            {
                buildSteps.Add(step);
            }
            return this;
        }

        /// <summary>
        /// Creates the application, its service provider and the added modules, then runs the build
        /// steps in the order they were added.
        /// </summary>
        public WinApplication Build()
        {
            var application = (WinApplication)Activator.CreateInstance(applicationType);
            Services.AddSingleton<XafApplication>(application);
            Services.AddSingleton(application);
            // TODO(issue 3): apply the object space providers and the security configuration, find the
            // controllers of the modules and run the module updaters.
            application.ServiceProvider = Services.BuildServiceProvider();
            foreach (Type moduleType in modules.ModuleTypes)
            {
                application.Modules.Add((ModuleBase)Activator.CreateInstance(moduleType));
            }
            foreach (Action<XafApplication> step in buildSteps)
            {
                step(application);
            }
            return application;
        }

        /// <summary>Collects the module types added through <see cref="IWinApplicationBuilder.Modules"/>, each once.</summary>
        private sealed partial class WinModuleBuilder : IModuleBuilder<IWinApplicationBuilder>
        {
            public WinModuleBuilder(IWinApplicationBuilder context)
            {
                Context = context;
            }

            public IWinApplicationBuilder Context { get; }

            public List<Type> ModuleTypes { get; } = new List<Type>();

            public IModuleBuilder<IWinApplicationBuilder> Add<TModule>() where TModule : ModuleBase, new()
            {
                if (!ModuleTypes.Contains(typeof(TModule)))
                {
                    ModuleTypes.Add(typeof(TModule));
                }
                return this;
            }
        }
    }
}
