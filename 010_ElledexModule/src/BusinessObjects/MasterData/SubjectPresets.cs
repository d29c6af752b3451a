/*
 * Preset for one Subject that holds default values: text, importance, status, responsible user, a
 * due-date offset and a default branch, plus the set of branches offered for selection.
 * MapInheritance(ParentTable) stores these objects in the table of IndexPresetsBase rather than in
 * a table of their own. CreatableItem(false) keeps the class out of the global New menu. New
 * presets start with Normal importance, and each Subject may be used by only one preset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DevExpress.Persistent.BaseImpl.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using Elledex.Xpo;


namespace Elledex.Module.BusinessObjects.MasterData {
    [XafDisplayName("Vorbelegung Betreff")]
    [MapInheritance(MapInheritanceType.ParentTable)]
    [DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, true, NewItemRowPosition.Top)]
    [CreatableItem(false)]

    [NavigationItem]
    [ModelDefault("IsCloneable", "true")]
    public class SubjectPresets : IndexPresetsBase {
        public SubjectPresets(Session session) : base(session) { }
        public override void AfterConstruction() {
            base.AfterConstruction();
            // AfterConstruction runs only for newly created objects, not for ones loaded from the
            // database, so stored importance values are never reset here.
            Importance = BusinessObjects.Importance.Normal;
        }

        private Branch _BranchDefault;
        private Subject _subject;
        private TimeSpan _dueDate;
        private ApplicationUser _user;
        private TaskStatus _status;
        private Importance _importance;
        private string _text;
        [XafDisplayName("Betreff")]
        [RuleUniqueValue(CriteriaEvaluationBehavior = CriteriaEvaluationBehavior.InTransaction)]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Subject Subject
        {
            get { return _subject; }
            set { SetPropertyValue(nameof(Subject), ref _subject, value); }
        }
        [Size(-1)]
        public string Text
        {
            get { return _text; }
            set { SetPropertyValue(nameof(Text), ref _text, value); }
        }

        [XafDisplayName("Priorität")]
        public Importance Importance
        {
            get { return _importance; }
            set { SetPropertyValue(nameof(Importance), ref _importance, value); }
        }

        [XafDisplayName("Status")]
        public TaskStatus Status
        {
            get { return _status; }
            set { SetPropertyValue(nameof(Status), ref _status, value); }
        }

        [XafDisplayName("Zuständig")]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public ApplicationUser User
        {
            get { return _user; }
            set { SetPropertyValue(nameof(User), ref _user, value); }
        }

        /// <summary>
        /// DueDate is a TimeSpan duration, not a point in time, and is edited through the editor
        /// registered under the DayWeekDurationPropertyEditor alias.
        /// </summary>
        [XafDisplayName("Fälligkeit")]
        [EditorAlias("DayWeekDurationPropertyEditor")]
        public TimeSpan DueDate
        {
            get { return _dueDate; }
            set { SetPropertyValue(nameof(DueDate), ref _dueDate, value); }
        }

        [XafDisplayName("Bereich (Vorbelegung)")]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        public Branch BranchDefault
        {
            get { return _BranchDefault; }
            set {
                SetPropertyValue(nameof(BranchDefault), ref _BranchDefault, value);
            }
        }
        /// <summary>
        /// Linked through the named association to the matching member on Branch; the lookup gets
        /// its items from AvailableBranch.
        /// </summary>
        [XafDisplayName("Bereich (Auswahl)")]
        [LookupEditorMode(LookupEditorMode.AllItems)]
        [DataSourceProperty(nameof(AvailableBranch))]
        [Association("SubjectTemplate-BranchSelections")]
        public XPCollection<Branch> BranchSelections
        {
            // GetCollection returns the session-bound association collection, so adding or
            // removing branches here changes the link records saved with this preset.
            get { return GetCollection<Branch>(nameof(BranchSelections)); }
        }
        [Browsable(false)]
        public List<Branch> AvailableBranch => Session.Query<Branch>().Except(BranchSelections).ToList();
    }
}
