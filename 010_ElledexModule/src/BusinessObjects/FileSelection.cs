/*
 * Wraps a file on disk as a non-persistent row that can be ticked, numbered and arranged in a
 * tree. The setters raise PropertyChanged through OnPropertyChanged so bound views refresh, while
 * SetNewIndex changes the position silently. Parent and Children give the ITreeNode shape, and the
 * object space link is only stored for the framework to set and read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.Base.General;

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'ListViewAutoFilterRowAttribute' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'
namespace Elledex.Module.BusinessObjects
{
    [DomainComponent]
    [CreatableItem(false)]
    [DefaultListViewOptions(MasterDetailMode.ListViewOnly, true, NewItemRowPosition.None)]
    [ListViewFindPanel(true)]
    [ListViewAutoFilterRow(true)]
    public class FileSelection : IXafEntityObject, IObjectSpaceLink, INotifyPropertyChanged, ITreeNode
    {
        private int _index;

        /// <summary>
        /// Sets the position without raising PropertyChanged, unlike the Index setter, so views
        /// bound to Index are not told of the change.
        /// </summary>
        public void SetNewIndex(int index)
        {
            _index = index;
        }

        [XafDisplayName("Position")]
        [ReadOnly(true)]
        public int Index
        {
            get => _index;
            set
            {
                // An equal value returns early, so assigning the same value fires no change
                // notification.
                if (_index == value)
                    return;

                _index = value;
                OnPropertyChanged();
            }
        }

        private bool _isSelected; // default 0 (false)

        [XafDisplayName("Anhang")]
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter reports itself
        /// without a string literal.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        private FileInfo _file;
        [ReadOnly(true)]
        public FileInfo File
        {
            get => _file;
            set
            {
                if (_file == value)
                    return;

                _file = value;
                OnPropertyChanged();
            }
        }

        [ReadOnly(true)]
        private string _name;
        /// <summary>
        /// Until a name is assigned, the file's own name with its extension is shown. Setting null
        /// brings that fallback back.
        /// </summary>
        public string Name
        {
            get
            {
                if (_name is null)
                    return File.Name;
                return _name;
            }
            set
            {
                _name = value;
                OnPropertyChanged();
            }
        }

        [Browsable(true)]
        private ITreeNode _parent;
        public ITreeNode Parent
        {
            get => _parent;
            set
            {
                _parent = value;
                OnPropertyChanged();
            }
        }

        [Browsable(true)]
        private IBindingList _children = new BindingList<FileSelection>();
        public IBindingList Children
        {
            get => _children;
            set
            {
                _children = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stores the file straight into the field, so no notification is raised during
        /// construction.
        /// </summary>
        public FileSelection(FileInfo fi)
        {
            _file = fi;
        }

        void IXafEntityObject.OnCreated() { }
        void IXafEntityObject.OnLoaded() { }
        void IXafEntityObject.OnSaving() { }

        private IObjectSpace _ObjectSpace;
        IObjectSpace IObjectSpaceLink.ObjectSpace { get => _ObjectSpace; set => _ObjectSpace = value; }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
#pragma warning restore CA1416 // 'ListViewAutoFilterRowAttribute' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'
