/*
 * Keeps a single telephony connection for the signed-in user, held in static fields so every
 * instance of this controller shares it. When a frame is assigned it resolves the active provider
 * configuration and the user's own entry, creates the integration, and hooks its call and error
 * events. When configured, it also adds a watchdog that ends calls left hanging after an outage.
 * Initialization runs on a background task that a busy flag limits to one at a time; requests
 * arriving meanwhile collapse into a single rerun. Before connecting it creates missing user
 * entries for other active providers and may open a credentials dialog once per provider type,
 * whose acceptance tests the connection and initializes again. Call events become toasts or
 * call-end markings on the UI thread, and DialAsync returns false whenever the caller should fall
 * back to callto.
 */
using CompuMaster.PGK.Extensions;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Xpo;
using DevExpress.XtraBars;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.Config;
using Elledex.Module.BusinessObjects.MasterData;
using Elledex.Module.Win.Controllers.BaseControllers;
using Elledex.Phone.Module.Win.Controllers;
using Elledex.Phone.Module.Win.Telephony;
using Telephony = Elledex.Phone.Module.Win.Telephony;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Web;
using System.Windows;


namespace Elledex.Module.Win.Controllers {
    public class PhoneProviderController : MainWinWindowController {

        /// <summary>
        /// The live integration, or null while not connected; it is read and replaced only under
        /// _lockphoneProvider.
        /// </summary>
        static private Telephony.ITelephonyIntegration _integration;
        /// <summary>
        /// Display name of the provider behind _integration. Initialize compares it with the
        /// resolved provider to detect a provider switch; it is empty while disconnected.
        /// </summary>
        static private string _integrationName = string.Empty;
        /// <summary>
        /// Guards _integration, _integrationName, _watchdog, _dialViaProtocol and the
        /// initialization flags, so readers such as DialAsync see them as one consistent set.
        /// </summary>
        static private readonly object _lockphoneProvider = new();
        // Diese Felder sind hier extra ohne Property nach Microsoft-Empfehlung, um Atomarität bei Multithreading-Zugriff zu gewährleisten
        static private volatile bool _isInitializingPhoneProvider = false;
        /// <summary>
        /// Watchdog of the current integration; null when outage handling is off or the integration
        /// offers no connection health.
        /// </summary>
        static private Telephony.PhoneOutageWatchdog _watchdog;
        /// <summary>
        /// True when either the provider configuration or the user entry asks for dialing via
        /// protocol; DialAsync then returns false without using the API.
        /// </summary>
        static private bool _dialViaProtocol;
        /// <summary>
        /// Set when Initialize is called while a run is in progress. Three such calls during one
        /// run still yield only one rerun, started from the finally block.
        /// </summary>
        static private bool _initializeAgain = false;
        /// <summary>
        /// True from the moment a credentials dialog is requested until it is accepted, closed
        /// without acceptance, or fails to open; ShowPendingUserConfigDialog does nothing while it
        /// is set.
        /// </summary>
        static private volatile bool _isShowingUserConfigDialog = false;
        // Anbieter, deren Dialog in dieser Sitzung bereits einmalig automatisch
        // geöffnet wurde; verhindert Endlosschleifen, falls der Dialog selbst einen
        // Fehler verursacht, und stört den normalen Start nicht mehr.
        private static readonly HashSet<Elledex.Module.BusinessObjects.PhoneProviderType> _dialogShownTypes = new();
        /// <summary>
        /// Used both as the first delay and as the period of the retry timer, so a missing login is
        /// checked every ten seconds.
        /// </summary>
        static private readonly TimeSpan _retryInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Created at most once. Stopping it uses Change(Infinite), so the field stays set and
        /// ScheduleRetry will not create a second timer.
        /// </summary>
        static private System.Threading.Timer _retryTimer;

        /// <summary>
        /// Runs for every frame this controller is attached to; only the first one that finds no
        /// integration starts initialization.
        /// </summary>
        protected override void OnFrameAssigned() {
            base.OnFrameAssigned();
            lock (_lockphoneProvider) {
                // Already connected by an earlier frame, so this frame shares the existing
                // connection.
                if (PhoneProviderController._integration != null)
                    return;
            }
            this.TryInitialize();
        }

