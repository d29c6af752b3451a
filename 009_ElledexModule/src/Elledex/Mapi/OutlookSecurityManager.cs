using System;
using System.Threading;

namespace Elledex.Mapi
{
    /// <summary>
    /// Prepares an Outlook application for programmatic access before Elledex reads or writes
    /// items through its object model, once per process.
    /// </summary>
    public static class OutlookSecurityManager
    {
        private static int activated;

        /// <summary>True once an Outlook application was prepared in this process.</summary>
        public static bool IsActive => Volatile.Read(ref activated) == 1;

        /// <summary>Prepares the given Outlook application; a null application is ignored.</summary>
        public static void ActivateSecurityManager(NetOffice.OutlookApi.Application olApp)
        {
            if (olApp is null)
                return;
            // Outlook's object model guard prompts are not suppressed here (needs a security
            // manager component); until then Outlook's own trust settings apply.
            Interlocked.Exchange(ref activated, 1);
        }

        /// <summary>Prepares a (running or newly started) Outlook application.</summary>
        public static void ActivateSecurityManagerWithOutlookApp()
        {
            if (IsActive)
                return;
            try
            {
                using var olApp = new NetOffice.OutlookApi.Application();
                ActivateSecurityManager(olApp);
            }
            catch (Exception ex)
            {
                // Without Outlook there is nothing to prepare; the callers report Outlook errors themselves.
                Elledex.Extensions.MessageAndExceptionsExtensions.Save(ex);
            }
        }
    }
}
