/*
 * Routes user messages and exception logging through shared helpers. Toast overloads go through
 * ShowMessageToast, which picks a duration by severity and uses the WinMessageType read once from
 * GlobalConfig, or directly to ShowMessage with explicit values. Save writes exceptions to the
 * DevExpress Tracer, and ShowAndThrowUserFriendlyException logs before throwing. ShowToastMsgOnce
 * suppresses repeats with a static dictionary that lives for the whole process.
 */
using System;
using DevExpress.ExpressApp;
using Elledex.Extensions;
using Elledex.Module;
using System.Collections.Concurrent;
using System.Diagnostics;
using Npgsql;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Elledex.Extensions;

// Meldungen im Programm sollen einheitlich gehalten werden.
public static class MessageAndExceptionsExtensions
{
  public const string CanCopyToOtherTaskSkipMsg = "Termine und Entwurfs-E-Mails können nicht kopiert / dupliziert werden. Diese Einträge werden übersprungen";

  public const string CantUniqueContactMsg = "Keine eindeutige Kontaktzuordnung möglich! Die Auswahl erfolgte automatisch. Bitte prüfen Sie die Richtigkeit";

  // Meldung erscheint im Info-Bereich der Aktion. Meldung bleibt nach Ausblenden bestehen.
  // Vorhandene Messages werden vor anzeige entfernt
  private static void ShowMessageToast(this ShowViewStrategyBase obj, string message, InformationType type = InformationType.Info, string title = "")
  {
    // The config value is read once; if reading throws, typ keeps its default and typloaded is
    // still set, so no retry happens.
    if (!typloaded)
    {
      try
      {
        typ = Module.BusinessObjects.Config.GlobalConfig.Instance.WinMessageType;
      }
      catch 
      {

      }
        typloaded = true;

    }
    // Durations in milliseconds: Error 10000, Warning 8000, everything else 5000.
    var duration = type == InformationType.Error ? 10000 : type == InformationType.Warning ? 8000 : 5000;
    ShowMessage(obj, message, type, title, typ, duration);
  }

  // Meldung erscheint im Info-Bereich der Aktion.
  // Vorhandene Messages werden vor anzeige entfernt
  private static void ShowMessage(this ShowViewStrategyBase obj, string message, InformationType type, string title, WinMessageType winMessageType, int duration, Action? okDelegate = null)
  {
    if (!typloaded)
    {
      try
      {
        typ = Module.BusinessObjects.Config.GlobalConfig.Instance.WinMessageType;
      }
      catch
      {
      }
      typloaded = true;
    }
    // A blank title falls back to "Elledex"; web clients show the message at the bottom.
    var msgOptions = new MessageOptions
    {
      Duration = duration,
      Message = message,
      Type = type,
      Web = { Position = InformationPosition.Bottom },
      Win = { Caption = title.IfEmptyOrWhiteSpace("Elledex"), Type = winMessageType }
    };
    if (msgOptions != null)
    {
      if (okDelegate != null)
        msgOptions.OkDelegate = () => okDelegate.Invoke();
      obj.ShowMessage(msgOptions);
    }
  }

  /// <summary>
  /// With non-blank txt, logs txt, the exception and a separator line as an error, optionally also
  /// to Debug. With blank txt, logs a formatted error, or a warning with the message when logAsInfo
  /// is set. A null exception is ignored.
  /// </summary>
  public static void Save(this Exception ex, string txt = "", bool writeDebugLineIftxtIsNotEmpty = false, bool logAsInfo = false)
  {
    if (ex == null)
      return;
    try
    {
      if (txt != null && txt.IsNotEmptyOrWhiteSpace())
      {
        string logString = $"{Environment.NewLine}{txt}:{Environment.NewLine}{ex.ToString()}{Environment.NewLine}{"---------------------------------------------------------------------------------------------------------------------------------------------------"}";
        DevExpress.Persistent.Base.Tracing.Tracer.LogError(logString);
        if (writeDebugLineIftxtIsNotEmpty)
          Debug.WriteLine(logString);
      }
      else
        if (!logAsInfo)
          DevExpress.Persistent.Base.Tracing.Tracer.LogError(ElledexTracing.FormatForLog(ex));
        else
          DevExpress.Persistent.Base.Tracing.Tracer.LogWarning(ex.Message, txt);

    }
    catch
    {
      // If logging throws, the tracer is switched to the default log and the entry is written
      // again, without the txt block.
      ElledexTracing.UseDefaultLog();
      if (!logAsInfo)
        DevExpress.Persistent.Base.Tracing.Tracer.LogError(ElledexTracing.FormatForLog(ex));
      else
        DevExpress.Persistent.Base.Tracing.Tracer.LogWarning(ex.Message, txt);
    }
  }