        private void TryInitialize() {
            // SecuritySystem.CurrentUserId is null before login, so a new user id is the signal
            // that initialization can start.
            object userId = SecuritySystem.CurrentUserId;
            if (userId == null) {
                // Noch nicht angemeldet (z.B. Anmeldebildschirm) oder Sitzung nicht geladen:
                // kurz warten und erneut versuchen.
                this.ScheduleRetry();
                return;
            }
            // Stops a timer that may still be ticking, so it cannot start a second initialization
            // for the same login.
            _retryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            this.Initialize(userId);
        }

        private void ScheduleRetry() {
            // A running timer keeps polling on its own, so a second call adds nothing.
            if (_retryTimer != null)
                return;
            _retryTimer = new System.Threading.Timer(
                (state) => {
                    // The callback runs on a thread-pool thread; once a connection exists, the
                    // timer stops itself.
                    lock (_lockphoneProvider) {
                        if (PhoneProviderController._integration != null) {
                            _retryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                            return;
                        }
                    }
                    object userId = SecuritySystem.CurrentUserId;
                    // Still no login: the timer stays active and checks again ten seconds later.
                    if (userId == null)
                        return;
                    // Stopped before initializing, so the next tick cannot start a parallel run.
                    _retryTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    this.Initialize(userId);
                },
                null,
                _retryInterval,
                _retryInterval);
        }

        /// <summary>
        /// Baut die Telefonie-Verbindung für den angemeldeten Benutzer neu auf.
        /// Ohne angemeldeten Benutzer geschieht nichts.
        /// </summary>
        public void Reinitialize() {
            // The old connection is only closed once Initialize has found an active provider and a
            // user entry; with no active configuration, the current connection stays in place.
            object userId = SecuritySystem.CurrentUserId;
            if (userId == null)
                return;
            this.Initialize(userId);
        }

        private void Disconnect() {
            // The fields are swapped out under the lock, but unhooking and disposal happen outside
            // it, so slow provider teardown does not block other lock holders.
            ITelephonyIntegration old;
            PhoneOutageWatchdog watchdog;
            lock (_lockphoneProvider) {
                old = PhoneProviderController._integration;
                watchdog = _watchdog;
                _watchdog = null;
                PhoneProviderController._integration = null;
                _integrationName = string.Empty;
                _dialViaProtocol = false;
            }
            // Not connected: the fields are still reset, so a provider switch leaves no stale name
            // or protocol setting.
            if (old == null)
                return;
            // Unhooked first, so late events from the closing integration no longer reach the
            // toast or call-end handling.
            old.CallStateChanged -= OnCallStateChanged;
            old.ErrorOccurred -= OnErrorOccurred;
            // The watchdog's subscription to the same event is removed before disposal, so it
            // stops observing the old connection.
            if (watchdog != null) {
                old.CallStateChanged -= watchdog.Observe;
                watchdog.Dispose();
            }
            // Disposal runs as a fire-and-forget task, so the caller does not wait; errors are
            // only saved.
            _ = Task.Run(async () => {
                try {
                    await old.DisposeAsync().ConfigureAwait(false);
                } catch (Exception ex) {
                    ex.Save();
                }
            });
        }

