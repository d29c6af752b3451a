// Stand-in for DevExpress XAF utilities (DevExpress.ExpressApp.Utils): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DevExpress.ExpressApp.DC;

namespace DevExpress.ExpressApp.Utils
{
    /// <summary>Ordered dictionary that enumerates its values (as the frame's controller list does).</summary>
    public partial class LightDictionary<TKey, TValue> : IEnumerable<TValue>
    {
        private readonly List<TKey> keys = new List<TKey>();
        private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();

        public int Count => keys.Count;
        public TValue this[TKey key]
        {
            get => values[key];
            set { if (!values.ContainsKey(key)) keys.Add(key); values[key] = value; }
        }
        public IEnumerable<TValue> Values => keys.Select(k => values[k]).ToList();
        public IEnumerable<TKey> Keys => keys.ToList();
        public void Add(TKey key, TValue value) { if (values.ContainsKey(key)) throw new ArgumentException("Duplicate key: " + key); keys.Add(key); values[key] = value; }
        public bool Remove(TKey key) { keys.Remove(key); return values.Remove(key); }
        public bool ContainsKey(TKey key) => values.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => values.TryGetValue(key, out value);
        public TValue GetValue(TKey key) => values.TryGetValue(key, out var v) ? v : default;
        public TKey[] GetKeys() => keys.ToArray();
        public TValue[] GetValues() => Values.ToArray();
        public TKey FindKeyByValue(TValue value)
        {
            foreach (var k in keys) if (EqualityComparer<TValue>.Default.Equals(values[k], value)) return k;
            return default;
        }
        public void Clear() { keys.Clear(); values.Clear(); }
        public IEnumerator<TValue> GetEnumerator() => Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }


    /// <summary>Objects that can defer their updates.</summary>
    public partial interface ISupportUpdate
    {
        void BeginUpdate();
        void EndUpdate();
    }

    /// <summary>Captions of classes, members and localized texts.</summary>
    public static partial class CaptionHelper
    {
        private static readonly Dictionary<string, string> localizedTexts = new Dictionary<string, string>();

        /// <summary>The application model (set by the application once its model is built).</summary>
        public static DevExpress.ExpressApp.Model.IModelApplication ApplicationModel { get; private set; }
        /// <summary>
        /// This stub only stores the model: GetClassCaption, GetMemberCaption and GetLocalizedText
        /// never read it. XAF instead takes class, member and localized captions from the
        /// application model that Setup registers.
        /// </summary>
        public static void Setup(DevExpress.ExpressApp.Model.IModelApplication applicationModel) => ApplicationModel = applicationModel;

        /// <summary>Registers a localized text (group/item), e.g. from the application model.</summary>
        public static void SetLocalizedText(string groupPath, string itemName, string text) => localizedTexts[groupPath + "/" + itemName] = text;
        public static string GetLocalizedText(string groupPath, string itemName)
            => localizedTexts.TryGetValue(groupPath + "/" + itemName, out var t) ? t : itemName;
        public static string GetLocalizedText(string groupPath, string itemName, params object[] args)
            => string.Format(GetLocalizedText(groupPath, itemName), args);

