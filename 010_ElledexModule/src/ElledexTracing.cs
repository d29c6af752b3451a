/*
 * Sets up and runs the application's DevExpress tracer. ConfigureAndInitTrace picks a trace level,
 * finds a log folder in global config or the database, prunes old log files and registers
 * ElledexTracing as the custom tracer before initializing it. The overrides then prefix entries
 * with the current user and strip the "Loaded assemblies" block from error text. If a write fails,
 * they switch to the default "Elledex" log through UseDefaultLog and retry once. TraceLevel and
 * CurrentUserName are static, so the static setup methods and every tracer instance share them.
 */
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Module;
using Elledex.Module.BusinessObjects.Config;
using System.ComponentModel;
using System.Diagnostics;

namespace Elledex.Module;

public class ElledexTracing : Tracing
{
    internal const string LogSep = "---------------------------------------------------------------------------------------------------------------------------------------------------";

    /// <summary>
    /// Wraps the exception's ToString output in line breaks and ends it with the LogSep line, so
    /// each logged exception closes with a visible divider.
    /// </summary>
    internal static string FormatForLog(Exception ex) => $"{Environment.NewLine}{ex}{Environment.NewLine}{LogSep}{Environment.NewLine}";

    /// <summary>
    /// ConfigureAndInitTrace overwrites this level, and UseDefaultLog reuses whatever value it
    /// holds at that moment.
    /// </summary>
    public static TraceLevel TraceLevel = TraceLevel.Error;

    /// <summary>
    /// Read each time a stamp is built, so setting it after initialization still prefixes later
    /// entries.
    /// </summary>
    public static string CurrentUserName = string.Empty;

    protected override string GetDateTimeStamp()
    {
        // Any failure while building the user prefix falls back to the plain base stamp.
        try
        {
            if (CurrentUserName.IsNotEmpty())
            {
                return "User: " + CurrentUserName + " - " + base.GetDateTimeStamp();
            }
        }
        catch
        {
        }

        return base.GetDateTimeStamp();
    }

    protected override string GetMessageByValueCore(string valueName, object objectValue)
    {
        return base.GetMessageByValueCore(valueName, objectValue);
    }

    /// <summary>
    /// retrieve the logging folder from the database
    /// </summary>
    private static string GetLoggingFolderFromDB()
    {
        // Without a connection string there is no database to ask, so an empty string is returned.
        if (Elledex.Module.ElledexModule.CS.ToUnsecureString().IsNotEmpty())
        {
            using var objSpace = new UnitOfWork(
            XpoDefault.GetDataLayer(ElledexModule.CS.ToUnsecureString(), DevExpress.Xpo.DB.AutoCreateOption.None)
            );
            // The first configuration without a branch serves as the global root, so a RootPath of
            // D:\Docs gives D:\Docs\.Logs.
            DocumentPathConfig? logConfig = objSpace.Query<DocumentPathConfig>()
                .FirstOrDefault(x => x.Branch == null);
            if (logConfig != null)
            {
                return Path.Combine(logConfig.RootPath, ".Logs");
            }
        }

        return string.Empty;

    }

    /// <summary>
    /// retrieve the logging folder from global config or database
    /// </summary>
    public static string GetLoggingFolder()
    {
        // Global configuration wins, and the database is queried only when that value is null,
        // empty or whitespace.
        var folder = GlobalConfig.Instance.LoggingFolder;
        // if global config does not contain a logging folder, try to get it from database
        if (folder == null || folder.IsEmptyOrWhiteSpace())
        {
            folder = GetLoggingFolderFromDB();
        }
        return folder ?? string.Empty;
    }

    /// <summary>
    /// Configures the local upn apppath and inits  the trace.
    /// </summary>
    /// <remarks>
    /// Call after replacemnt module 
    /// </remarks>
    /// <remarks>or use the command line param 
    /// trl1
    /// trl2
    /// trl3
    /// trl4
    /// </remarks>
    /// <param name="localUserAppDataPath">The local upn apppath.</param>
    /// <param name="traceLevelArg">The tracelevel.</param>
    public static void ConfigureAndInitTrace(string localUserAppDataPath, string? traceLevelArg = null)
    {
        string logFileName = "Elledex-" + Environment.MachineName + "-" + Environment.UserName;
        // An argument such as "-trl3" or "/trl3" selects Info, but an attached debugger forces
        // Warning regardless of the argument.
        TraceLevel = GetTraceLevel(traceLevelArg);
        if (Debugger.IsAttached)
        {
            TraceLevel = TraceLevel.Warning;
        }

        // The running tracer is closed before LogName and the path change, so the later Initialize
        // starts with the new settings.
        Tracing.Close(clearLog: true);
        Tracing.LogName = "Elledex";
        // The caller's app-data path is applied only when the settings place the log in the
        // current user's application data folder and the path is not blank.
        if (Tracing.GetFileLocationFromSettings() == FileLocation.CurrentUserApplicationDataFolder & !localUserAppDataPath.IsEmptyOrWhiteSpace())
        {
            Tracing.LocalUserAppDataPath = localUserAppDataPath;
        }

        try
        {
            // Any failure while finding or creating the folder leaves the log name as "Elledex".
            var loggingFolder = GetLoggingFolder();
            if (loggingFolder != null & !loggingFolder.IsEmptyOrWhiteSpace())
            {
                Directory.CreateDirectory(loggingFolder!);
                // LogName becomes a full path such as D:\Docs\.Logs\Elledex-PC1-anna, and the size
                // check below looks for that name with a .log extension.
                Tracing.LogName = Path.Combine(loggingFolder!, logFileName);
            }
        }
        catch
        {
        }

        // Setting Handled stops the default startup information from being written to the log.
        Tracing.CustomLogStartupInformation += delegate (object? sender, HandledEventArgs e)
        {
            e.Handled = true;
        };
        Tracing.CreateCustomTracer += delegate (object s, CreateCustomTracerEventArgs args)
        {
            // Makes the active tracer an ElledexTracing so the overrides below take effect.
            args.Tracer = new ElledexTracing();
        };
        try
        {
            FileInfo fiCurrent = new(Tracing.LogName + ".log");
            // A log larger than 1 MiB (1048576 bytes) is deleted so the session starts a new file;
            // failures here and in the cleanup below are ignored.
            if (fiCurrent.Exists && fiCurrent.Length > 1048576L)
            {
                fiCurrent.Delete();
            }

            // Deletes sibling files whose names end with the current log name but are not equal to
            // it, e.g. "old_Elledex-PC1-anna.log" beside "Elledex-PC1-anna.log"; a file that
            // cannot be deleted is skipped.
            fiCurrent.Directory.EnumerateFiles()
                .Where((FileInfo f) => f.Name.EndsWith(fiCurrent.Name) && f.Name != fiCurrent.Name)
                .ForEach(
                    delegate (FileInfo fi)
                    {
                        try
                        {
                            fi.Delete();
                        }
                        catch
                        {
                        }
                    }
                );
        }
        catch
        {
        }

        Tracing.Initialize((int)TraceLevel);
        // The verbosity switch is set to the same level, so filtering matches the level passed to
        // Initialize.
        Tracing.Tracer.VerbositySwitch!.Level = TraceLevel;
    }