        void Initialize(object userId) {
            // The busy check and the flag are set together under the lock, so two concurrent
            // callers cannot both start a run.
            lock (_lockphoneProvider) {
                if (_isInitializingPhoneProvider) {
                    // The rerun started in the finally block uses the userId of the run in
                    // progress, not that of this caller.
                    _initializeAgain = true;
                    return;
                }
                _isInitializingPhoneProvider = true;
            }
            _ = Task.Run(() => {
                try {
                    PhoneProviderConfig cfg;
                    // Gewählten Anbieter über die Registry-Zuordnung auflösen
                    using (var os = Application.CreateObjectSpace(typeof(PhoneProviderConfig))) {
                        // Picks the active configuration among all configurations; the object
                        // space is disposed right after, and cfg is used detached from it.
                        cfg = PhoneProviderRegistry.FindActive(os.GetObjects<PhoneProviderConfig>());
                    }
                    // Returning here still reaches the finally block, which clears the busy flag.
                    if (cfg == null)
                        return; // kein Telefonie-Anbieter konfiguriert
                    var provider = PhoneProviderRegistry.Get(cfg.ProviderType);
                    if (provider == null)
                        return;

                    bool shouldDisconnect;
                    // A different display name than the connected one means the administrator
                    // switched providers.
                    lock (_lockphoneProvider) {
                        // Anbieterwechsel seit letzter Verbindung? Alte Verbindung sauber schließen.
                        shouldDisconnect = PhoneProviderController._integration != null
                            && PhoneProviderController._integrationName != provider.DisplayName;
                    }
                    // On a switch, the old connection closes even when the new provider later has
                    // no usable user entry.
                    if (shouldDisconnect)
                        Disconnect();

                    // The cast throws if the user key is not a Guid; the catch block below then
                    // logs the message and the flag is still cleared.
                    this.EnsureUserConfigsForOtherProviders(cfg, (System.Guid)userId);

                    // Konfigurations-Dialog einmalig automatisch öffnen, falls für einen
                    // der aktiven Anbieter noch Benutzereingaben fehlen.
                    this.ShowPendingUserConfigDialog(cfg, (System.Guid)userId);

                    // Benutzer-Konfiguration dieses Anbieters laden
                    PhoneProviderUserConfig userCfg;
                    // The user entry is matched by provider type and user key; the first match
                    // wins if there are several.
                    using (var os = Application.CreateObjectSpace(typeof(PhoneProviderUserConfig))) {
                        userCfg = os.GetObjects<PhoneProviderUserConfig>()
                            .FirstOrDefault(c => c.ProviderType == cfg.ProviderType
                                && c.User != null && c.User.Oid == (System.Guid)userId);
                    }
                    // No entry yet (for example while the dialog above is still open): nothing is
                    // connected; the dialog's accept or close handler calls Initialize again.
                    if (userCfg == null)
                        return; // noch keine Konfiguration (z.B. Anmeldebildschirm)

                    // Vorhandene Verbindung schließen, falls noch eine offen ist
                    this.Disconnect();

                    // The old connection was already closed above, so deactivating the entry
                    // leaves the user disconnected.
                    if (userCfg.Deactivate)
                        return; // Integration deaktiviert
                    // A non-null message means the entry is incomplete; the reason is only logged
                    // and no connection is made.
                    string validationError = provider.ValidateUserConfig(cfg, userCfg);
                    if (validationError != null) {
                        // Unvollständige Konfiguration: schweigend nicht verbinden
                        PhoneProviderHelper.Log(provider.DisplayName, $"Nicht verbunden: {validationError}");
                        return;
                    }
                    // Handlers are attached before the integration is published in the static
                    // field, so no event can arrive unhandled once other code can see it.
                    var integration = provider.Create(cfg, userCfg);
                    integration.CallStateChanged += this.OnCallStateChanged;
                    integration.ErrorOccurred += OnErrorOccurred;

                    // Anrufüberwachung: nach Netzausfall werden hängengebliebene Anrufe beendet
                    Telephony.PhoneOutageWatchdog watchdog = null;
                    // Outage handling needs both the configuration switch and an integration that
                    // implements IConnectionHealth; otherwise _watchdog stays null.
                    if (cfg.EndCallsOnOutage && integration is IConnectionHealth health) {
                        // The callback passes the watchdog's end event through OnCallStateChanged
                        // with this integration as sender, like a real provider event.
                        watchdog = new Telephony.PhoneOutageWatchdog(
                            health,
                            cfg.OutageSeconds,
                            ended => this.OnCallStateChanged(integration, ended));
                        // Subscribed to the same event as the controller; Disconnect removes both
                        // subscriptions.
                        integration.CallStateChanged += watchdog.Observe;
                        watchdog.Start();
                    }

                    // All four values are published together under the lock, so DialAsync never
                    // pairs the new integration with the old provider name.
                    lock (_lockphoneProvider) {
                        _watchdog = watchdog;
                        PhoneProviderController._integration = integration;
                        _integrationName = provider.DisplayName;
                        // Either the system or the user setting is enough to switch dialing to
                        // protocol.
                        _dialViaProtocol = cfg.DialViaProtocol || userCfg.DialViaProtocol;
                    }
                    // Anbieter mit Live-Ereignissen starten den Empfang
                    if ((integration.Capabilities & TelephonyCapabilities.LiveEvents) != 0) {
                        ((ICallEventSource)integration).StartAsync(CancellationToken.None);
                    }
                } catch (Exception ex) {
                    // Any failure leaves the user disconnected and is only logged with its
                    // message.
                    PhoneProviderHelper.Log("Telefonie", $"Initialisierung fehlgeschlagen: {ex.Message}");
                } finally {
                    // Clearing the busy flag and consuming the rerun request happen in one lock,
                    // so a request arriving in between is not lost.
                    bool doInitializeAgain;
                    lock (_lockphoneProvider) {
                        _isInitializingPhoneProvider = false;
                        doInitializeAgain = _initializeAgain;
                        _initializeAgain = false;
                    }
                    // The rerun starts after the flag is cleared; otherwise it would only set
                    // _initializeAgain again and return.
                    if (doInitializeAgain)
                        this.Initialize(userId);
                }
            });
        }

