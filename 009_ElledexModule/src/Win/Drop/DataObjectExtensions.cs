using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace Elledex.Module.Win.Drop;

/// <summary>
/// IDataObject.TryGetData as newer Windows Forms offers it, for .NET Framework: the data of a
/// format, when it is present and of the requested type.
/// </summary>
internal static class DataObjectExtensions
{
	public static bool TryGetData<T>(this IDataObject data, string format, [NotNullWhen(true)] out T? value)
	{
		value = default;
		if (data is null || !data.GetDataPresent(format)) return false;
		object? raw;
		try
		{
			raw = data.GetData(format);
		}
		catch (System.Runtime.InteropServices.COMException)
		{
			// A source that announces a format but cannot deliver it counts as "not present".
			return false;
		}
		if (raw is not T typed) return false;
		value = typed;
		return true;
	}
}