  public static void ShowAndThrowUserFriendlyException(this Exception ex, string txt = "", bool useDefaultTxtIfTxtIsEmpty = false)
  {
    if (txt.IsEmptyOrWhiteSpace() & useDefaultTxtIfTxtIsEmpty)
      txt = $"Es gibt ein Problem mit dieser Operation. Bitte starten Sie die Anwendung neu. Sollte das Problem bestehen bleiben wenden Sie sich bitte an Ihren Administrator";

    // The foreign-key note is appended only to a non-blank text.
    if (txt.IsNotEmptyOrWhiteSpace() && ex != null && ex.IsForeignKeyException())
      txt = $"{txt}{Environment.NewLine.Repeat(2)}Das zu ändernde Objekt ist mehreren Objekten zugeordnet und kann daher nicht verändert oder gelöscht werden!";

    ex.Save(txt);
    // Always throws; the user sees txt or, when it is empty, the exception message.
    throw new UserFriendlyException(txt.IfEmpty(ex.Message));
  }

  public static void ShowWithoutThrowException(this Exception ex, XafApplication application, string txt = "")
  {
    ex.Save(txt);
    if (application != null)
    {
      // The toast is shown only when an application is given; the exception is logged either way.
      var t = txt.IfEmptyOrWhiteSpace(ex.Message);
      ShowToastMsg(application, t, informationType: InformationType.Error);
    }
  }

  public static void ShowToastMsg(this string msg, XafApplication application, InformationType informationType = InformationType.Info, string title = "Elledex")
  {
    ShowMessageToast(application.ShowViewStrategy, msg, informationType);
  }

  public static void ShowToastMsg(this XafApplication application, string msg, InformationType informationType = InformationType.Info, string title = "Elledex")
  {
    ShowMessageToast(application.ShowViewStrategy, msg, informationType, title);
  }

  /// <summary>
  /// An explicit WinMessageType and duration bypass the cached config type and the severity-based
  /// durations.
  /// </summary>
  public static void ShowToastMsg(this XafApplication application, string msg, WinMessageType winMessageType, int duration, InformationType informationType = InformationType.Info, string title = "Elledex", Action okdelegate = null)
  {
    ShowMessage(application.ShowViewStrategy, msg, informationType, title, winMessageType, duration, okdelegate);
  }

  public static bool IsForeignKeyException(this Exception ex)
  {
    // SQL Server: SqlException 547 (INSERT/UPDATE colliding with FK constraint …)
    if (ex is SqlException { Number: 547 })
      return true;

    // PostgreSQL: Npgsql.PostgresException – foreign_key_violation, SQLSTATE 23503
    if (ex.InnerException is PostgresException { SqlState: "23503" })
      return true;

    return false;
  }

  /// <summary>
  /// Zeigt eine Toast-Meldung höchstens einmal je aufrufender Klasse + Meldungstext
  /// (de-dupliziert wiederholte Meldungen). Nicht aus Schleifen aufrufen.
  /// </summary>
  public static void ShowToastMsgOnce(this XafApplication application, string msg, InformationType informationType = InformationType.Info, string title = "Elledex")
  {
    try
    {
      // The key is the declaring type of the calling method plus the text, so the same text from
      // two classes shows twice. Entries are never removed here, so each key shows once per
      // process.
      string key = new StackTrace().GetFrame(1).GetMethod().DeclaringType.FullName + ":" + msg;
      if (_shownMessages.TryAdd(key, true))
        ShowToastMsg(application, msg, informationType, title);
    }
    catch
    {
      // lieber einmal zuviel als gar keine Meldung
      ShowToastMsg(application, msg, informationType, title);
    }
  }

  private static DevExpress.ExpressApp.WinMessageType typ = default;
  private static bool typloaded = false;

  private static readonly ConcurrentDictionary<string, bool> _shownMessages = new ConcurrentDictionary<string, bool>();
}
