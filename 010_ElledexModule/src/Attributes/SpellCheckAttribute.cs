/*
 * Property attribute that feeds a SpellCheck entry into the application model, naming the view
 * kinds that get spell checking.
 */
using DevExpress.Persistent.Base;

namespace Elledex.Module.Attributes;

[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class SpellCheckAttribute(SpellCheckViews views = SpellCheckViews.All)
    : ModelExportedValuesAttribute
{
    public SpellCheckViews Views { get; } = views;

    /// <summary>
    /// Dictionary.Add throws if the SpellCheck key is already in the values.
    /// </summary>
    public override void FillValues(Dictionary<string, object> values) =>
        values.Add("SpellCheck", Views);
}

[Flags]
public enum SpellCheckViews
{
    None = 0,
    DetailView = 1 << 0,
    ListView = 1 << 1,
    All = DetailView | ListView,
}