        /// <summary>
        /// Legt für alle übrigen aktiven, unterstützten Anbieter, für die der aktuelle
        /// Benutzer noch keinen Eintrag hat, einen Benutzer-Eintrag an. Ist genau eine
        /// Konfiguration des Anbietertyps aktiv, wird die Nebenstelle aus den
        /// Benutzerstammdaten übernommen.
        /// </summary>
        private void EnsureUserConfigsForOtherProviders(PhoneProviderConfig primary, Guid userId) {
            // Failures here are only logged, so initialization for the primary provider continues.
            try {
                // One object space serves reading, creating and committing, so new entries see the
                // same user object.
                using var os = this.Application.CreateObjectSpace(typeof(PhoneProviderUserConfig));
                var user = os.GetObjectByKey<ApplicationUser>(userId);
                // No user object for the key: nothing is created.
                if (user == null)
                    return;
                // Only active configurations of supported types other than the primary one are
                // considered.
                var configs = os.GetObjects<PhoneProviderConfig>().Where(c => c.IsActive && c.ProviderType != primary.ProviderType && PhoneProviderRegistry.Get(c.ProviderType) != null).ToList();
                // Provider types for which this user already has an entry, whether active or not.
                var existing = os.GetObjects<PhoneProviderUserConfig>().Where(c => c.User != null && c.User.Oid == userId).Select(c => c.ProviderType).ToList();
                bool modified = false;
                // Distinct gives each provider type at most one new entry, even with several
                // active configurations of that type.
                foreach (var type in configs.Select(c => c.ProviderType).Distinct()) {
                    if (existing.Contains(type))
                        continue;
                    var entry = os.CreateObject<PhoneProviderUserConfig>();
                    entry.ProviderType = type;
                    entry.User = user;
                    // Nebenstelle des Benutzers übernehmen, wenn nur eine Konfiguration dieses Anbieters aktiv ist
                    if (configs.Count(c => c.ProviderType == type) == 1 && !string.IsNullOrWhiteSpace(user.PhoneExtension)) {
                        entry.Extension = user.PhoneExtension;
                    }
                    modified = true;
                }
                // Commits only when at least one entry was created, so an unchanged set causes no
                // write.
                if (modified)
                    os.CommitChanges();
            } catch (Exception ex) {
                PhoneProviderHelper.Log("Telefonie", $"Benutzer-Einträge konnten nicht angelegt werden: {ex.Message}");
            }
        }

