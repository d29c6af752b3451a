/*
 * Groups init-only values read once and held apart from any object space: Guid ids, optional
 * entity references as EntityKey, texts, a date, a direction and two flags. The EntityKey members
 * can later be turned back into objects with EntityKey.Resolve, in whatever object space the
 * reader works in.
 */
using DevExpress.ExpressApp;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Base.General;
using Elledex.Module.BusinessObjects.MasterData;

namespace Elledex.Module.BusinessObjects;

public sealed class FilePathOptionsSnapshot
{
    public Guid Oid { get; init; }

    public Guid TaskOid { get; init; }
    public Guid ContactOid { get; init; }

    /// <summary>
    /// Each reference is null when the source entity was null or had no key, so Resolve may only be
    /// called on non-null keys.
    /// </summary>
    public EntityKey? Task { get; init; }
    public EntityKey? TaskEntryToEdit { get; init; }
    public EntityKey? Contact { get; init; }
    public EntityKey? Branch { get; init; }
    public EntityKey? Index1 { get; init; }
    public EntityKey? Index2 { get; init; }
    public EntityKey? Index3 { get; init; }
    public EntityKey? Index4 { get; init; }
    public EntityKey? Index5 { get; init; }
    public EntityKey? Index6 { get; init; }
    public EntityKey? EntryUser { get; init; }

    /// <summary>
    /// The default! initializers only silence nullable warnings. A string the creator does not set
    /// stays null.
    /// </summary>
    public string Index1Name { get; init; } = default!;
    public string Index2Name { get; init; } = default!;
    public string Index3Name { get; init; } = default!;
    public string Index4Name { get; init; } = default!;
    public string Index5Name { get; init; } = default!;
    public string Index6Name { get; init; } = default!;
    public string ContactDocumentPathName { get; init; } = default!;
    public string Extension { get; init; } = default!;
    public string RootPath { get; init; } = default!;
    public string FileNameRaw { get; init; } = default!;
    public string TemplatePath { get; init; } = default!;
    public string Template { get; init; } = default!;
    public string TaskSubject { get; init; } = default!;
    public string DocumentSubject { get; init; } = default!;
    public string LastName { get; init; } = default!;
    public string CompanyName { get; init; } = default!;

    public DateTime EntryDate { get; init; }

    public EntryDirection EntryDirection { get; init; }

    public bool EntryIsMarked { get; init; }
    public bool UseFilePathOptionsAutomatic { get; init; }
}