    /// <summary>
    /// Uses the default log.
    /// </summary>
    public static void UseDefaultLog()
    {
        // Falls back to the bare "Elledex" log name with no folder, calling Close without clearLog
        // and registering no handlers.
        Tracing.Close();
        Tracing.LogName = "Elledex";
        Tracing.Initialize((int)TraceLevel);
        Tracing.Tracer.VerbositySwitch!.Level = TraceLevel;
    }

    private static TraceLevel GetTraceLevel(string? traceLevelArg)
    {
        // Dashes and slashes are removed before matching, and matching is case-sensitive, so
        // "TRL3", null or any unknown value gives Error.
        return traceLevelArg?.Replace("-", string.Empty).Replace("/", string.Empty) switch
        {
            "trl1" => TraceLevel.Error,
            "trl2" => TraceLevel.Warning,
            "trl3" => TraceLevel.Info,
            "trl4" => TraceLevel.Verbose,
            _ => TraceLevel.Error,
        };
    }

    public override void LogError(string text, params object[] args)
    {
        text = RemoveLoadedAssembliesSection(text);

        try
        {
            base.LogError(text, args);
        }
        catch (Exception)
        {
            // After a failed write the tracer switches to the default log and tries once more; an
            // exception from that retry reaches the caller.
            UseDefaultLog();
            base.LogError(text, args);
        }
    }

    internal static string RemoveLoadedAssembliesSection(string text)
    {
        // Text without the marker keeps its original line endings, while filtered text is rejoined
        // with Environment.NewLine.
        if (text.IsEmptyOrWhiteSpace() || !text.Contains("Loaded assemblies")) return text;
        // convert text to List of string
        var lines = text.Split(["\r\n", "\n"], StringSplitOptions.None).ToList();

        List<string> newLines = [];
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line == "Loaded assemblies")
            {
                // remove preceding --- line as well
                if (newLines.Count > 0 && newLines[^1].Trim().Length == 80 && newLines[^1].Trim().All(c => c == '-'))
                {
                    newLines.RemoveAt(newLines.Count - 1);
                }

                // skip the following lines that start with \t
                while (i + 1 < lines.Count && lines[i + 1].StartsWith("\t"))
                {
                    i++;
                }
            }
            else
            {
                newLines.Add(lines[i]);
            }
        }

        return string.Join(Environment.NewLine, newLines);
    }

    public override void LogError(Exception exception)
    {
        try
        {
            // The exception is written as a single formatted text, with the same one-retry
            // fallback to the default log.
            base.LogError(FormatForLog(exception));
        }
        catch (Exception)
        {
            UseDefaultLog();
            base.LogError(FormatForLog(exception));
        }
    }

    public override void LogWarning(string text, params object[] args)
    {
        try
        {
            base.LogWarning(text, args);
        }
        catch (Exception)
        {
            UseDefaultLog();
            base.LogWarning(text, args);
        }
    }

    public override void LogText(string text, params object[] args)
    {
        try
        {
            base.LogText(text, args);
        }
        catch (Exception)
        {
            UseDefaultLog();
            base.LogText(text, args);
        }
    }

    public override void LogVerboseText(string text, params object[] args)
    {
        try
        {
            base.LogVerboseText(text, args);
        }
        catch (Exception)
        {
            UseDefaultLog();
            base.LogVerboseText(text, args);
        }
    }

    public override void LogSetOfStrings(params string[] args)
    {
        try
        {
            base.LogSetOfStrings(args);
        }
        catch (Exception)
        {
            UseDefaultLog();
            base.LogSetOfStrings(args);
        }
    }

    public override void LogValue(string valueName, object objectValue)
    {
        try
        {
            base.LogValue(valueName, objectValue);
        }
        catch (Exception)
        {
            UseDefaultLog();
            base.LogValue(valueName, objectValue);
        }
    }
}