		/// <summary>
		/// Öffnet den Konfigurations-Dialog, falls der aktuelle Benutzer bei einem der aktiven Anbieter
		/// noch keinen vollständigen Eintrag hat. Nur einmal pro Anbietertyp und Sitzung (_dialogShownTypes),
		/// damit ein Fehler im Dialog selbst nicht zu einer Endlosschleife führt.
		/// </summary>
		private void ShowPendingUserConfigDialog(PhoneProviderConfig primary, Guid userId) {
            // A dialog is already pending or open, so no second one is queued.
            if (_isShowingUserConfigDialog)
                return;

            using var os = Application.CreateObjectSpace(typeof(PhoneProviderUserConfig));
            // Unlike EnsureUserConfigsForOtherProviders, the primary provider is included here.
            var allActiveConfigs = os.GetObjects<PhoneProviderConfig>().Where(c => c.IsActive).ToList();
            var userConfigs = os.GetObjects<PhoneProviderUserConfig>().Where(c => c.User != null && c.User.Oid == userId).ToList();

            // Zuerst der primäre Anbieter, danach die übrigen aktiven Anbieter
			var typesToConsider = new List<PhoneProviderType> { primary.ProviderType };
            // Keeps the primary type first, then adds the other active types in object order
            // without duplicates.
            foreach (var cfg in allActiveConfigs) {
                if (!typesToConsider.Contains(cfg.ProviderType))
                    typesToConsider.Add(cfg.ProviderType);
            }

            foreach (var type in typesToConsider) {
                var provider = PhoneProviderRegistry.Get(type);
                // Only a configuration that the provider reports as configured counts; unsupported
                // or unconfigured types are skipped.
                var cfg = provider == null ? null : allActiveConfigs.FirstOrDefault(c => c.ProviderType == type && provider.IsConfigured(c));
                if (provider == null || cfg == null)
                    continue;
                // A missing entry yields null, which NeedsUserInput treats as pending.
                var userCfg = userConfigs.FirstOrDefault(c => c.ProviderType == type);
                if (!NeedsUserInput(provider, cfg, userCfg))
                    continue;
                // Höchstens einmal je Anbieter und Sitzung
                lock (_dialogShownTypes) {
                    // Add returns false for a type already shown this session; the lock is needed
                    // because Initialize runs on background tasks.
                    if (!_dialogShownTypes.Add(type))
                        continue;
                }
                // At most one dialog per call; further pending types are found by the Initialize
                // runs that the dialog's handlers trigger.
                this.ShowUserConfigDetailView(cfg, provider);
                return;
            }
        }

        /// <summary>
        /// Ob für einen Anbieter noch eine Benutzereingabe nötig ist, d.h.
        /// kein (bzw. unbrauchbarer) eigener Eintrag vorhanden ist.
        /// Deaktivierte Einträge sind nie offen.
        /// </summary>
        internal static bool NeedsUserInput(IPhoneProvider provider, PhoneProviderConfig cfg
            , PhoneProviderUserConfig userCfg) {
            // No entry at all always needs input.
            if (userCfg == null)
                return true;
            // A deactivated entry counts as settled even if it would fail validation.
            if (userCfg.Deactivate)
                return false;
            // Agfeo benötigt keine Nebenstelle im Benutzer-Eintrag
            return provider.ValidateUserConfig(cfg, userCfg) != null
                || (provider.Type != PhoneProviderType.Agfeo
                    && string.IsNullOrWhiteSpace(userCfg.Extension));
        }

