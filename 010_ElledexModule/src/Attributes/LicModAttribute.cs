/*
 * Attaches a segment index and a divisor to a property; a divisor below one becomes one.
 */
namespace Elledex.Module.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class LicModAttribute(int index, int modFactor) : Attribute
{
	public long ModFactor { get; } = (modFactor > 0) ? modFactor : 1;

	public int Index { get; } = index;
}
