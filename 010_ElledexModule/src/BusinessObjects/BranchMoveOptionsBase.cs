/*
 * Provides an abstract, non-persistent options object shared by the change-branch and clone
 * dialogs. The user picks a target path configuration, and Branch and RootPath are read-only
 * values derived from it. Because those two values have no setters, the Target setter raises
 * change notifications for them so that the open view refreshes. RootPath is passed through a
 * masking service, which receives CanSeePaths so that the result depends on whether the user may
 * see paths.
 */
using System;
using System.ComponentModel;

using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;
using Elledex.Module.BusinessObjects.Config;
using Microsoft.Extensions.DependencyInjection;
namespace Elledex.Module.BusinessObjects
{
    // used in the Change branch and Clone Action to avoid duplicated code in both actions
    [DomainComponent]
    public abstract class BranchMoveOptionsBase : INotifyPropertyChanged
    {
        protected const string TargetGroup = "Target";
        protected const int DerivedGroupIndex = 1;

        DocumentPathConfig _target;
        /// <summary>
        /// ImmediatePostData posts the selection as soon as it is made, so the derived Branch and
        /// RootPath fields update while the dialog is still open.
        /// </summary>
        [XafDisplayName("Neuer Bereich / Ordner"), DetailViewLayout(TargetGroup, 0), Index(0)]
        [ImmediatePostData, LookupEditorMode(LookupEditorMode.AllItems), ModelDefault("LookupProperty", nameof(DocumentPathConfig.Branch)), ModelDefault("NullText", "Bitte auswählen …")]
        public DocumentPathConfig Target
        {
            get => _target;
            set
            {
                if (_target == value) return;
                _target = value;
                // The group name "Target" matches this property's name, so this call serves as the
                // change notification for Target.
                OnPropertyChanged(TargetGroup);
                // also notify dependents
                OnPropertyChanged(nameof(Branch));
                OnPropertyChanged(nameof(RootPath));
            }
        }

        [XafDisplayName("Bereich"), DetailViewLayout(TargetGroup, 0), Index(1)] 
        public MasterData.Branch Branch => Target?.Branch;

        /// <summary>
        /// When no target is selected, null is passed to the masking call.
        /// </summary>
        [XafDisplayName("Root Pfad"), DetailViewLayout(TargetGroup, 0), Index(2)]
        public string RootPath => Services.PathDisclosure.MaskRootPath(Target?.RootPath, CanSeePaths);

        /// <summary>
        /// Defaults to false and is hidden from both views, so only code can allow unmasked paths.
        /// </summary>
        [VisibleInDetailView(false), VisibleInListView(false)]
        public bool CanSeePaths { get; set; } = false;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
