/*
 * Stores one user-defined property: the class it extends, its name, data type, length, caption,
 * relation kind, optional expression and pick-list values. UserPropertiesModule.CustomizeTypesInfo
 * reads these rows and creates a member per row, by default only for rows marked published. Some
 * setters fill other fields during interactive edits: Name sets Caption, Type adjusts Size and
 * Expression sets IsPublished. Each skips this while the object is loading, saving or being
 * deleted, so stored values load as they are.
 */
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Utils;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using System;
using System.ComponentModel;

using static CompuMaster.PGK.Extensions.StringExtensions;

namespace Elledex.UserProperties.Module
{
    /// <summary>
    /// Saving fails when another row has the same ObjectType and Name, so each target class gets at
    /// most one definition per member name.
    /// </summary>
    [NavigationItem]
    [XafDisplayName("Benutzerdefinierte Variablen")]
    [ImageName("ModelEditor_Member")]
    [DevExpress.ExpressApp.DefaultListViewOptions(DevExpress.ExpressApp.MasterDetailMode.ListViewOnly, false, DevExpress.ExpressApp.NewItemRowPosition.None)]
    [DevExpress.ExpressApp.ListViewFindPanel(true)]
    [ListViewAutoFilterRow(true)]
    [RuleCombinationOfPropertiesIsUnique(DefaultContexts.Save, "ObjectType, Name")]
    public class UserPropertyInfo : BaseObject
    {
        public UserPropertyInfo(Session session) : base(session)
        {
        }

        public override void AfterConstruction()
        {
            base.AfterConstruction();
        }

        private System.Type? objectType;
        /// <summary>
        /// The chosen class is stored as a string through TypeToStringConverter and picked from the
        /// list LocalizedClassInfoTypeConverter supplies.
        /// </summary>
        [ValueConverter(typeof(TypeToStringConverter))]
        [ImmediatePostData, RuleRequiredField]
        [TypeConverter(typeof(LocalizedClassInfoTypeConverter))]
        [XafDisplayName("Objekt Zuordnung")]
        public Type? ObjectType
        {
            get
            {
                return objectType;
            }
            set
            {
                _ = SetPropertyValue(nameof(ObjectType), ref objectType, value);
            }
        }

        private string name;
        [ImmediatePostData, RuleRequiredField]
        [SizeAttribute(100)]
        public string Name
        {
            get { return name; }
            set
            {
                // Spaces are stripped so the name can serve as a member name.
                if (IsLoading == false && IsSaving == false && IsDeleted == false)
                    value = value.EnsureStartsWith("UP").Replace(" ", "");
                _ = SetPropertyValue(nameof(Name), ref name, value);
                if (IsLoading == false && IsSaving == false && IsDeleted == false)
                {
                    var propertyName = value.IfEmpty("");
                    // The caption is rebuilt from the name minus its two-character prefix,
                    // overwriting any caption entered earlier, so a custom caption must be set
                    // after the name.
                    if (propertyName.StartsWith("UP"))
                    {
                        propertyName = propertyName.Substring(2);
                        this.Caption = propertyName.SpaceOnUpper();
                    }
                }
            }
        }

        private System.Type? type;
        [ValueConverter(typeof(TypeToStringConverter))]
        [ImmediatePostData, RuleRequiredField]
        [TypeConverter(typeof(LocalizedClassInfoExTypeConverter))]
        [XafDisplayName("Datentyp")]
        public System.Type? Type
        {
            get
            {
                return type;
            }
            set
            {
                // Size is adjusted before the new type is stored: switching to string keeps an
                // existing length or starts at 100, and switching to any other type resets it to
                // 0.
                if (IsLoading == false && IsSaving == false && IsDeleted == false)
                {
                    if (value == typeof(string) && this.Size == 0)
                        this.Size = 100;
                    else if (value != typeof(string))
                        this.Size = 0;
                }
                _ = SetPropertyValue(nameof(Type), ref type, value);
            }
        }

        /// <summary>
        /// Only matters for string rows; CustomizeTypesInfo turns a stored 0 into 100 for them.
        /// </summary>
        private int size;
        [XafDisplayName("Länge")]
        public int Size
        {
            get
            {
                return size;
            }
            set
            {
                _ = SetPropertyValue(nameof(Size), ref size, value);
            }
        }

        private string? caption;
        [Size(100)]
        [XafDisplayName("Beschriftung")]
        public string? Caption
        {
            get
            {
                return caption;
            }
            set
            {
                _ = SetPropertyValue(nameof(Caption), ref caption, value);
            }
        }

        /// <summary>
        /// For class-typed rows, null gives a plain reference with no mirror collection on the
        /// target, while 1:n gives the same reference plus that collection.
        /// </summary>
        private RelationType? _relationType;
        [XafDisplayName("Beziehung")]
        [ToolTip("Bitte erfragen Sie diese Funktionalität bei Beispielsoft")]
        public RelationType? RelationType
        {
            get
            {
                return _relationType;
            }
            set
            {
                _ = SetPropertyValue(nameof(RelationType), ref _relationType, value);
            }
        }

        private string? expression;
        /// <summary>
        /// CriteriaOptions points the expression editor at ObjectType, so the expression is built
        /// against the class chosen there.
        /// </summary>
        [CriteriaOptions("ObjectType")]
        [EditorAlias("PopupExpressionPropertyEditor")]
        [Size(SizeAttribute.Unlimited)]
        [XafDisplayName("Ausdruck")]
        public string? Expression
        {
            get { return expression; }
            set
            {
                _ = SetPropertyValue(nameof(Expression), ref expression, value);
                // The row is published when the new expression passes IsNotEmptyOrWhiteSpace and
                // unpublished otherwise; unpublished rows become members only when
                // IncludeNonPublishedUserProperties is set.
                if (IsLoading == false && IsSaving == false && IsDeleted == false)
                    this.IsPublished = value.IsNotEmptyOrWhiteSpace();
            }
        }

        /// <summary>
        /// Used only for string rows, where it becomes the PredefinedValues model default of the
        /// created member.
        /// </summary>
        private string? predefinedValues;
        [Size(SizeAttribute.Unlimited)]
        [XafDisplayName("Vordefinierte Werte")]
        [ToolTip("Bitte geben Sie mit ';' (Semikolon) getrennte Werte ein, um ein Auswahlmenü zu erzeugen")]
        public string? PredefinedValues
        {
            get { return predefinedValues; }
            set { _ = SetPropertyValue(nameof(PredefinedValues), ref predefinedValues, value); }
        }

        /// <summary>
        /// Not editable in the UI because of the model default; it changes through the Expression
        /// setter.
        /// </summary>
        private bool _isPublished;
        [XafDisplayName("Veröffentlicht")]
        [Description("Zeigt an, ob dieses Element in der Datenbank veröffentlicht ist.")]
        [ToolTip("Zeigt an, ob dieses Element in der Datenbank veröffentlicht ist.")]
        [ModelDefault("AllowEdit", "False")]
        public bool IsPublished
        {
            get
            {
                return _isPublished;
            }
            set
            {
                _ = SetPropertyValue(nameof(IsPublished), ref _isPublished, value);
            }
        }

        public override string ToString()
        {
            return this.Name.IfEmpty(base.ToString());
        }
    }

    /// <summary>
    /// Sets the member shape for class-typed rows: 1:n gives a reference plus a mirror collection
    /// on the target, and n:n gives collections on both sides.
    /// </summary>
    public enum RelationType
    {
        [XafDisplayName("1:n")]
        OneToMany,
        [XafDisplayName("n:n")]
        ManyToMany
    }
}
