using System;
using System.ComponentModel;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Utils;
using Elledex.Module.Attributes;

namespace Elledex.Module.Model
{
    /// <summary>
    /// Model extension of member view items (ElledexModule.ExtendModelInterfaces): in which views
    /// the spell checker runs on the editor. SpellCheckAttribute exports its value as "SpellCheck".
    /// </summary>
    public interface IModelSpellCheckExtension : IModelNode
    {
        [Category("Behavior")]
        [Description("Views in which the spell check runs on this editor.")]
        SpellCheckViews SpellCheck { get; set; }
    }

    /// <summary>
    /// Model extension of list views: a task list view can be set to show completed tasks too,
    /// regardless of the user setting. Shown only for list views of Task.
    /// </summary>
    public interface IModelListViewTaskFilter : IModelNode
    {
        [Category("Behavior")]
        [Description("Shows completed tasks in this list view.")]
        [ModelBrowsable(typeof(TaskListViewVisibilityCalculator))]
        bool ShowTasksCompleted { get; set; }
    }

    /// <summary>
    /// Model extension of localization items: an image for an enum value under Localization | Enums.
    /// Shown only for values without an ImageName attribute in code.
    /// </summary>
    public interface IModelEnumValueImage : IModelNode
    {
        [Category("Appearance")]
        [Description("Image shown with this enum value.")]
        [ModelBrowsable(typeof(EnumValueNodeVisibilityCalculator))]
        string ImageName { get; set; }
    }

    /// <summary>
    /// Hands the images set on enum values in the model (IModelEnumValueImage) to the enum
    /// editors. Attached once, after the application's setup is complete.
    /// </summary>
    public static class EnumValueModelImages
    {
        private static bool attached;

        public static void Attach()
        {
            if (attached)
                return;
            attached = true;
            // The image set in the model (Localization | Enums | <enum type> | <value>) comes
            // before the value's ImageName attribute.
            ImageLoader.Instance.CustomGetEnumValueImageName += (sender, e) =>
            {
                var type = e.EnumValue.GetType();
                var enumNode = CaptionHelper.ApplicationModel?.Localization?["Enums"]?[type.FullName] as IModelLocalizationGroup;
                var imageName = (enumNode?[Enum.GetName(type, e.EnumValue) ?? e.EnumValue.ToString()] as IModelEnumValueImage)?.ImageName;
                if (!string.IsNullOrEmpty(imageName))
                    e.ImageName = imageName;
            };
        }
    }
}
