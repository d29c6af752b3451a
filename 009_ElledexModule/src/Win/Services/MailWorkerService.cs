/*
 * Stores pending mail and fax items and drives them through three time-buffered Rx subjects that
 * batch, deduplicate and process them in one shared mail session per batch. StartAsync creates a
 * Run, which holds a cancellation token and a subscription container, then waits the start delay
 * and any batches still in flight from an earlier run, subscribes the pipelines and reloads stored
 * items. Stop cancels that Run and disposes its subscriptions and pending retry timers. Add saves
 * an item before posting it, so an item posted while no run is subscribed can still be reloaded on
 * the next start. DoWork deletes filed items, saves failed ones and schedules retries, and Requeue
 * routes items whose mail was not found.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Elledex.Extensions;
using Elledex.Mapi;
using Elledex.Mail;

namespace Elledex.Module.Win.Services
{
    /// <summary>
    /// Pending E-Mail- und Fax-Vorgänge überleben einen Neustart: sie werden gespeichert
    /// und zum Start wieder in die Pipeline eingereiht.
    /// </summary>
    public sealed class MailWorkerService : IMailWorkerQueue, IDisposable
    {
        private readonly IMailWorkerItemStore store;
        private readonly IMailWorkerOutlookSessionFactory outlookFactory;
        /// <summary>
        /// Called once per batch in DoWork, so each batch gets its own filing service.
        /// </summary>
        private readonly Func<IMailFilingService> createFilingService;
        private readonly ITaskViewUpdaterFactory viewUpdaters;
        /// <summary>
        /// Always invoked through the UI dispatcher in ReportToUser, never directly from a pool
        /// thread.
        /// </summary>
        private readonly Action<Exception> reportToUser;
        private readonly MailWorkerTimings timings;

        /// <summary>
        /// Guards started, disposed and run, which StartAsync, Stop and Dispose read and swap
        /// together.
        /// </summary>
        private readonly object gate = new object();

        /// <summary>
        /// Main entry for mail items. Synchronize serializes OnNext, because Add, retry timers and
        /// DoWork all post from different pool threads.
        /// </summary>
        private readonly ISubject<MailWorkerItem> mailObserver = Subject.Synchronize(new Subject<MailWorkerItem>());
        /// <summary>
        /// Holding queue for items whose mail was not found yet; its handler either forwards an
        /// item to mailObserver or posts it back here for another window.
        /// </summary>
        private readonly ISubject<MailWorkerItem> mailQueueObserver = Subject.Synchronize(new Subject<MailWorkerItem>());
        private readonly ISubject<MailWorkerItem> faxConfirmationQueueObserver = Subject.Synchronize(new Subject<MailWorkerItem>());
        /// <summary>
        /// In-flight batch tasks, kept outside Run so that a new run can wait for batches of a
        /// stopped one; the byte value is unused.
        /// </summary>
        private readonly ConcurrentDictionary<Task, byte> runningBatches = new ConcurrentDictionary<Task, byte>();

        /// <summary>
        /// Volatile because ReportToUser reads it from pool threads; it is set under the lock and
        /// keeps the dispatcher of the most recent start.
        /// </summary>
        private volatile IUiDispatcher ui;
        private bool started;
        private bool disposed;
        /// <summary>
        /// Current run, or null while stopped.
        /// </summary>
        private Run run;

        public MailWorkerService(IMailWorkerItemStore store, IMailWorkerOutlookSessionFactory outlookFactory, Func<IMailFilingService> createFilingService, ITaskViewUpdaterFactory viewUpdaters, Action<Exception> reportToUser, MailWorkerTimings timings)
        {
            this.store = store;
            this.outlookFactory = outlookFactory;
            this.createFilingService = createFilingService;
            this.viewUpdaters = viewUpdaters;
            this.reportToUser = reportToUser;
            this.timings = timings;
        }

        /// <summary>
        /// Richtet die Warteschlange ein. Eine fehlgeschlagene Einrichtung setzt die Flags
        /// zurück, so daß erneut gestartet werden kann.
        /// </summary>
        public async Task StartAsync(IUiDispatcher uiDispatcher)
        {
            if (uiDispatcher == null)
                throw new ArgumentNullException(paramName: nameof(uiDispatcher));

            Run current;
            lock (gate)
            {
                // A second call while started returns at once without waiting for the first setup
                // to finish; after Dispose no run is ever started.
                if (started || disposed)
                    return;

                started = true;
                ui = uiDispatcher;
                // Kept in a local so the rest of the setup refers to this run even if Stop or a
                // later start replaces the field.
                current = run = new Run();
            }

            try
            {
                await InitAsync(current);
            }
            catch (OperationCanceledException) when (current.Token.IsCancellationRequested)
            {
                // Der Lauf wurde von außen gestoppt – nicht mehr nötig.
            }
            catch
            {
                // Einrichtung gescheitert: gehört `run` noch diesem Lauf, werden die Flags
                // zurückgestellt, damit ein erneuter Start möglich ist; danach wird der Lauf beendet.
                lock (gate)
                {
                    // Only resets the flags when no Stop and restart has replaced this run in the
                    // meantime, otherwise a newer run would be marked as stopped.
                    if (ReferenceEquals(run, current))
                    {
                        started = false;
                        run = null;
                    }
                }

                // Also stops a replaced run, so any subscriptions it made before failing are
                // disposed.
                current.Stop();

                throw;
            }
        }

        /// <summary>
        /// Beendet den aktiven Lauf: überholte Zustellungen werden abbestellt, Retry-Timer
        /// fallen weg. Ein Neustart provisioniert eine frische Pipeline über
        /// <see cref="StartAsync(IUiDispatcher)"/> erneut.
        /// </summary>
        public void Stop()
        {
            Run snapshot;

            lock (gate)
            {
                // The run is swapped out under the lock and stopped outside it; a second Stop
                // finds null and does nothing.
                snapshot = run;
                run = null;
                started = false;
            }

            snapshot?.Stop();
        }

        public void Add(MailWorkerItem item)
        {
            // Fire-and-forget: the caller does not wait, and any failure ends up only in the log.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (item.IsNull())
                        return;

                    // Saved before posting so the item survives a restart; SaveItemAsync logs and
                    // swallows store errors, so the item is posted even when saving failed.
                    await SaveItemAsync(item);

                    if (item.MailType == MailType.Fax)
                        faxConfirmationQueueObserver.OnNext(item);
                    else
                        mailObserver.OnNext(item);
                }
                catch (Exception ex)
                {
                    ex.Save();
                }
            });
        }

        public void Dispose()
        {
            lock (gate)
            {
                // Set before stopping so a StartAsync that runs after this returns without
                // creating a run.
                disposed = true;
            }

            Stop();
        }

        /// <summary>
        /// Gemeinsamer Kern des Laufs: Startverzögerung, Abklingen laufender Zustellungen
        /// (höchstens bis zum Batch-Timeout) und das Laden der gespeicherten
        /// Warteschlangen-Einträge.
        /// </summary>
        private async Task InitAsync(Run current)
        {
            // Cancelling the run during this delay throws an OperationCanceledException, which
            // StartAsync ignores when the run token is cancelled.
            await Task.Delay(timings.StartDelay, current.Token);

            // Snapshot of batches still running, possibly from a stopped run.
            var running = runningBatches.Keys.ToArray();
            if (running.Length > 0)
            {
                var drained = Task.WhenAll(running);

                // Waits for whichever finishes first, all batches or the timeout; WhenAny does not
                // rethrow faults of the batches, so a failed batch does not abort setup.
                await Task.WhenAny(drained, Task.Delay(timings.BatchTimeout, current.Token));
            }

            // Covers cancellation that ended the timeout delay early, since WhenAny itself does
            // not throw.
            current.Token.ThrowIfCancellationRequested();

            // Subscribing only after the drain keeps new batches from overlapping the old ones.
            Subscribe(current);

            // LoadItemsAsync logs its own errors, so this await only completes.
            await Task.Run(() => LoadItemsAsync(current.Token));
        }

        /// <summary>
        /// Abonniert die drei Zustellpfade dieses Laufs. Die Abonnements hängen am Lauf und
        /// werden mit dessen Stop beendet.
        /// </summary>
        private void Subscribe(Run current)
        {
            var runToken = current.Token;

            // Buffer emits a list every MailBuffer interval, empty ones included, which Where
            // drops. The async handler is not awaited by Rx, so batches from successive windows
            // can overlap, and the try/catch keeps exceptions from leaving the handler.
            mailObserver.Buffer(timings.MailBuffer)
                        .Where(x => x.Any())
                        .Subscribe(async items =>
                        {
                            try
                            {
                                // The batch token is disposed only after the tracked batch
                                // finishes. Duplicate MailIDs keep their first occurrence, then
                                // the newest items are processed first.
                                using (var cts = CreateBatchCts(runToken))
                                    await Track(Task.Run(() => DoWork(items.DistinctBy(x => x.MailID)
                                                                           .OrderByDescending(x => x.CreationTime)
                                                                           .ThenBy(x => x.MailType)
                                                                           .ToArray(),
                                                                      current, cts.Token)));
                            }
                            catch (Exception ex)
                            {
                                ex.Save();
                            }
                        })
                        .AddToCompositeDisposable(current.Subscriptions);

            mailQueueObserver.Buffer(timings.MailQueueBuffer)
                             .Where(x => x.Any())
                             .Subscribe(async items =>
                                        {
                                            try
                                            {
                                                // Null entries are dropped and each MailID is
                                                // handled once per window.
                                                var mwis = items.Where(x => x.IsNotNull()).DistinctBy(x => x.MailID).ToArray();

                                                for (var i = 0; i < mwis.Length; i++)
                                                {
                                                    var item = mwis[i];

                                                    // FlowCount below 10 or a multiple of 10 goes
                                                    // straight to mailObserver; this handler does not
                                                    // change FlowCount in that case. Example: FlowCount
                                                    // 11 becomes 12 and is posted back here, and so on
                                                    // until it reaches 20, which is then forwarded.
                                                    if (item.FlowCount < 10 || (item.FlowCount % 10 == 0))
                                                    {
                                                        Post(mailObserver, item, runToken);
                                                    }
                                                    else
                                                    {
                                                        item.FlowCount++;

                                                        // Example with Version 0: FlowCount 21 becomes 22
                                                        // and the item is deleted; FlowCount 11 to 19 only
                                                        // reach 20 and are posted back.
                                                        if (item.Version == 0 && item.FlowCount > 20)
                                                            await DeleteItemAsync(item);
                                                        else
                                                            _ = Task.Run(() => Post(mailQueueObserver, item, runToken));
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                ex.Save();
                                            }
                                        })
                             .AddToCompositeDisposable(current.Subscriptions);

            // Fax confirmations are deduplicated but keep their arrival order.
            faxConfirmationQueueObserver.Buffer(timings.FaxConfirmationBuffer)
                                        .Where(x => x.Any())
                                        .Subscribe(async items =>
                                                   {
                                                       try
                                                       {
                                                           using (var cts = CreateBatchCts(runToken))
                                                               await Track(Task.Run(() => DoWork(items.DistinctBy(x => x.MailID).ToArray(), current, cts.Token)));
                                                       }
                                                       catch (Exception ex)
                                                       {
                                                           ex.Save();
                                                       }
                                                   })
                                        .AddToCompositeDisposable(current.Subscriptions);
        }

        /// <summary>
        /// Vermerkt den Batch in <see cref="runningBatches"/>, bis er abgeschlossen ist;
        /// <see cref="InitAsync"/> wartet beim Start auf laufende Batches.
        /// </summary>
        private Task Track(Task batch)
        {
            // Registered before the continuation, so a batch that is already complete is still
            // removed.
            runningBatches.TryAdd(batch, default);

            // Removes the task however it ends; TaskScheduler.Default keeps the continuation off
            // any captured scheduler.
            _ = batch.ContinueWith(done => runningBatches.TryRemove(done, out _), TaskScheduler.Default);

            // Returns the original task, so the subscriber's await sees its exceptions.
            return batch;
        }

        /// <summary>Mit dem Lauf verknüpfte Abbruchquelle, die nach dem Batch-Timeout abbricht.</summary>
        private CancellationTokenSource CreateBatchCts(CancellationToken runToken)
        {
            // Linked to the run, so Stop cancels the batch as well as the timeout does.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(runToken);
            cts.CancelAfter(timings.BatchTimeout);

            return cts;
        }

        /// <summary>
        /// Weitergabe an eine Warteschlange; nach dem Stop des Laufs wird nichts mehr eingereiht.
        /// </summary>
        private static void Post(ISubject<MailWorkerItem> queue, MailWorkerItem item, CancellationToken runToken)
        {
            // Items posted after the run is cancelled are dropped here; anything saved before
            // stays in the store for the next load.
            if (!runToken.IsCancellationRequested)
                queue.OnNext(item);
        }

        /// <summary>
        /// Verarbeitet einen Batch in einer gemeinsamen E-Mail-Sitzung. Abgelegte Einträge
        /// werden gelöscht, fehlgeschlagene gespeichert und gegebenenfalls erneut versucht;
        /// dem Benutzer wird der erste Fehler des Batches gemeldet.
        /// </summary>
        private async Task DoWork(IEnumerable<MailWorkerItem> mails, Run current, CancellationToken cts)
        {
            var runToken = current.Token;
            IMailWorkerOutlookSession outlook = null;
            var failures = new List<Exception>();

            try
            {
                // Opening the session happens per batch; a failure here leads to the outer catch,
                // which retries the whole batch.
                outlook = await outlookFactory.OpenAsync();

                var processor = new MailWorkerProcessor(createFilingService(), CreateViewUpdater);

                foreach (var mwi in mails)
                {
                    // After a timeout or stop, the remaining items are posted to mailObserver
                    // unprocessed, faxes included; Post drops them if the run has ended.
                    if (cts.IsCancellationRequested)
                    {
                        Post(mailObserver, mwi, runToken);
                        continue;
                    }

                    try
                    {
                        var outcome = await processor.ProcessAsync(mwi, outlook, cts);

                        switch (outcome.Status)
                        {
                            case MailWorkerStatus.Filed:
                            {
                                // Die Ablage ist erfolgt; ein nachgelagerter Fehler wird nur protokolliert.
                                if (outcome.Error is {} throwable)
                                    throwable.Save($"MailID: {mwi.MailID} Subject: {mwi.Subject}");

                                // Filed items are removed from the store even when a later step
                                // reported an error.
                                await DeleteItemAsync(mwi);
                                break;
                            }
                            case MailWorkerStatus.MailNotFound:
                            {
                                Requeue(mwi, runToken);
                                break;
                            }
                            case MailWorkerStatus.Failed:
                            {
                                outcome.Error.Save($"MailID: {mwi.MailID} Subject: {mwi.Subject}");

                                // Die Retry-Entscheidung wird mit dem Eintrag gespeichert, bevor ein
                                // erneuter Versuch geplant wird.
                                var retry = MailWorkerProcessor.DecideRetryAfterFailure(mwi, outcome.RetrySafe);

                                await SaveItemAsync(mwi);

                                // No delay means no retry; the item stays stored for the next
                                // startup.
                                if (retry.Delay is {} delay)
                                    ScheduleRetry(mwi, delay, current);

                                // Gemeldet wird gesammelt nach dem Batch, nicht je Fehler.
                                if (retry.ReportToUser)
                                    failures.Add(outcome.Error);

                                break;
                            }
                            // Only logged: the item is neither deleted nor saved and stays in the
                            // store as it was.
                            case MailWorkerStatus.TaskNotFound:
                                outcome.Error.Save($"MailID: {mwi.MailID} Subject: {mwi.Subject}");
                                break;
                            default:
                                break;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Abgebrochene Arbeit wird wieder eingereiht, solange der Lauf aktiv ist.
                        Post(mailObserver, mwi, runToken);
                    }
                    catch (Exception ex)
                    {
                        // Unexpected errors are logged and reported, but the item is not saved or
                        // retried here.
                        ex.Save($"MailID: {mwi.MailID} Subject: {mwi.Subject}");
                        failures.Add(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Öffnen der E-Mail-Sitzung oder Aufbau der Verarbeitung ist fehlgeschlagen.
                ReportToUser(ex);

                // Die Einträge des Batches werden mit dem Backoff der Fehlerbehandlung erneut versucht.
                foreach (var mwi in mails)
                {
                    // Uses the overload without a retry-safety flag. The batch is an array, so it
                    // can be enumerated a second time.
                    var retry = MailWorkerProcessor.DecideRetryAfterFailure(mwi);
                    await SaveItemAsync(mwi);
                    if (retry.Delay is {} delay)
                        ScheduleRetry(mwi, delay, current);
                }
            }
            finally
            {
                // The session is released on every path, including failures while opening it.
                outlook?.Dispose();
            }

            // Nur der erste Fehler des Batches wird dem Benutzer gemeldet.
            if (failures.Count > 0)
                ReportToUser(failures[0]);
        }

        /// <summary>
        /// Meldet einen Fehler über den UI-Dispatcher an den Benutzer.
        /// </summary>
        private void ReportToUser(Exception ex)
        {
            // Marshals the callback onto the UI thread of the last started dispatcher.
            ui.Post(() => reportToUser(ex));
        }

        private ITaskViewUpdater CreateViewUpdater(Guid taskOid)
        {
            // Each view updater gets the UI dispatcher and reports its errors through the same
            // path.
            return viewUpdaters.Create(taskOid, ui, ReportToUser);
        }

        private void ScheduleRetry(MailWorkerItem mwi, TimeSpan delay, Run current)
        {
            // A stopped run schedules no timers.
            if (current.Token.IsCancellationRequested)
                return;

            // Der Timer hängt am Lauf und fällt mit dessen Stop weg.
            Observable.Timer(delay).Subscribe(_ => Post(mwi.MailType == MailType.Fax ? faxConfirmationQueueObserver : mailObserver, mwi, current.Token))
                      .AddToCompositeDisposable(current.Subscriptions);
        }

        /// <summary>
        /// Reiht eine noch nicht gefundene Mail je nach Ziel wieder ein: direkt, in die
        /// Fax-Bestätigung oder in die verzögerte Mail-Warteschlange.
        /// </summary>
        private void Requeue(MailWorkerItem mwi, CancellationToken runToken)
        {
            // Any route other than Mail or FaxConfirmation goes to the delayed queue, where the
            // FlowCount gate applies.
            switch (MailWorkerProcessor.RouteNotFound(mwi))
            {
                case MailWorkerQueue.Mail:
                    Post(mailObserver, mwi, runToken);
                    break;
                case MailWorkerQueue.FaxConfirmation:
                    Post(faxConfirmationQueueObserver, mwi, runToken);
                    break;
                default:
                    Post(mailQueueObserver, mwi, runToken);
                    break;
            }
        }

        private async Task DeleteItemAsync(MailWorkerItem mwi)
        {
            try
            {
                // Errors are logged and swallowed so one failing store call does not abort a
                // batch; the item then remains stored and is reconsidered at the next startup.
                await store.DeleteAsync(mwi);
            }
            catch (Exception ex)
            {
                ex.Save($"Eintrag der Warteschlange konnte nicht gelöscht werden. MailID: {mwi.MailID} Subject: {mwi.Subject}");
            }
        }

        private async Task SaveItemAsync(MailWorkerItem mwi)
        {
            try
            {
                // Errors are logged and swallowed, so callers continue with the in-memory item.
                await store.SaveAsync(mwi);
            }
            catch (Exception ex)
            {
                ex.Save($"MailID: {mwi.MailID} Subject: {mwi.Subject}");
            }
        }

        /// <summary>
        /// Lädt die gespeicherten Warteschlangen-Einträge und reiht sie wieder ein oder löscht
        /// sie. Unlesbare Einträge werden einzeln protokolliert.
        /// </summary>
        private async Task LoadItemsAsync(CancellationToken runToken)
        {
            try
            {
                // The store returns readable items and read failures separately, so one corrupt
                // entry does not hide the rest.
                var loaded = await store.LoadAllAsync();

                foreach (var failure in loaded.Failures)
                    failure.Error.Save($"Eintrag der Warteschlange nicht lesbar: {failure.Source}");

                foreach (var mwi in loaded.Items)
                {
                    try
                    {
                        // Decided against the local current time; every action other than the two
                        // enqueue cases deletes the entry.
                        switch (MailWorkerProcessor.DecideOnStartup(mwi, DateTime.Now))
                        {
                            case MailWorkerStartupAction.EnqueueMail:
                                Post(mailObserver, mwi, runToken);
                                break;
                            case MailWorkerStartupAction.EnqueueFaxConfirmation:
                                Post(faxConfirmationQueueObserver, mwi, runToken);
                                break;
                            default:
                                await DeleteItemAsync(mwi);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Per-item catch, so one failing entry does not stop the others from
                        // loading.
                        ex.Save();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Save();
            }
        }

        /// <summary>Der Lebenszeitbehälter eines Starts.</summary>
        private sealed class Run
        {
            /// <summary>
            /// One token source per run, never reused; a restart creates a new Run.
            /// </summary>
            private readonly CancellationTokenSource cts = new CancellationTokenSource();

            public CancellationToken Token => cts.Token;

            public CompositeDisposable Subscriptions { get; } = new CompositeDisposable();

            public void Stop()
            {
                // Cancelling first lets running batches and Post see the stop before the
                // subscriptions and timers are disposed; calling this twice has no further effect.
                cts.Cancel();
                Subscriptions.Dispose();
            }
        }
    }
}