        /// <summary>
        /// Öffnet einen modalen Detailansicht-Dialog zum Eintragen der Zugangsdaten
        /// des Benutzers für den angegebenen Anbieter. Nach Bestätigung wird die
        /// Verbindung geprüft und aufgebaut.
        /// </summary>
        private void ShowUserConfigDetailView(PhoneProviderConfig cfg
            , IPhoneProvider provider) {
            // Without an application no dialog can be shown, and the flag is left untouched.
            if (Application == null)
                return;
            // Set before switching to the UI thread, so ShowPendingUserConfigDialog calls made
            // meanwhile return early.
            _isShowingUserConfigDialog = true;
            string providerName = provider.DisplayName;
            RunInUIThread(() => {
                try {
                    // The info box comes first, so the user knows why the dialog opens.
                    Application.ShowInfoBox(
                        $"Bitte geben Sie Ihre {providerName}-Zugangsdaten im folgenden Dialog ein."
                        , $"{providerName}-Zugangsdaten erforderlich"
                    );
                    // This object space is not disposed here because it backs the detail view and
                    // the later commit.
                    var os = Application.CreateObjectSpace(typeof(PhoneProviderUserConfig));
                    object userId = SecuritySystem.CurrentUserId;
                    // Reuses this user's existing entry for the provider type, or creates one when
                    // there is none or no user is logged in.
                    var userCfg = userId != null
                        ? os.GetObjects<PhoneProviderUserConfig>()
                            .FirstOrDefault(c => c.ProviderType == cfg.ProviderType
                                && c.User != null && c.User.Oid == (System.Guid)userId)
                        : null;
                    if (userCfg == null) {
                        userCfg = (PhoneProviderUserConfig)os.CreateObject(typeof(PhoneProviderUserConfig));
                    }
                    // Sets the type only when it differs, so an existing entry is not marked
                    // modified without need.
                    if (userCfg.ProviderType != cfg.ProviderType)
                        userCfg.ProviderType = cfg.ProviderType;
                    // Links a new entry to the logged-in user.
                    if (userCfg.User == null && userId != null)
                        userCfg.User = os.GetObjectByKey<ApplicationUser>((System.Guid)userId);
                    // Nebenstelle aus den Benutzerstammdaten vorbelegen, wenn nur eine Konfiguration dieses Anbieters existiert
                    if (os.GetObjects<PhoneProviderConfig>().Count(c => c.ProviderType == cfg.ProviderType) == 1
                        && string.IsNullOrWhiteSpace(userCfg.Extension)) {
                        // Counts all configurations of the type, active or not. With exactly one,
                        // and a blank extension, the master-data extension is filled in.
                        if (!string.IsNullOrWhiteSpace(userCfg.User?.PhoneExtension))
                            userCfg.Extension = userCfg.User.PhoneExtension;
                    }

                    // The detail view edits the entry inside os; the dialog controller supplies
                    // the accept action.
                    var detailView = Application.CreateDetailView(os, userCfg);
                    var dialogController = Application.CreateController<DialogController>();
                    // Shared by both handlers, so closing after a successful accept does not
                    // initialize a second time.
                    bool accepted = false;
                    // Ohne Bestätigung geschlossen: Sperre aufheben und Verbindungsaufbau erneut versuchen
					detailView.Closed += (_, _) => {
                        // Accepting already cleared the flag and initialized.
                        if (accepted)
                            return;
                        // Closing without accepting frees the dialog lock; the type stays in
                        // _dialogShownTypes, so this dialog does not reopen automatically for it.
                        _isShowingUserConfigDialog = false;
                        object currentUserId = SecuritySystem.CurrentUserId;
                        if (currentUserId != null)
                            this.Initialize(currentUserId);
                    };
                    // Commit runs before the connection test, so entries that fail the test are
                    // already saved.
                    dialogController.Accepting += (_, e) => {
                        try {
                            os.CommitChanges();
                            accepted = true;
                            // Integration deaktiviert? Dann nichts zu testen.
                            if (!userCfg.Deactivate)
                                PhoneProviderController.TestPhoneProviderConnection(cfg, userCfg);
                            // Cleared only after a passed test, or right away for a deactivated
                            // entry.
                            _isShowingUserConfigDialog = false;
                            // Verbindung nach bestandener Prüfung aufbauen
                            object currentUserId = SecuritySystem.CurrentUserId;
                            if (currentUserId != null)
                                this.Initialize(currentUserId);
                        } catch (Exception ex) {
                            // The dialog stays open; closed now, it counts as not accepted.
                            accepted = false;
                            ex.ShowWithoutThrowException(Application);
                            // Cancelling keeps the modal dialog open so the user can correct the
                            // entries.
                            e.Cancel = true;
                        }
                    };
                    // A new modal window opens, independent of the current frame.
                    var svp = new ShowViewParameters(detailView) {
                        TargetWindow = TargetWindow.NewModalWindow
                    };
                    svp.Controllers.Add(dialogController);
                    // ShowViewSource without a frame or action, because the dialog is opened by
                    // code.
                    Application.ShowViewStrategy.ShowView(svp, new ShowViewSource(null, null));
                } catch (Exception ex) {
                    // If building the dialog fails, the flag is cleared; the type is already
                    // recorded, so the dialog does not come back automatically this session.
                    ex.Save();
                    _isShowingUserConfigDialog = false;
                }
            });
        }

