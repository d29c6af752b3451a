/*
 * Adds typed shortcuts on IServiceProvider. Application, MessagingService and PhoneDialService
 * return null when no service is registered, while TaskBranchMoveService throws instead.
 */
using DevExpress.ExpressApp;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace Elledex.Module.Services
{
    public static class ServiceProviderExtensions
    {
        extension(IServiceProvider sp)
        {
            public XafApplication Application
                => sp.GetService<IApplicationProvider>()?.Application;

            public IMessagingService MessagingService
                => sp.GetService<IMessagingService>();
            public IPhoneDialService PhoneDialService
                => sp.GetService<IPhoneDialService>();
            public ITaskBranchMoveService TaskBranchMoveService
                => sp.GetRequiredService<ITaskBranchMoveService>();
        }
    }
}
