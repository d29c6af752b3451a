using DevExpress.ExpressApp.Model;
using Elledex.Module.Attributes;

namespace Elledex.Module.Model
{
    /// <summary>
    /// Model extension of member view items (property editors, list columns): in which views the
    /// spell check runs for the member. The default comes from the member's
    /// <see cref="SpellCheckAttribute"/>, which exports the value "SpellCheck".
    /// </summary>
    public interface IModelSpellCheckExtension : IModelNode
    {
        [System.ComponentModel.Category("Behavior")]
        SpellCheckViews SpellCheck { get; set; }
    }
}
