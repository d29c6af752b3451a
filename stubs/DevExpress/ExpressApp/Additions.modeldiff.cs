// Stand-in for the XAF model-difference stores (DevExpress.ExpressApp: ModelStoreBase, FileModelStore, ModelDifferenceDbStore
// and XafApplication's loading/saving of the differences): the shared differences and the user's are applied at logon,
// the user's written back on SaveModelChanges and when the main window closes, as model-difference XML.
using System;
using System.IO;
using System.Linq;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.Persistent.BaseImpl;

namespace DevExpress.ExpressApp
{
    public abstract partial class ModelStoreBase
    {
        /// <summary>Applies the stored differences to the model.</summary>
        public abstract void Load(ModelApplicationBase model);
        /// <summary>Stores the model's differences (its changes since the baseline).</summary>
        public abstract void SaveDifference(ModelApplicationBase model);
    }

    /// <summary>Keeps the differences in a file "&lt;fileNameTemplate&gt;.xafml" of a folder.</summary>
    public partial class FileModelStore : ModelStoreBase
    {
        public FileModelStore(string modelDifferenceFilePath, string fileNameTemplate)
        {
            ModelDifferenceFilePath = modelDifferenceFilePath; FileNameTemplate = fileNameTemplate;
        }
        public string ModelDifferenceFilePath { get; }
        public string FileNameTemplate { get; }
        public string FileName => Path.Combine(ModelDifferenceFilePath, FileNameTemplate + ".xafml");
        public override string Name => FileName;
        public override void Load(ModelApplicationBase model)
        {
            if (File.Exists(FileName)) ModelDifferences.Apply(model, File.ReadAllText(FileName));
        }
        public override void SaveDifference(ModelApplicationBase model)
        {
            Directory.CreateDirectory(ModelDifferenceFilePath);
            File.WriteAllText(FileName, ModelDifferences.Write(model));
        }
    }

    public partial class ModelDifferenceDbStore
    {
        /// <summary>The UserId of the store's ModelDifference: empty for the shared differences, else the logged-on user's id.</summary>
        private string UserId => IsSharedModelStore ? null : SecuritySystem.CurrentUserId?.ToString();

        private ModelDifference Find(IObjectSpace os) => os.GetObjects(ModelDifferenceType).Cast<ModelDifference>()
            .FirstOrDefault(d => (IsSharedModelStore ? string.IsNullOrEmpty(d.UserId) : d.UserId == UserId) && (d.ContextId ?? "") == (ContextId ?? ""));

        /// <summary>Applies the default aspect's XML; the shared store creates its (empty) ModelDifference when there is none.</summary>
        public override void Load(ModelApplicationBase model)
        {
            if (!IsSharedModelStore && UserId == null) return;
            using var os = Application.CreateObjectSpace(ModelDifferenceType);
            var difference = Find(os);
            if (difference == null)
            {
                if (IsSharedModelStore) Save(os, null, ModelDifferences.Write(model));
                return;
            }
            ModelDifferences.Apply(model, difference.Aspects.FirstOrDefault(a => string.IsNullOrEmpty(a.Name))?.Xml);
        }

        public override void SaveDifference(ModelApplicationBase model)
        {
            if (!IsSharedModelStore && UserId == null) return;
            using var os = Application.CreateObjectSpace(ModelDifferenceType);
            Save(os, Find(os), ModelDifferences.Write(model));
        }

        private void Save(IObjectSpace os, ModelDifference difference, string xml)
        {
            if (difference == null)
            {
                difference = (ModelDifference)os.CreateObject(ModelDifferenceType);
                difference.UserId = UserId;
                difference.ContextId = ContextId;
            }
            var aspect = difference.Aspects.FirstOrDefault(a => string.IsNullOrEmpty(a.Name));
            if (aspect == null)
            {
                aspect = os.CreateObject<ModelDifferenceAspect>();
                aspect.Name = "";
                aspect.Owner = difference;
            }
            aspect.Xml = xml;
            os.CommitChanges();
        }
    }

    public partial class XafApplication
    {
        private ModelStoreBase userModelDifferenceStore;

        /// <summary>The store of the shared differences: CreateCustomModelDifferenceStore's, else none.</summary>
        protected virtual ModelStoreBase CreateModelDifferenceStore()
        {
            var args = new CreateCustomModelDifferenceStoreEventArgs();
            OnCreateCustomModelDifferenceStore(args);
            return args.Handled ? args.Store : null;
        }
        /// <summary>The store of the user's differences: CreateCustomUserModelDifferenceStore's, else the default one.</summary>
        protected virtual ModelStoreBase CreateUserModelDifferenceStore()
        {
            var args = new CreateCustomModelDifferenceStoreEventArgs();
            OnCreateCustomUserModelDifferenceStore(args);
            return args.Handled ? args.Store : CreateDefaultUserModelDifferenceStore();
        }
        protected virtual ModelStoreBase CreateDefaultUserModelDifferenceStore() => null;

        /// <summary>At logon: the shared differences become the baseline, then the user's are applied on top of it.</summary>
        private void LoadModelDifferences()
        {
            if (!(Model is ModelApplicationBase model)) return;
            CreateModelDifferenceStore()?.Load(model);
            model.MarkBaseline();
            userModelDifferenceStore = CreateUserModelDifferenceStore();
            userModelDifferenceStore?.Load(model);
        }

        private void SaveUserModelDifferences()
        {
            if (IsLoggedOn && Model is ModelApplicationBase model && userModelDifferenceStore?.ReadOnly == false)
                userModelDifferenceStore.SaveDifference(model);
        }
    }
}
