/*
 * Makes an MSAL public client's user token cache outlive the process by storing it in a file under
 * a local application folder and attaching a cache helper to the client.
 */
using System.Threading.Tasks;
using Elledex.Extensions;
using Microsoft.Identity.Client.Extensions.Msal;

public static class Appointment365SyncMsalCacheHelperWin
{
    public static async Task EnablePersistenceAsync(
        Microsoft.Identity.Client.IPublicClientApplication pca)
    {
        // Persist the token cache at: msalcache/msal_cache.bin3
        var cacheDir = MiscellaneousExtensionsWin.GetLocalElledexFileOrFolderPath("msalcache");

        // Ensure the cache directory exists
        Directory.CreateDirectory(cacheDir);

        var storageProps = new StorageCreationPropertiesBuilder("msal_cache.bin3", cacheDir)
            .Build();

        var cacheHelper = await MsalCacheHelper.CreateAsync(storageProps);
        // From here on, the client's user token cache is loaded from and saved to the file
        // described by the storage properties above.
        cacheHelper.RegisterCache(pca.UserTokenCache);
    }
}
