/*
 * Makes class captions tell apart the types behind them by decorating the captions of a wrapped
 * provider. GetClassCaption asks the inner provider first, strips any bracketed criteria and
 * namespace through SplitName, and checks a lazily built set of type names that more than one
 * visible persistent type shares; for those names the full name is appended instead of the short
 * one. Install puts the wrapper into LocalizedClassInfoTypeConverter, and the type registry is
 * read only on the first caption request after that.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.Persistent.Base;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elledex.UserProperties.Module
{
    /// <summary>
    /// Wraps a class-caption provider and appends the type name to each resolved caption that differs
    /// from it, or the full type name where several persistent types share the same type name, so that
    /// captions stay unique and can be decoded back to types.
    /// </summary>
    public sealed class TypeNameClassCaptionProvider : IClassCaptionProvider
    {
        private IClassCaptionProvider innerProvider;
        /// <summary>
        /// Built on first use; with PublicationOnly, concurrent first callers may each run the
        /// scan, but all of them see the single published result.
        /// </summary>
        private readonly Lazy<HashSet<string>> ambiguousTypeNames;

        public TypeNameClassCaptionProvider(IClassCaptionProvider inner)
        {
            this.innerProvider = inner;
            this.ambiguousTypeNames = new Lazy<HashSet<string>>(FindAmbiguousTypeNames, System.Threading.LazyThreadSafetyMode.PublicationOnly);
        }

        public IClassCaptionProvider Instance => this;

        public string GetClassCaption(string className)
        {
            var caption = this.innerProvider.GetClassCaption(className);

            if (string.IsNullOrEmpty(className) || string.Equals(caption, className, StringComparison.Ordinal))
            {
                //No type resolution possible: one of the sentinel captions (MD_TypeCouldNotBeFound etc.)
                return caption;
            }

            var (fullTypeName, typeName) = SplitName(className);
            var isAmbiguous = this.ambiguousTypeNames.Value.Contains(typeName);

            // Example: caption "Bestellung" for "Sales.Order" gives "Bestellung (Order)"; if
            // "Archive.Order" also exists it gives "Bestellung (Sales.Order)"; a caption already
            // equal to "Order" comes back bare.
            if (!isAmbiguous && string.Equals(caption, typeName, StringComparison.Ordinal))
            {
                return caption;
            }

            return caption + " (" + (isAmbiguous ? fullTypeName : typeName) + ")";
        }

        private static (string FullName, string LocalName) SplitName(string className)
        {
            //e.g. "Example.Tasks.Task_Template[IsActive = True]"
            var classNameWithoutCriteria = className;
            var bracketPosition = className.IndexOf('[');
            if (bracketPosition >= 0)
                classNameWithoutCriteria = className[..bracketPosition];

            // LastIndexOfAny returns -1 for a name without '.' or '+', so the slice starts at 0
            // and keeps the whole name; '+' splits nested type names such as "Outer+Inner" down to
            // "Inner".
            var localName = classNameWithoutCriteria[(classNameWithoutCriteria.LastIndexOfAny(['.', '+']) + 1)..];
            return (classNameWithoutCriteria, localName);
        }

        private static HashSet<string> FindAmbiguousTypeNames()
        {
            var seenTypeNames = new HashSet<string>(StringComparer.Ordinal);
            var ambiguousTypeNames = new HashSet<string>(StringComparer.Ordinal);

            foreach (var typeInfo in XafTypesInfo.Instance.PersistentTypes)
            {
                if (typeInfo.IsVisible == false || typeInfo.Type == null || string.IsNullOrEmpty(typeInfo.FullName))
                    continue;
                var localName = SplitName(typeInfo.FullName).LocalName;
                // HashSet.Add returns false from the second sighting on, so a repeated name lands
                // in the result exactly once.
                if (seenTypeNames.Add(localName) == false)
                    ambiguousTypeNames.Add(localName);
            }

            return ambiguousTypeNames;
        }

        public static void Install()
        {
            // The type check stops a repeated call from wrapping the wrapper, which would append
            // the type name twice.
            if (LocalizedClassInfoTypeConverter.ClassCaptionProvider is not TypeNameClassCaptionProvider)
                LocalizedClassInfoTypeConverter.ClassCaptionProvider = new TypeNameClassCaptionProvider(LocalizedClassInfoTypeConverter.ClassCaptionProvider);
        }
    }
}
