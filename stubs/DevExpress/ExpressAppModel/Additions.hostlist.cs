// Stand-in additions for XAF list editors (DevExpress.ExpressApp.Editors): the default list editor of a class, from [ListEditor] attributes;
// XafApplication's creation of a list view's editor and ListView's making of the editor's controls (DevExpress.ExpressApp).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace DevExpress.ExpressApp.Editors
{
    /// <summary>The list editor classes registered as default ([ListEditor(type, true)]) for the classes they list.</summary>
    public static class ListEditorDefaults
    {
        private static readonly ConcurrentDictionary<Assembly, (ListEditorAttribute, Type)[]> Scanned = new ConcurrentDictionary<Assembly, (ListEditorAttribute, Type)[]>();

        /// <summary>The default editor of the nearest registered base of the type (the product's over the stand-in's); null: the host's default.</summary>
        public static Type Find(Type type)
        {
            var all = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => Scanned.GetOrAdd(a, Scan)).ToList();
            for (var t = type; t != null; t = t.BaseType)
            {
                var found = all.Where(r => r.Item1.IsDefault && r.Item1.ListElementType == t).Select(r => r.Item2).ToList();
                if (found.Count > 0) return found.LastOrDefault(e => e.Namespace?.StartsWith("DevExpress", StringComparison.Ordinal) != true) ?? found.Last();
            }
            return null;
        }

        private static (ListEditorAttribute, Type)[] Scan(Assembly assembly)
        {
            var own = typeof(ListEditor).Assembly;
            if (assembly != own && !assembly.GetReferencedAssemblies().Any(r => r.Name == own.GetName().Name)) return new (ListEditorAttribute, Type)[0];
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && !t.IsAbstract && typeof(ListEditor).IsAssignableFrom(t))
                .SelectMany(t => t.GetCustomAttributes(typeof(ListEditorAttribute), false).Cast<ListEditorAttribute>().Select(a => (a, t))).ToArray();
        }
    }
}

namespace DevExpress.ExpressApp
{
    using DevExpress.ExpressApp.Editors;
    using DevExpress.ExpressApp.Model;

    public partial class XafApplication
    {
        /// <summary>The list editor of views whose model names none (the UI host's grid); null without a host.</summary>
        protected virtual Type DefaultListEditorType => null;

        /// <summary>The editor the model names (else the host's default), made from the model and set up with the collection.</summary>
        protected virtual ListEditor CreateListEditor(IModelListView model, CollectionSourceBase collectionSource)
        {
            var type = model?.EditorType ?? DefaultListEditorType;
            if (type == null || type.IsAbstract || !typeof(ListEditor).IsAssignableFrom(type)) return null;
            var editor = (ListEditor)Activator.CreateInstance(type, model);
            type.GetMethod("Setup", new[] { typeof(CollectionSourceBase), typeof(XafApplication) })?.Invoke(editor, new object[] { collectionSource, this });
            return editor;
        }
    }

    public partial class ListView
    {
        /// <summary>The editor gets the collection's objects and makes its controls with the view's.</summary>
        private void CreateEditorControls()
        {
            if (Editor == null) return;
            if (CollectionSource != null && Editor.Control == null)
            {
                CollectionSource.CollectionChanged += EditorSource_Changed;
                CollectionSource.CollectionReloaded += EditorSource_Changed;
            }
            Editor.DataSource = CollectionSource?.List;
            Editor.CreateControls();
        }
    }
}
