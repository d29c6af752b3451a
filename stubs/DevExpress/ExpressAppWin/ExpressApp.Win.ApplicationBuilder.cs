// Stand-in for the DevExpress XAF WinForms application builder (DevExpress.ExpressApp.Win.ApplicationBuilder): only the members Elledex calls.
using System;
using System.Collections.Generic;
using DevExpress.ExpressApp.ApplicationBuilder;
using Microsoft.Extensions.DependencyInjection;

namespace DevExpress.ExpressApp.Win.ApplicationBuilder
{
    /// <summary>Fluent configuration of a <see cref="WinApplication"/>.</summary>
    public partial interface IWinApplicationBuilder : IXafApplicationBuilder<IWinApplicationBuilder>
    {
        ISecurityBuilder<IWinApplicationBuilder> Security { get; }

        /// <summary>Sets the application class that <see cref="Build"/> creates.</summary>
        IWinApplicationBuilder UseApplication<TApplication>() where TApplication : XafApplication;

        /// <summary>Adds an action that runs on the new application at the end of <see cref="Build"/>.</summary>
        IWinApplicationBuilder AddBuildStep(Action<XafApplication> step);

        WinApplication Build();
    }

    /// <summary>The WinForms builder: the common XAF builder with a security builder.</summary>
    public partial class WinApplicationBuilder : XafApplicationBuilder<WinApplication, IWinApplicationBuilder>, IWinApplicationBuilder
    {
        public WinApplicationBuilder()
        {
            Security = new SecurityBuilder(this);
        }

        public ISecurityBuilder<IWinApplicationBuilder> Security { get; }

        private sealed partial class SecurityBuilder : ISecurityBuilder<IWinApplicationBuilder>
        {
            public SecurityBuilder(IWinApplicationBuilder context)
            {
                Context = context;
            }

            public IWinApplicationBuilder Context { get; }
        }
    }
}
