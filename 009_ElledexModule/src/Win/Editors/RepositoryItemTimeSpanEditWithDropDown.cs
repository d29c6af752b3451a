using DevExpress.Accessibility;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Drawing;
using DevExpress.XtraEditors.Mask;
using DevExpress.XtraEditors.Registrator;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraEditors.ViewInfo;
using Elledex.Module.Attributes;
using System;
using System.Collections;

namespace Elledex.Module.Win.Editors;

/// <summary>
/// A repository item that combines a time span edit control with a dropdown list.
/// Inherits from RepositoryItemComboBox and adds time span formatting capabilities.
/// </summary>
public class RepositoryItemTimeSpanEditWithDropDown : RepositoryItemComboBox
{
    // Controls whether zero/empty values should display as empty string
    private bool DisplayZeroEmpty = false;
    
    // Static constructor calls Register() to ensure editor is registered
    static RepositoryItemTimeSpanEditWithDropDown() { Register(); }
    
    /// <summary>
    /// Registers this type with the editor registry.
    /// </summary>
    protected internal static void Register()
    {
        // The static constructor and any direct call both run this, so the check keeps the
        // registry from getting a duplicate entry.
        if (!EditorRegistrationInfo.Default.Editors.Contains(EditorName))
        {
            EditorRegistrationInfo.Default.Editors.Add(new EditorClassInfo(EditorName, typeof(TimeSpanEditWithDropDown), typeof(RepositoryItemTimeSpanEditWithDropDown), typeof(ComboBoxViewInfo), new ButtonEditPainter(), true, EditImageIndexes.PopupEdit, typeof(PopupEditAccessible)));
        }
    }
    
    // Unique identifier for this editor
    protected internal const string EditorName = "XafTimeSpanEditWithDropDown";
    public RepositoryItemTimeSpanEditWithDropDown() : base() { }
    
    /// <inheritdoc />
    public override string GetDisplayText(FormatInfo format, object editValue)
    {
        string s = base.GetDisplayText(format, editValue);
        // Trimming applies only when free input installed the standard TimeSpan regex mask, so
        // other masks keep their formatted text.
        if (editValue != null && Mask.MaskType == MaskType.RegEx &&
            Mask.EditMask == FormattingProvider.GetEditMask(typeof(TimeSpan)) && editValue is TimeSpan ts)
        {
            if (ts.Milliseconds != 0 && s.LastIndexOf('.') > s.LastIndexOf(':'))
            {
                // Drops trailing zeros of the fraction only, e.g. "00:00:01.5000000" shows as
                // "00:00:01.5"; whole seconds keep their zeros.
                s = s.TrimEnd('0');
            }
        }
        // Runs after the trim, so a blank result overrides any formatted text for null, whitespace
        // or zero values.
        if (DisplayZeroEmpty)
        {
            if (editValue == null || string.IsNullOrWhiteSpace(editValue.ToString()))
            {
                s = string.Empty;
            }
            if (editValue is TimeSpan && (TimeSpan)editValue == TimeSpan.Zero)
            {
                s = string.Empty;
            }
        }
        return s;
    }
    
    /// <summary>
    /// Initializes the editor with model and attribute metadata.
    /// </summary>
    public void Init(IModelMemberViewItem model, TimeSpanDropDownAttribute timeSpanDropDownAttribute)
    {
        DisplayZeroEmpty = timeSpanDropDownAttribute.DisplayZeroEmpty;
        // Free input replaces the mask with the attribute's regex and keeps the separate display
        // format for shown text.
        if (timeSpanDropDownAttribute.AllowFreeInput == true)
        {
            Mask.EditMask = timeSpanDropDownAttribute.EditMask;
            Mask.UseMaskAsDisplayFormat = false;
            Mask.MaskType = MaskType.RegEx;
        }
        DisplayFormat.FormatType = FormatType.DateTime;
        DisplayFormat.FormatString = timeSpanDropDownAttribute.DisplayFormat;
        // Entries are appended, so calling Init twice duplicates the list.
        Items.AddRange((ICollection)(timeSpanDropDownAttribute.DropDownEntries));
        if (timeSpanDropDownAttribute.AllowFreeInput == true)
        {
            TextEditStyle = TextEditStyles.Standard;
        }
        else
        {
            // Without free input the text box is hidden and a value can only come from the list.
            TextEditStyle = TextEditStyles.HideTextEditor;
        }
    }
    
    /// <inheritdoc />
    public override string EditorTypeName
    {
        get { return EditorName; }
    }
}
