using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Elledex.Mail;

/// <summary>
/// Registration of the Elledex mail services.
/// </summary>
public static class MailServiceCollectionExtensions
{
    /// <summary>
    /// Registers the local file system as IMailFileSystem, unless another one is registered already.
    /// </summary>
    public static IServiceCollection AddElledexMail(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<IMailFileSystem>(SystemMailFileSystem.Instance);
        return services;
    }
}
