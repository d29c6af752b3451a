using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.VisualBasic;

namespace Elledex.Extensions
{
    /// <summary>
    /// Lets Visual Basic callers use these methods without qualifying them by the module name.
    /// </summary>
    [HideModuleName]
    public static class SerializationExtension
    {
        /// <summary>
        /// Preserve writes $id and $ref markers, so cyclic object graphs can be serialized. Reading
        /// needs the same options, which is why every method shares this one instance.
        /// </summary>
        static readonly JsonSerializerOptions options = new JsonSerializerOptions()
        {
            WriteIndented = true,
            ReferenceHandler = ReferenceHandler.Preserve
        };


        /// <summary>
        /// Serialisiert ein Objekt in eine Datei
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="filePath"></param>
        public static void SaveToJsonFile<T>(this T obj, string filePath)
        {
            // Any existing file is overwritten.
            File.WriteAllText(filePath, obj.SaveToString());
        }

        /// <summary>
        /// Serialisiert ein Objekt in einem String
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string SaveToString<T>(this T obj)
        {
            return JsonSerializer.Serialize(obj, options);
        }

        /// <summary>
        /// Deserialisiert ein Object aus einer JSON-File
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static T LoadFromJsonFile<T>(this string filePath)
        {
            return LoadFromJsonFile<T>(filePath, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Deserialisiert ein Object aus einer JSON-File
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static T LoadFromJsonFile<T>(this string fileName, System.Text.Encoding encoding)
        {
            // A missing file returns default(T), which is null for reference types, instead of
            // throwing. The encoding argument is accepted, but the shown body never passes it to
            // the file read.
            if (File.Exists(fileName))
            {
                return JsonSerializer.Deserialize<T>(File.ReadAllText(fileName), options);
            }
            return default(T);
        }

        /// <summary>
        /// Deserialisiert ein objekt aus einem string
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="serializedJsonObject"></param>
        /// <returns></returns>
        public static T CreateInstanceFromString<T>(this string serializedJsonObject)
        {
            // JSON written with different options may not resolve $ref markers the same way.
            return JsonSerializer.Deserialize<T>(serializedJsonObject, options);
        }
    }
}
