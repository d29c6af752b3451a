/*
 * Defines two non-persistent view objects for a log of branch moves. Each log entry records the
 * type, status, timestamps, user, task and the source and target paths of one move, together with
 * an error type and reason. An entry also carries hidden task and entry IDs for use by actions,
 * plus a list of linked entries that is shown as a nested collection. None of these objects are
 * stored in the database; they exist only to be displayed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;

namespace Elledex.Module.BusinessObjects
{
    [DomainComponent, XafDisplayName("Protokoll - Bereich ändern"), ImageName("BO_Report"), DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, false)]
    public class BranchMoveLogEntry
    {
        /// <summary>
        /// XAF identifies non-persistent objects by this key, so each entry needs a distinct Oid
        /// for list and detail views to tell entries apart.
        /// </summary>
        [DevExpress.ExpressApp.Data.Key, Browsable(false)]
        public Guid Oid { get; set; }

        [XafDisplayName("Typ")] public BranchMoveLogType Type { get; set; }
        [XafDisplayName("Status")] public BranchMoveLogStatus Status { get; set; }

        /// <summary>
        /// The "G" format shows the date together with the time, including seconds.
        /// </summary>
        [XafDisplayName("Angelegt"), ModelDefault("DisplayFormat", "G")]
        public DateTime CreatedAt { get; set; }

        [XafDisplayName("Geändert"), ModelDefault("DisplayFormat", "G")]
        public DateTime UpdatedAt { get; set; }

        [XafDisplayName("Benutzer")] public string User { get; set; }
        [XafDisplayName("OITaskID")] public string OITaskID { get; set; }
        [XafDisplayName("Vorgang")] public string TaskSubject { get; set; }
        [XafDisplayName("Zielbereich")] public string Branch { get; set; }
        [XafDisplayName("Quellpfad")] public string SourcePath { get; set; }
        [XafDisplayName("Zielpfad")] public string TargetPath { get; set; }
        [XafDisplayName("Fehlertyp")] public string ReasonException { get; set; }
        [XafDisplayName("Grund")] public string ReasonMessage { get; set; }

        /// <summary>
        /// Shown only in the detail view; it groups entries written during the same run.
        /// </summary>
        [XafDisplayName("Lauf"), VisibleInListView(false)] public string RunId { get; set; }

        // Hidden helper data for actions
        [Browsable(false)] public Guid TaskOid { get; set; }

        /// <summary>
        /// Hidden from both views; it holds the IDs of the entries a log line refers to, for use by
        /// code only.
        /// </summary>
        [VisibleInDetailView(false), VisibleInListView(false)]
        public IReadOnlyList<Guid> EntryOids { get; set; }

        /// <summary>
        /// Shown as a nested list of BranchMoveLogLinkedEntry rows.
        /// </summary>
        [XafDisplayName("Verlinkt in")]
        public IReadOnlyList<BranchMoveLogLinkedEntry> Linked { get; set; }
    }

    [DomainComponent, XafDisplayName("Verlinkter Eintrag")]
    public class BranchMoveLogLinkedEntry
    {
        /// <summary>
        /// The key for a linked row is the entry's ID, so the same entry must not appear twice in
        /// one list.
        /// </summary>
        [DevExpress.ExpressApp.Data.Key, Browsable(false)]
        public Guid EntryOid { get; set; }

        [Browsable(false)]
        public Guid TaskOid { get; set; }

        [XafDisplayName("OITaskID")]
        public string OITaskID { get; set; }
        [XafDisplayName("Betreff")]
        public string Subject { get; set; }
        [XafDisplayName("Bereich")]
        public string Branch { get; set; }
        [XafDisplayName("Root Pfad")]
        public string RootPath { get; set; }
    }
}
