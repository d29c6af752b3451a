/*
 * Preset records that bundle, for each of six index lookups, one default value and a chosen set of
 * allowed values, together with two optional timer switches and a target total effort. For each
 * IndexN, the default is a plain reference and the allowed set is a many-to-many collection paired
 * with IndexN.PresetsSelections. AvailableIndexN feeds the picker for that collection with the
 * IndexN objects not yet chosen. BranchPresets extends the base with a Branch reference and shares
 * its table.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects.MasterData;

[XafDisplayName("Vorbelegung Bereich")]
[MapInheritance(MapInheritanceType.ParentTable)]
[DefaultListViewOptions(MasterDetailMode.ListViewAndDetailView, true, NewItemRowPosition.Top)]
[CreatableItem(false)]
[NavigationItem()]
public class BranchPresets : IndexPresetsBase {
    public BranchPresets(Session session) : base(session) { }

    private Branch _branch;

    /// <summary>
    /// Validation rejects a second BranchPresets for the same Branch and also counts unsaved
    /// objects in the current transaction. This keeps the Single() lookup behind Branch.Presets to
    /// at most one row.
    /// </summary>
    [RuleUniqueValue(CriteriaEvaluationBehavior = CriteriaEvaluationBehavior.InTransaction)]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Branch Branch {
        get { return _branch; }
        set { SetPropertyValue(nameof(Branch), ref _branch, value); }
    }
}

/// <summary>
/// IsCloneable lets the UI clone a preset. DeferredDeletion(false) makes a delete remove the row at
/// once instead of marking it as deleted.
/// </summary>
[ModelDefault("IsCloneable", "true")]
[XafDisplayName("Vorbelegung Index")]
[ImageName("ManageRules")]
[DefaultListViewOptions(MasterDetailMode.ListViewOnly)]
[ListViewFindPanel(true)]
[ListViewAutoFilterRow(true)]
[DeferredDeletion(false)]
public class IndexPresetsBase : BaseObject {
    /// <summary>
    /// XPO creates and loads instances through this Session constructor, so it must stay.
    /// </summary>
    public IndexPresetsBase(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// Default Index1 for the preset, stored as a reference column separate from the
    /// Index1Selections set.
    /// </summary>
    private Index1 _index1Default;
    [XafDisplayName("Index1 (Vorbelegung)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index1 Index1Default {
        get { return _index1Default; }
        set { SetPropertyValue(nameof(Index1Default), ref _index1Default, value); }
    }

    [XafDisplayName("Index1 (Auswahl)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [DataSourceProperty(nameof(AvailableIndex1))]
    [Association("IndexTemplate-Index1Selections")]
    public XPCollection<Index1> Index1Selections {
        get { return GetCollection<Index1>(nameof(Index1Selections)); }
    }

    /// <summary>
    /// Picker source for Index1Selections: every Index1 queried from the session minus those
    /// already selected, rebuilt on each read. For example, five Index1 rows with two selected give
    /// a list of three.
    /// </summary>
    [Browsable(false)]
    public List<Index1> AvailableIndex1 {
        get {
            return Session.Query<Index1>().Except(Index1Selections).ToList();
        }
    }

    /// <summary>
    /// Default Index2, stored as its own reference column apart from Index2Selections.
    /// </summary>
    private Index2 _index2Default;
    [XafDisplayName("Index2 (Vorbelegung)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index2 Index2Default {
        get { return _index2Default; }
        set { SetPropertyValue(nameof(Index2Default), ref _index2Default, value); }
    }

    [XafDisplayName("Index2 (Auswahl)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [DataSourceProperty(nameof(AvailableIndex2))]
    [Association("IndexTemplate-Index2Selections")]
    public XPCollection<Index2> Index2Selections {
        get { return GetCollection<Index2>(nameof(Index2Selections)); }
    }

    /// <summary>
    /// Lists every Index2 not yet in Index2Selections, recomputed on each read, so an already
    /// selected value is not offered twice.
    /// </summary>
    [Browsable(false)]
    public List<Index2> AvailableIndex2 {
        get {
            return Session.Query<Index2>().Except(Index2Selections).ToList();
        }
    }

    /// <summary>
    /// Default Index3, stored separately from the Index3Selections set.
    /// </summary>
    private Index3 _index3Default;
    [XafDisplayName("Index3 (Vorbelegung)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index3 Index3Default {
        get { return _index3Default; }
        set { SetPropertyValue(nameof(Index3Default), ref _index3Default, value); }
    }

    [XafDisplayName("Index3 (Auswahl)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [DataSourceProperty(nameof(AvailableIndex3))]
    [Association("IndexTemplate-Index3Selections")]
    public XPCollection<Index3> Index3Selections {
        get { return GetCollection<Index3>(nameof(Index3Selections)); }
    }

    /// <summary>
    /// Index3 objects not yet selected, rebuilt from a fresh session query on every read.
    /// </summary>
    [Browsable(false)]
    public List<Index3> AvailableIndex3 {
        get {
            return Session.Query<Index3>().Except(Index3Selections).ToList();
        }
    }

    /// <summary>
    /// Default Index4, stored as a reference column independent of Index4Selections.
    /// </summary>
    private Index4 _index4Default;
    [XafDisplayName("Index4 (Vorbelegung)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index4 Index4Default {
        get { return _index4Default; }
        set { SetPropertyValue(nameof(Index4Default), ref _index4Default, value); }
    }

    [XafDisplayName("Index4 (Auswahl)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [DataSourceProperty(nameof(AvailableIndex4))]
    [Association("IndexTemplate-Index4Selections")]
    public XPCollection<Index4> Index4Selections {
        get { return GetCollection<Index4>(nameof(Index4Selections)); }
    }

    /// <summary>
    /// Remaining Index4 choices: the full session query with the current selections removed.
    /// </summary>
    [Browsable(false)]
    public List<Index4> AvailableIndex4 {
        get {
            return Session.Query<Index4>().Except(Index4Selections).ToList();
        }
    }

    /// <summary>
    /// Default Index5, stored separately from Index5Selections.
    /// </summary>
    private Index5 _index5Default;
    [XafDisplayName("Index5 (Vorbelegung)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index5 Index5Default {
        get { return _index5Default; }
        set { SetPropertyValue(nameof(Index5Default), ref _index5Default, value); }
    }

    [XafDisplayName("Index5 (Auswahl)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [DataSourceProperty(nameof(AvailableIndex5))]
    [Association("IndexTemplate-Index5Selections")]
    public XPCollection<Index5> Index5Selections {
        get { return GetCollection<Index5>(nameof(Index5Selections)); }
    }

    /// <summary>
    /// Index5 objects not yet selected, recomputed on each read.
    /// </summary>
    [Browsable(false)]
    public List<Index5> AvailableIndex5 {
        get {
            return Session.Query<Index5>().Except(Index5Selections).ToList();
        }
    }

    /// <summary>
    /// Default Index6, stored separately from Index6Selections.
    /// </summary>
    private Index6 _index6Default;
    [XafDisplayName("Index6 (Vorbelegung)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    public Index6 Index6Default {
        get { return _index6Default; }
        set { SetPropertyValue(nameof(Index6Default), ref _index6Default, value); }
    }

    [XafDisplayName("Index6 (Auswahl)")]
    [LookupEditorMode(LookupEditorMode.AllItems)]
    [DataSourceProperty(nameof(AvailableIndex6))]
    [Association("IndexTemplate-Index6Selections")]
    public XPCollection<Index6> Index6Selections {
        get { return GetCollection<Index6>(nameof(Index6Selections)); }
    }

    /// <summary>
    /// Index6 objects not yet selected, recomputed on each read.
    /// </summary>
    [Browsable(false)]
    public List<Index6> AvailableIndex6 {
        get {
            return Session.Query<Index6>().Except(Index6Selections).ToList();
        }
    }

    /// <summary>
    /// Nullable, so a preset can leave this switch unset as null instead of forcing true or false.
    /// </summary>
    private bool? _autoStartTimer;
    [XafDisplayName("Timer starten")]
    public bool? AutoStartTimer {
        get => _autoStartTimer;
        set => SetPropertyValue(nameof(AutoStartTimer), ref _autoStartTimer, value);
    }

    /// <summary>
    /// Also three-state: null keeps the setting open, while true or false set it explicitly.
    /// </summary>
    private bool? _enableActualWorkTimer;
    [XafDisplayName("Aufwand Timer")]
    public bool? EnableActualWorkTimer {
        get => _enableActualWorkTimer;
        set => SetPropertyValue(nameof(EnableActualWorkTimer), ref _enableActualWorkTimer, value);
    }

    /// <summary>
    /// Target total effort held as a TimeSpan. The model defaults display and edit it with the
    /// short-time format "t" through a DateTime edit mask.
    /// </summary>
    private TimeSpan _totalWorkTarget;
    [XafDisplayName("Gesamtaufwand (Soll)")]
    [ModelDefault("DisplayFormat", "t")]
    [ModelDefault("EditMask", "t")]
    [ModelDefault("EditMaskType", "DateTime")]
    public TimeSpan TotalWorkTarget {
        get => _totalWorkTarget;
        set => SetPropertyValue(nameof(TotalWorkTarget), ref _totalWorkTarget, value);
    }
}