        /// <summary>The class caption: the XafDisplayName/DisplayName attribute if any, else the type name split into words.</summary>
        public static string GetClassCaption(string classFullName)
        {
            var typeInfo = XafTypesInfo.Instance?.FindTypeInfo(classFullName);
            var type = typeInfo?.Type ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(classFullName, false)).FirstOrDefault(t => t != null);
            if (type == null) return ConvertCompoundName(classFullName?.Split('.').Last());
            return GetDisplayName(type) ?? ConvertCompoundName(type.Name);
        }
        public static string GetMemberCaption(Type type, string memberName)
        {
            var member = type?.GetProperty(memberName);
            return (member == null ? null : GetDisplayName(member)) ?? ConvertCompoundName(memberName);
        }
        private static string GetDisplayName(System.Reflection.MemberInfo member)
        {
            foreach (var a in member.GetCustomAttributes(true))
            {
                var t = a.GetType();
                if (t.Name == "XafDisplayNameAttribute" || t.Name == "DisplayNameAttribute")
                {
                    var v = t.GetProperty("DisplayName")?.GetValue(a) as string;
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            return null;
        }
        /// <summary>"FirstName" -> "First Name".</summary>
        public static string ConvertCompoundName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(name[i]);
            }
            return sb.ToString();
        }
    }

    /// <summary>An image from the application's image resources.</summary>
    public partial class ImageInfo
    {
        public static readonly ImageInfo Empty = new ImageInfo(null, null);
        public ImageInfo(string imageName, DevExpress.Drawing.DXImage image) { ImageName = imageName; Image = image; }
        public string ImageName { get; }
        public DevExpress.Drawing.DXImage Image { get; }
        public bool IsEmpty => Image == null;
    }

    /// <summary>Looks up images by name.</summary>
    public partial class ImageLoader
    {
        private readonly Dictionary<string, DevExpress.Drawing.DXImage> images = new Dictionary<string, DevExpress.Drawing.DXImage>(StringComparer.OrdinalIgnoreCase);
        public static ImageLoader Instance { get; } = new ImageLoader();

        public void RegisterImage(string imageName, DevExpress.Drawing.DXImage image) => images[imageName] = image;
        // Left out by the stand-in: load the named image from the DevExpress image resources.
        public ImageInfo GetImageInfo(string imageName)
            => imageName != null && images.TryGetValue(imageName, out var img) ? new ImageInfo(imageName, img) : new ImageInfo(imageName, null);
        /// <summary>
        /// In this stub this gives the same image as GetImageInfo, unlike XAF, which looks up the
        /// large-size variant of the named image.
        /// </summary>
        public ImageInfo GetLargeImageInfo(string imageName) => GetImageInfo(imageName);
        /// <summary>Raised by GetEnumValueImageName before the value's ImageName attribute is read: a handler that sets
        /// ImageName names the value's image.</summary>
        public event EventHandler<CustomGetEnumValueImageNameEventArgs> CustomGetEnumValueImageName;

        /// <summary>The image name of an enum value: a CustomGetEnumValueImageName handler's, else its ImageName attribute.</summary>
        public string GetEnumValueImageName(object enumValue)
        {
            if (enumValue == null) return null;
            var e = new CustomGetEnumValueImageNameEventArgs(enumValue);
            CustomGetEnumValueImageName?.Invoke(this, e);
            if (!string.IsNullOrEmpty(e.ImageName)) return e.ImageName;
            var field = enumValue.GetType().GetField(enumValue.ToString());
            var attr = field?.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "ImageNameAttribute");
            return attr?.GetType().GetProperty("ImageName")?.GetValue(attr) as string;
        }
    }

    public partial class CustomGetEnumValueImageNameEventArgs : EventArgs
    {
        public CustomGetEnumValueImageNameEventArgs(object enumValue) { EnumValue = enumValue; }
        public object EnumValue { get; }
        public string ImageName { get; set; }
    }

    /// <summary>Captions, images and values of an enum type.</summary>
    public partial class EnumDescriptor
    {
        public EnumDescriptor(Type enumType)
        {
            EnumType = Nullable.GetUnderlyingType(enumType) ?? enumType;
        }
        public Type EnumType { get; }
        public Array Values => Enum.GetValues(EnumType);
        /// <summary>The XafDisplayName/DisplayName/Description attribute of the value, else the value's name.</summary>
        public string GetCaption(object value)
        {
            if (value == null) return string.Empty;
            var field = EnumType.GetField(Enum.GetName(EnumType, value) ?? value.ToString());
            if (field != null)
            {
                foreach (var a in field.GetCustomAttributes(true))
                {
                    var t = a.GetType();
                    var v = (t.GetProperty("DisplayName") ?? t.GetProperty("Description"))?.GetValue(a) as string;
                    if (!string.IsNullOrEmpty(v) && (t.Name == "XafDisplayNameAttribute" || t.Name == "DisplayNameAttribute" || t.Name == "DescriptionAttribute")) return v;
                }
            }
            return value.ToString();
        }
        public string GetCaption(Enum value) => GetCaption((object)value);
        /// <summary>The image of the value (ImageLoader.GetEnumValueImageName).</summary>
        public ImageInfo GetImageInfo(object value) => ImageLoader.Instance.GetImageInfo(ImageLoader.Instance.GetEnumValueImageName(value));
        public object ParseCaption(string caption)
        {
            foreach (var v in Values) if (GetCaption(v) == caption) return v;
            return null;
        }
        public static string GetEnumValueCaption(object value) => value == null ? string.Empty : new EnumDescriptor(value.GetType()).GetCaption(value);
    }

    /// <summary>Stores a Type as its full name.</summary>
    public partial class TypeToStringConverter : DevExpress.Xpo.Metadata.ValueConverter
    {
        public override Type StorageType => typeof(string);
        public override object ConvertToStorageType(object value) => (value as Type)?.AssemblyQualifiedName ?? (value as Type)?.FullName;
        public override object ConvertFromStorageType(object value)
        {
            var name = value as string;
            if (string.IsNullOrEmpty(name)) return null;
            return Type.GetType(name, false) ?? XafTypesInfo.Instance?.FindTypeInfo(name)?.Type
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
        }
    }

    /// <summary>A column of a data view: its name and the expression that computes it.</summary>
    public partial class DataViewExpression
    {
        public DataViewExpression(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
    }
}