        /// <summary>
        /// Prüft die Verbindung mit der angegebenen Anbieter- und Benutzerkonfiguration.
        /// Fehler werden als <see cref="UserFriendlyException"/> gemeldet, damit der
        /// Benutzer die Eingaben korrigieren kann.
        /// </summary>
        public static void TestPhoneProviderConnection(PhoneProviderConfig cfg
            , PhoneProviderUserConfig userCfg) {
            // The message uses the user entry's type because there is no configuration to name.
            if (cfg == null)
                throw new UserFriendlyException(
                    $"Keine vollständige Provider-Konfiguration für '{userCfg.ProviderType}' gefunden.");
            // An unsupported type is reported in a form the user can read instead of failing
            // later.
            var provider = PhoneProviderRegistry.Get(cfg.ProviderType);
            if (provider == null)
                throw new UserFriendlyException(
                    $"Der Anbieter '{cfg.ProviderType}' wird nicht unterstützt.");
            // Blocks until the asynchronous test ends; GetAwaiter().GetResult rethrows the test's
            // own exception rather than an AggregateException, so callers see its message.
            provider.TestAsync(cfg, userCfg).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Liefert die erste vollständig konfigurierte Konfiguration des angegebenen
        /// Anbietertyps oder null, wenn der Anbieter nicht unterstützt wird oder keine existiert.
        /// </summary>
        public static PhoneProviderConfig FindConfig(IObjectSpace os
            , PhoneProviderType type) {
            // Same selection rule as in ShowPendingUserConfigDialog, but inactive configurations
            // also qualify here.
            var provider = PhoneProviderRegistry.Get(type);
            if (provider == null)
                return null;
            // The first configuration of the type that the provider reports as configured; null
            // when there is none.
            return os.GetObjects<PhoneProviderConfig>()
                .FirstOrDefault(c => c.ProviderType == type && provider.IsConfigured(c));
        }


        private void OnCallStateChanged(object sender, Telephony.TapiCallEventArgs e) {
            // The policy chooses one of three paths: ignore, mark the active call as ended, or
            // show a toast.
            var decision = Telephony.PhoneCallEventPolicy.Decide(e);

            // Ereignis wird nicht angezeigt; klingelnde oder verbundene Anrufe nur protokollieren
            if (decision.Action == Telephony.PhoneCallEventAction.Ignore) {
                // Ignored events are logged only in the ringing and connected states, with masked
                // numbers.
                var state = e.State;
                if (state == Telephony.CallState.Ringing || state == Telephony.CallState.Connected) {
                    PhoneProviderHelper.Log("Telefonie",
                        $"Nicht angezeigt ({decision.Reason}): Zustand {e.State}, Richtung {e.Direction}, " +
                        $"Anrufer {PhoneProviderHelper.MaskNumber(e.CallerId)}, Ziel {PhoneProviderHelper.MaskNumber(e.CalledId)}");
                }
                return;
            }

            // A timestamp in the future is clamped to the current time: an event stamped 12:00:05
            // handled at 12:00:03 ends the call at 12:00:03.
            if (decision.Action == Telephony.PhoneCallEventAction.EndCall) {
                // Anrufüberwachung: Anruf als beendet markieren
                System.DateTime ended = e.Timestamp > System.DateTime.Now
                    ? System.DateTime.Now : e.Timestamp;
                // The frame's controller is resolved on the UI thread; a missing frame or
                // controller does nothing, and errors are saved rather than passed back to the
                // event source.
                this.RunInUIThread(() => {
                    try {
                        this.FrameMain?
                            .GetController<InComingCallProtocolController>()?
                            .FinishActiveCall(ended);
                    } catch (Exception ex) {
                        ex.Save();
                    }
                });
                return;
            }
            // The number and connection flag are copied to locals before the UI-thread lambda
            // captures them.
            string callerId = decision.Number;
            bool connected = decision.Connected;
            this.RunInUIThread(() => {
                try {
                    this.FrameMain?
                        .GetController<InComingCallProtocolController>()?
                        .ShowIncomingCallToast(callerId, connected);
                } catch (Exception ex) {
                    ex.Save();
                }
            });
        }


        /// <summary>
        /// Wählt eine Rufnummer über die aktive Telefonie-Verbindung. Rückgabewert 'false'
        /// bedeutet, dass der Aufrufer auf callto ausweichen soll.
        /// </summary>
        public static async Task<bool> DialAsync(string numberToDial) {
            // All three values are read in one lock, so they belong to the same connection.
            string provider;
            Telephony.ITelephonyIntegration integration;
            bool viaProtocol;
            lock (_lockphoneProvider) {
                integration = PhoneProviderController._integration;
                provider = _integrationName;
                viaProtocol = _dialViaProtocol;
            }
            // The empty-number check comes after the snapshot; a blank number returns false, so
            // the caller may fall back to callto.
            if (string.IsNullOrWhiteSpace(numberToDial))
                return false;

            // Wählen über Protokoll ist in der Anlage oder beim Benutzer eingestellt:
			// nicht über die API wählen.
			if (viaProtocol) {
                // Logged under the provider name when connected, otherwise under the general
                // telephony label.
                PhoneProviderHelper.Log(string.IsNullOrEmpty(provider) ? "Telefonie" : provider,
                    "Wählen über Protokoll (Einstellung der Anlage oder des Benutzers)");
                return false;
            }

            // No integration: nothing is connected, so dialing falls back to callto.
            if (integration == null) {
                PhoneProviderHelper.Log("Telefonie",
                    "Keine aktive Verbindung, Fallback callto");
                return false;
            }
            // Integrations without the CallControl capability cannot dial; the bit test is zero
            // when it is missing.
            if ((integration.Capabilities & Telephony.TelephonyCapabilities.CallControl) == 0) {
                PhoneProviderHelper.Log(provider,
                    "Keine Wählfunktion eingerichtet, Fallback callto");
                return false;
            }

            // The number appears in the log only in masked form.
            try {
                PhoneProviderHelper.Log(provider,
                    $"Wahl über API: {PhoneProviderHelper.MaskNumber(numberToDial)}");
                // The default cancellation token sets no limit here; the call waits as long as the
                // integration takes.
                await integration.StartCallAsync(new Telephony.CallStartRequest {
                    Destination = numberToDial
                }, default).ConfigureAwait(false);
                return true;
            } catch (Telephony.PhoneDialOutcomeUnknownException ex) {
                // Ergebnis des Wählauftrags unbekannt.
                // KEIN Fallback auf callto: das könnte denselben Anruf ein zweites Mal wählen.
                PhoneProviderHelper.Log(provider,
                    $"Wahl über API: Ergebnis unbekannt, kein Fallback. {ex.Message}");
                // Returns true because the call may already be ringing, and a fallback could dial
                // a second time.
                ex.Save();
                return true;
            } catch (Exception ex) {
                // Any other failure means the call was not placed, so callto takes over.
                PhoneProviderHelper.Log(provider,
                    $"Wahl über API fehlgeschlagen, Fallback callto: {ex.Message}");
                ex.Save();
                return false;
            }
        }


        /// <summary>
        /// Static, so Disconnect can unhook it from any instance, whichever one subscribed it.
        /// </summary>
        private static void OnErrorOccurred(object sender, Telephony.TelephonyErrorEventArgs e) {
            var ex = e.Error;
            if (ex == null)
                return;
            // Fehler nur protokollieren
            ex.Save();
        }

        /// <summary>
        /// The shared connection is not closed here; it remains for other frames and later windows.
        /// </summary>
        protected override void OnDeactivated() {
            base.OnDeactivated();
        }
    }
}
