using System;
using System.Threading.Tasks;

namespace Elledex.Module.Win.Services
{
    /// <summary>Zielkandidat einer E-Mail-Ablage (Task/CT mit bereits eingespielter E-Mail des Users).</summary>
    public sealed record FiledMailTask(Guid TaskOid, string OITaskID, string Subject, Guid EntryOid = default, DateTime? FiledOn = null)
    {
        /// <summary>
        /// Without a task ID only the quoted subject is shown, e.g. „Offer“. With one it becomes
        /// A-12 „Offer“.
        /// </summary>
        public string Describe() => string.IsNullOrWhiteSpace(OITaskID) ? $"„{Subject}“" : $"{OITaskID} „{Subject}“";
    }
}
