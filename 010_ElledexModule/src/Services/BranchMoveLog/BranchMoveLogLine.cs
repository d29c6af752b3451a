/*
 * Holds the values of one branch-move log record as they go to and from a JSON line. Most fields
 * are nullable, so a line that lacks them still deserializes, and BranchMoveLogLoader supplies the
 * defaults.
 */
using Elledex.Module.BusinessObjects;

namespace Elledex.Module.Services.BranchMoveLog
{
    /// <summary>Ein einzelner Eintrag, Wert für Wert</summary>
    public class BranchMoveLogLine
    {
        /// <summary>
        /// Stamped into every newly created line through the Version initializer.
        /// </summary>
        public const int CurrentVersion = 1;

        public Guid Oid { get; set; }
        public string? RunId { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string? User { get; set; }
        public BranchMoveLogType? Type { get; set; }
        public BranchMoveLogStatus? Status { get; set; }
        public Guid? TaskOid { get; set; }
        public string? OITaskID { get; set; }
        public string? TaskSubject { get; set; }
        public string? Branch { get; set; }
        public IReadOnlyList<Guid>? EntryOids { get; set; }
        public string? SourcePath { get; set; }
        public string? TargetPath { get; set; }
        public string? ReasonException { get; set; }
        public string? ReasonMessage { get; set; }
        public IReadOnlyList<BranchMoveLogLinkedEntry>? Linked { get; set; }

        /// <summary>
        /// A line read without a Version property keeps this initializer value, 1, because the
        /// deserializer only overwrites properties that are present.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;
    }
}
