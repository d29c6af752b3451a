/*
 * Immutable record of a folder's full name, short name and parent's full name.
 */
namespace Elledex.Module.Helpers
{
    public sealed record TemplateFolder(string FullName, string Name, string ParentFullName);
}
