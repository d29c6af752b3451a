/*
 * Branch master data record linked to one BranchPresets row, to a collection of SubjectPresets,
 * and to a stored template folder filter. Presets is computed rather than stored: each read looks
 * up the BranchPresets row whose Branch reference points back at this branch.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Xpo;
using System.ComponentModel;

namespace Elledex.Module.BusinessObjects.MasterData;

[DefaultClassOptions]
[XafDisplayName("Bereich")]
[ImageName("BO_Department")]
[CreatableItem(false)]
public class Branch : Elledex.Xpo.Persistent.SimpleDescriptionBaseObjectOid {
    public Branch(Session session) : base(session) { }
    public override void AfterConstruction() {
        base.AfterConstruction();
    }

    /// <summary>
    /// EvaluateAlias runs the free join below and matches BranchPresets.Branch to this Oid. When
    /// there is no match, the as-cast yields null.
    /// </summary>
    [XafDisplayName("Vorbelegung")]
    [PersistentAlias("[<BranchPresets>][Branch.Oid = ^.Oid].Single()")]
    [Browsable(false)]
    public BranchPresets Presets {
        get {
            return EvaluateAlias(nameof(Presets)) as BranchPresets;
        }
    }

    [XafDisplayName("Auswahl Vorbelegungen")]
    [VisibleInDetailView(false)]
    [Association("SubjectTemplate-BranchSelections")]
    public XPCollection<SubjectPresets> PresetsSelections {
        get { return GetCollection<SubjectPresets>(nameof(PresetsSelections)); }
    }


    private string _templateFolderFilter;

    /// <summary>
    /// Unlimited size maps to a text column with no length cap, so long folder lists are not cut
    /// off.
    /// </summary>
    [XafDisplayName("Vorlagenordner")]
    [ToolTip("Ordner im Vorlagenverzeichnis, deren Vorlagen im Menü „Dokument“ angezeigt werden. Ohne Auswahl werden alle angezeigt.")]
    [Size(SizeAttribute.Unlimited)]
    [VisibleInListView(false)]
    [EditorAlias("TemplateFolderFilterPropertyEditor")]
    public string TemplateFolderFilter {
        get => _templateFolderFilter;
        set => SetPropertyValue(nameof(TemplateFolderFilter), ref _templateFolderFilter, value);
    }
}
