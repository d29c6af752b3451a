/*
 * Builds a "Textbausteine" choice action whose items come from every object of the generic
 * parameter named Type in the view's object space. Items are built when the controller activates.
 * Picking one hands a TextTemplateBase holding the template key and text to the derived
 * AddTextToObject. Inside this class, Type names that generic parameter, not System.Type.
 */
using System;
using System.Linq;
using System.Reflection;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using Elledex.Extensions;

namespace Elledex.Module.Controllers.BaseControllers;
/// <summary>
/// Base fuer TextSnippetGenericController (Eigene funktionen)
/// </summary>
public abstract class TextTemplateControllerBase<TView, TObjectType, Type> : BusinessObjectViewController<TView, TObjectType>
  where TView : ObjectView
  where TObjectType : class
{
    public SingleChoiceAction AddText;

    public abstract void AddTextToObject(TextTemplateBase template, SingleChoiceActionExecuteEventArgs e);

    public TextTemplateControllerBase()
    {

        // Detail views put the action in the Edit category and other views in View; if reading
        // TypeOfView throws, View is kept.
        PredefinedCategory category = PredefinedCategory.View;
        try
        {
            if (TypeOfView == typeof(DetailView))
            {
                category = PredefinedCategory.Edit;
            }
        }
        catch
        {
        }
        this.AddText = new SingleChoiceAction(this, GetType().Name + ".AddText", category)
        {
            Caption = "Textbausteine",
            ImageName = "TextAnnotation",
            ItemType = SingleChoiceActionItemType.ItemIsOperation,
            ShowItemsOnClick = true
        };
        this.AddText.Execute += AddText_Execute;
    }

    private void AddText_Execute(object sender, SingleChoiceActionExecuteEventArgs e)
    {
        // Items whose Data is not a TextTemplateBase do nothing.
        if (e.SelectedChoiceActionItem.Data is TextTemplateBase template)
        {
            AddTextToObject(template, e);
        }
    }

    protected override void OnActivated()
    {
        base.OnActivated();
        CreateButtons();
    }

    protected override void OnViewControlsCreated()
    {
        base.OnViewControlsCreated();
    }

    protected override void OnDeactivated()
    {
        base.OnDeactivated();
    }

    private void CreateButtons()
    {
        try
        {
            // EndUpdate sits in the finally block, so the early returns below still end the
            // update.
            BeginUpdate();

            if (ObjectSpace.IsNull()) return;

            var objTemplates = ObjectSpace.GetObjects(typeof(Type));

            if (objTemplates.Count < 1)
            {
                return;
            }

            // Templates are sorted by their Name text; objects lacking a Name or Text property are
            // skipped, and Oid must be an int for the cast.
            foreach (var obj in objTemplates.Cast<object>().OrderBy(x => x.GetPropertyValue("Name")?.ToString()))
            {
                if (obj.GetType().GetProperties().Any(x => x.Name == "Name"))
                {
                    if (obj.GetType().GetProperties().Any(x => x.Name == "Text"))
                    {
                        var id = (int)obj.GetPropertyValue("Oid");
                        var name = obj.GetPropertyValue("Name")?.ToString();
                        var text = obj.GetPropertyValue("Text")?.ToString();

                        // Items are matched by caption and never cleared, so a duplicate name
                        // keeps only its first template in sort order, and re-activation adds no
                        // repeats.
                        if (AddText.Items.Any(x => x.Caption == name) == false)
                        {
                            // IfEmptyOrWhiteSpace is given the template name as the alternative to
                            // its Text.
                            var templ = new TextTemplateBase() { TemplateId = id, Text = text.IfEmptyOrWhiteSpace(name) };
                            AddText.Items.Add(new ChoiceActionItem(name, templ));
                        }
                    }
                }
            }
        }
        finally
        {
            EndUpdate();
        }

    }
    public class TextTemplateBase
    {
        public int TemplateId { get; set; }
        public string Text { get; set; }
    }
}
