/*
 * Runs template initialization once in the background, then resolves the local signature templates
 * with the current user's properties after each logon. Initialization and every resolution run on
 * the given scheduler. Resolutions are queued one after another, and failures are logged instead
 * of ending the pipeline.
 */
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Helpers;

/// <summary>
/// Initialisiert die lokalen AppData-Vorlagen im Hintergrund und löst sie nach jeder Anmeldung mit den BO-Properties
/// des Benutzers auf, ohne den Start zu beeinträchtigen (Auflösung im Hintergrund, nacheinander).
/// </summary>
public sealed class LocalSignatureSync : IDisposable {
    readonly IDisposable subscription;

    /// <param name="initTemplates">einmalig beim Start im Hintergrund ausführen</param>
    /// <param name="resolve">Auflösen der lokalen AppData-Vorlagen nach jeder Anmeldung</param>
    public LocalSignatureSync(IObservable<IReadOnlyList<(string NameWithoutBrackets, string Value)>?> userProps,
            Action initTemplates, Action<IReadOnlyList<(string NameWithoutBrackets, string Value)>?> resolve,
            IScheduler scheduler) {
        ArgumentNullException.ThrowIfNull(userProps);
        ArgumentNullException.ThrowIfNull(initTemplates);
        ArgumentNullException.ThrowIfNull(resolve);
        ArgumentNullException.ThrowIfNull(scheduler);
        // Observable.Start begins initialization immediately and emits once when it finishes.
        // CombineLatest therefore forwards no properties before then, and logons that arrive
        // earlier collapse into the latest property list.
        var logonStarted = Observable.Start(() => RunSafe(initTemplates), scheduler);
        subscription = logonStarted
                .CombineLatest(userProps, (_, props) => props)
                .Select(props => Observable.Defer(() => Observable.Start(() => RunSafe(() => resolve(props)), scheduler)))
            .Concat()
            .Subscribe(_ => { }, ex => { ex.Save(); });
    }

    /// <summary>Komposition für die Application.</summary>
    public static LocalSignatureSync Start(XafApplication application) {
        ArgumentNullException.ThrowIfNull(application);
        return new LocalSignatureSync(
            Observable.FromEventPattern<LogonEventArgs>(handler => application.LoggedOn += handler, handler => application.LoggedOn -= handler)
                .Select(_ => ReadUserProps(application))
                .Where(props => props is { Count: > 0 }),
            initTemplates: () => EmailDialogOptions.InitTemplateFiles(false),
            resolve: props => LocalSignatureResolver.CreateDefault().Resolve(props!),
            scheduler: TaskPoolScheduler.Default);
    }

    /// <summary>
    /// Disposing unsubscribes the pipeline, which also detaches the LoggedOn handler.
    /// </summary>
    public void Dispose() => subscription.Dispose();

    static IReadOnlyList<(string NameWithoutBrackets, string Value)>? ReadUserProps(XafApplication application) {
        try {
            // Exceptions while reading are logged and yield null, which the filter in Start drops.
            return application.CurrentUser?.GetPropertiesList();
        } catch (Exception ex) {
            ex.Save();
            return null;
        }
    }

    static void RunSafe(Action action) {
        try {
            action();
        } catch (Exception ex) {
            ex.Save();
        }
    }
}
