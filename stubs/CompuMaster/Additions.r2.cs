// Stand-in additions for the PGK object extensions (CompuMaster.PGK.Extensions): only the members Elledex calls.
namespace CompuMaster.PGK.Extensions
{
    public static partial class ObjectExtensions
    {
        /// <summary>The value of the public instance property of that name as T; default(T) when there is no such property or no value.</summary>
        public static T GetPropertyValue<T>(this object obj, string propertyName)
        {
            var value = obj.GetPropertyValue(propertyName);
            return value == null ? default : value.To<T>();
        }
    }
}
