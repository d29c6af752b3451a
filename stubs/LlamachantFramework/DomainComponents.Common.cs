// Stand-in for DomainComponents.Common (XPO value converters shared by XAF apps): only ColorToIntConverter,
// which Elledex uses to store System.Drawing.Color values as ARGB integers.
using System;
using System.Drawing;
using DevExpress.Xpo.Metadata;

namespace DomainComponents.Common
{
    public partial class ColorToIntConverter : ValueConverter
    {
        public override Type StorageType => typeof(int);

        public override object ConvertToStorageType(object value) => value is Color color ? (object)color.ToArgb() : null;

        public override object ConvertFromStorageType(object value) => value is int argb ? Color.FromArgb(argb) : Color.Empty;
    }
}
