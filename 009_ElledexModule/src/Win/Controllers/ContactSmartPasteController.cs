/*
 * Fills Contact fields from the text delivered by the smart paste bridge. While the detail view is
 * active, each response is applied 800 ms later on the UI synchronization context captured at
 * activation. Applying sets the academic title from the best-matching TitleAcademic name. It also
 * adds each phone number found in the text, with its kind taken from the wording of its line.
 * Errors while applying are logged through the tracer.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Helpers;
using System.Text.RegularExpressions;
using DevExpress.ExpressApp.Editors;
using Elledex.Extensions;

namespace Elledex.Module.Win.Controllers
{
    public partial class ContactSmartPasteController : ObjectViewController<DetailView, Contact>
    {
        /// <summary>
        /// Captured in OnActivated, which runs on the UI thread, so the delayed work can be posted
        /// back to the thread that owns the view.
        /// </summary>
        private SynchronizationContext uiContext;
        private enum Kind
        {
            Business, Mobile, Fax, Home
        }

        /// <summary>
        /// A number is an optional "+" or "00" and a digit, then at least five digits, spaces,
        /// slashes, parentheses, dots or hyphens, then a closing digit, so at least seven
        /// characters. A letter, digit, underscore or @ just before it rejects the start; "0123
        /// 4567" matches as a whole.
        /// </summary>
        private static readonly Regex PhoneRegex = new Regex(@"(?<![\w@])(?:\+|00)?\d[\d\s/().\-]{5,}\d", RegexOptions.Compiled);

        protected override void OnActivated()
        {
            base.OnActivated();
            uiContext = SynchronizationContext.Current;
            // The bridge event is reached through its type, so it has to be removed in
            // OnDeactivated; otherwise a closed view would keep receiving responses.
            SmartPasteBridge.Responded += SmartPasteBridge_Responded;
        }

        protected override void OnDeactivated()
        {
            SmartPasteBridge.Responded -= SmartPasteBridge_Responded;
            base.OnDeactivated();
        }

        private void SmartPasteBridge_Responded(string userData)
        {
            // The task is discarded, so the event returns at once; errors inside Apply are caught
            // there.
            _ = ApplyDelayedAsync(userData);
        }

        private async Task ApplyDelayedAsync(string userData)
        {
            await Task.Delay(800);
            // With no captured context the null-conditional call does nothing, and the response is
            // dropped.
            uiContext?.Post(_ => Apply(userData), null);

        }

        private void Apply(string userData)
        {
            try
            {
                // The view may have been closed during the delay, so it is checked again here.
                if (View is null || View.IsDisposed) return;
                if (View.CurrentObject is not Contact contact) return;
                ApplyTitleAcademic(contact, userData);

                ApplyPhoneNumbers(contact, userData);
            }
            catch (System.Exception ex)
            {
                DevExpress.Persistent.Base.Tracing.Tracer.LogError(ex);
            }
        }

        private void ApplyTitleAcademic(Contact contact, string userData)
        {
            var current = contact.TitleAcademic;
            if (!string.IsNullOrWhiteSpace(current))
            {
                // vorhanden -> niemals fremden String übernehmen.
                // Ausnahme: der Inhalt ist offensichtlich nur eine Zahl (Mapping-Artefakt).
                bool suspicious = current.Trim().All(char.IsDigit);
                if (!suspicious) return;
            }

            // Längsten passenden Titel im Text finden (Wortgrenzen, ohne Groß-/Kleinschreibung)
            var names = ObjectSpace.GetObjectsQuery<TitleAcademic>(false)
                                   .Select(t => t.Name)
                                   .ToList();
            // Each non-empty name must stand as a whole token. It may have no letter, digit,
            // underscore, dot or hyphen before it, and no letter, digit, underscore or hyphen
            // after it. If both "Dr." and "Prof. Dr." occur, the longer one wins (9 characters
            // against 3). Among equal lengths, the first in query order is kept.
            string best = names
                .Where(n => !string.IsNullOrWhiteSpace(n)
                            && Regex.IsMatch(userData,
                                @"(?<![\w.-])" + Regex.Escape(n.Trim()) + @"(?![\w-])",
                                RegexOptions.IgnoreCase))
                .OrderByDescending(n => n.Length)
                .FirstOrDefault();

            // Without a match the title stays as it was, including a purely numeric one.
            if (best is not null)
            {
                contact.TitleAcademic = best.Trim();
            }
        }

        /// <summary>
        /// Adds every phone number found in the pasted text that the contact does not have yet.
        /// The line a number stands in decides its kind (e.g. "Fax: ..." gives a fax number); it
        /// takes the first free slot of that kind.
        /// </summary>
        private void ApplyPhoneNumbers(Contact contact, string userData)
        {
            if (string.IsNullOrWhiteSpace(userData)) return;

            // Lines are split at CR and LF, and empty entries are dropped, so "\r\n" yields no
            // blank lines; each line gets its own kind.
            foreach (var line in userData.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                var kind = GetKind(line);
                foreach (Match match in PhoneRegex.Matches(line))
                {
                    contact.AddPhoneNumberIfMissing(ObjectSpace, match.Value.Trim(), GetTypes(kind));
                }
            }
        }

        // Art der Telefonnummer anhand der Zeile bestimmen.
        private static Kind GetKind(string line)
        {
            string l = line.ToLowerInvariant();
            // The order of the tests decides mixed lines: "Mobil/Fax" counts as Fax because fax is
            // tested first. "mobil" also covers "mobile", and a line with no keyword counts as
            // business.
            if (l.Contains("fax")) return Kind.Fax;
            if (l.Contains("mobil") || l.Contains("handy") || l.Contains("cell")) return Kind.Mobile;
            if (l.Contains("privat") || l.Contains("home")) return Kind.Home;
            return Kind.Business;
        }

        /// <summary>
        /// Each kind offers two slots, in order of preference, to AddPhoneNumberIfMissing.
        /// </summary>
        private static PhoneType[] GetTypes(Kind kind) => kind switch
        {
            Kind.Mobile => new[] { PhoneType.Mobile, PhoneType.MobileHome },
            Kind.Fax => new[] { PhoneType.FaxBusiness, PhoneType.HomeFax },
            Kind.Home => new[] { PhoneType.HomePhone, PhoneType.HomePhone2 },
            _ => new[] { PhoneType.Business, PhoneType.AssistantPhone },
        };
    }
}
