using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo.Metadata;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Win.Services;

/// <summary>Beschreibung eines geänderten Objekts für das Commit-Protokoll.</summary>
public sealed record TracedObject(
    string TypeName,
    object Key,
    string State,
    IReadOnlyList<string> Members ) {
    public override string ToString() =>
        $"{TypeName} {Key} {State}{( Members.Count > 0 ? " [" + string.Join( ", ", Members ) + "]" : "" )}";
}

public static class TaskCommitTraceFormatter {
    public const int MaxFrames = 12;
    public const int MaxObjects = 50;

    public static string Format( DateTime time, string phase, int objectSpaceId, int threadId, bool isPoolThread,
        IEnumerable<TracedObject> objects, IEnumerable<string> frames ) {
        var ob = (objects ?? Enumerable.Empty<TracedObject>()).ToList();
        var list = string.Join( "; ", ob.Take( MaxObjects ) );
        if( ob.Count > MaxObjects )
            list += $"; … (+{ob.Count - MaxObjects})";
        var line = $"{time:HH:mm:ss.fff} {phase,-9} ObjectSpace {objectSpaceId:x8}  Thread {threadId}{( isPoolThread ? " (Pool)" : "" )}  {list}";
        var stack = string.Join( " <- ", frames ?? Enumerable.Empty<string>() );
        return stack.Length > 0 ? line + Environment.NewLine + "    " + stack : line;
    }

    /// <summary>Von innen nach außen – der erste Treffer nennt den Aufrufer im eigenen Code.</summary>
    public static IReadOnlyList<string> FilterFrames( IEnumerable<(string Type, string Method)> frames ) {
        var frameList = new List<string>();
        frameList.AddRange( frames
            .Where( f => f.Type.StartsWith( "Elledex", StringComparison.Ordinal )
                && !f.Type.Contains( "TaskCommitTracer", StringComparison.Ordinal ) )
            .Select( f => f.Type[( f.Type.LastIndexOf( '.' ) + 1 )..] + "." + f.Method )
            .Take( MaxFrames ) );
        return [ .. frameList ];
    }
}

/// <summary>
/// Diagnosemodus für den Schreibkonflikt bei Aufgaben – paarweise Protokollierung.
/// Jedes Committing trägt eine Kennung, das zugehörige Committed dieselbe; also bleibt
/// erkennbar, was nie zu Ende ging (einfädiges Schließen) oder nie angefangen hat
/// (Mehrfachschließen auf demselben ObjectSpace).
/// Aktiv per Umgebungsvariable ELLEDEX_TRACE_COMMITS=1, im Debug-Build standardmäßig an.
/// </summary>
public static class TaskCommitTracer {
    public const string EnvironmentVariable = "ELLEDEX_TRACE_COMMITS";

    private const long MaxBytes = 5 * 1024 * 1024;

    private static readonly ConditionalWeakTable<IObjectSpace, object> Pending = new();

    private static TraceFileWriter? writer;

#if DEBUG
    private const bool IsDebugBuild = true;
#else
    private const bool IsDebugBuild = false;
#endif

    public static bool IsActive => writer != null;

    public static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ),
        "Pelnenix Software", "Elledex.Win", "Diagnose", "TaskCommits.log" );

    /// <summary>Im Debug-Build steht der Tracer standardmäßig an und lässt sich mit 0 abschalten.</summary>
    public static bool IsEnabled( string? setting, bool debugBuild ) =>
        debugBuild ? setting != "0" : setting == "1";

    public static void TryAttach( XafApplication application ) {
        if( writer != null )
            return;
        if( !IsEnabled( Environment.GetEnvironmentVariable( EnvironmentVariable ), IsDebugBuild ) )
            return;

        var filePath = DefaultFilePath();
        writer = new TraceFileWriter( filePath, MaxBytes, TimeSpan.FromSeconds( 1 ) );
        AppDomain.CurrentDomain.ProcessExit += ( _, _ ) => writer?.Dispose();
        application.ObjectSpaceCreated += ( _, e ) => Attach( e.ObjectSpace );
        writer.Write( $"{DateTime.Now:HH:mm:ss.fff} Commit-Tracer gestartet, Prozess {Environment.ProcessId}, Version {typeof( TaskCommitTracer ).Assembly.GetName().Version}" );
        new InvalidOperationException( $"Commit-Tracer aktiv, Datei: {filePath}" ).Save( "", false, true );
    }

    public static void Write( string text ) =>
        writer?.Write( $"{DateTime.Now:HH:mm:ss.fff} {text}" );

    private static void Attach( IObjectSpace objectSpace ) {
        objectSpace.Committing += ObjectSpace_Committing;
        objectSpace.Committed += ObjectSpace_Committed;
    }

    private static void ObjectSpace_Committing( object? sender, CancelEventArgs e ) {
        try {
            var objectSpace = (IObjectSpace)sender!;
            var described = Describe( objectSpace );
            if( described.Count == 0 )
                return;
            Pending.Remove( objectSpace );
            Pending.Add( objectSpace, null );
            writer?.Write( TaskCommitTraceFormatter.Format(
                DateTime.Now, "Commit", RuntimeHelpers.GetHashCode( objectSpace ),
                Environment.CurrentManagedThreadId, Thread.CurrentThread.IsThreadPoolThread, described, CallerFrames() ) );
        } catch( Exception ) {
        }
    }

    private static void ObjectSpace_Committed( object? sender, EventArgs e ) {
        try {
            var objectSpace = (IObjectSpace)sender!;
            if( !Pending.Remove( objectSpace ) )
                return;
            writer?.Write( TaskCommitTraceFormatter.Format(
                DateTime.Now, "Committed", RuntimeHelpers.GetHashCode( objectSpace ),
                Environment.CurrentManagedThreadId, Thread.CurrentThread.IsThreadPoolThread, null, null ) );
        } catch( Exception ) {
        }
    }

    private static List<TracedObject> Describe( IObjectSpace objectSpace ) {
        var result = new List<TracedObject>();
        foreach( var obj in objectSpace.ModifiedObjects ) {
            if( obj is not Task and not TaskEntry and not Contact and not PhoneNumber )
                continue;
            var state = objectSpace.IsNewObject( obj ) ? "neu" : objectSpace.IsDeletedObject( obj ) ? "gelöscht" : "geändert";
            result.Add( new TracedObject(
                obj.GetType().Name,
                objectSpace.GetKeyValue( obj ),
                state,
                obj is Task or Contact && objectSpace is XPObjectSpace xpo ? ModifiedMembers( xpo, obj ) : [] ) );
        }
        return result;
    }

    private static List<string> ModifiedMembers( XPObjectSpace xpo, object obj ) {
        var result = new List<string>();
        try {
            foreach( var member in xpo.Session.GetClassInfo( obj ).PersistentProperties )
                if( !member.IsKey && member.GetModified( obj ) )
                    result.Add( member.Name );
        } catch( Exception ) {
        }
        return result;
    }

    /// <summary>Der Aufrufer reicht bis in die eigenen Events – die Eventmaschinerie selbst gehört nicht dazu.</summary>
    private static IReadOnlyList<string> CallerFrames() =>
        TaskCommitTraceFormatter.FilterFrames( new StackTrace( 1 ).GetFrames()
            .Select( f => f.GetMethod() )
            .Where( m => m?.DeclaringType != null )
            .Select( m => ( Type: m!.DeclaringType!.FullName ?? "", m.Name ) ) );
}
