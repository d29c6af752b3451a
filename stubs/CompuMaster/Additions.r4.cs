// Stand-in for CompuMaster.PGK.Extensions object helpers added by helper r4: only the extension methods Elledex calls.
namespace CompuMaster.PGK.Extensions
{
    public static partial class ObjectExtensions
    {
        /// <summary>The value itself, or <paramref name="notNullValue"/> when the value is null.</summary>
        public static T NotNull<T>(this T value, T notNullValue) => value != null ? value : notNullValue;
    }
}
