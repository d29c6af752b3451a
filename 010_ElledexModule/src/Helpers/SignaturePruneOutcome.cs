namespace Elledex.Module.Helpers;

/// <summary>
/// Wie ein Abgleich-Lauf des <see cref="DeliveredSignatureTracker"/> ausging.
/// </summary>
public enum SignaturePruneOutcome
{
    /// <summary>Abgeglichen; nicht mehr gelieferte Dateien wurden gelöscht.</summary>
    Completed,
    /// <summary>Erster Lauf oder fremde Liste: nur der Grundstand wurde gemerkt, nichts gelöscht.</summary>
    Seeded,
    /// <summary>Der Server lieferte nichts; ohne Quelle wird nichts gelöscht.</summary>
    SkippedSourceEmpty,
    /// <summary>Die gemerkte Liste war nicht lesbar; nichts gelöscht.</summary>
    SkippedTrackUnreadable,
    /// <summary>Es wären mehr Dateien zu löschen als erlaubt; nichts gelöscht.</summary>
    SkippedThreshold,
}
