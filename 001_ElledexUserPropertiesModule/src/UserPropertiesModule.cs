/*
 * Registers the user-property feature and turns stored UserPropertyInfo rows into real members of
 * the application's types. Once a connection string has been supplied through SetConnectionString,
 * CustomizeTypesInfo opens its own object space on that database, groups the rows by target type
 * and creates one member per row, plus a mirror collection on the target class for relation rows.
 * The two static flags are shared state: one widens which rows become members, the other reports
 * that the stored schema needs correcting. LocalizedClassInfoExTypeConverter adds common value
 * types to the class picker so a data type can be chosen from the same list, and Setup installs
 * the caption wrapper when application setup completes.
 */
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Editors;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl;
using DevExpress.Persistent.Validation;
using DevExpress.Xpo;
using DevExpress.Xpo.DB.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using static CompuMaster.PGK.Extensions.ObjectExtensions;
using static CompuMaster.PGK.Extensions.StringExtensions;
namespace Elledex.UserProperties.Module
{
    /// <summary>
    /// Offers ten value types ahead of the classes from the base converter, each captioned in
    /// German with the CLR name in parentheses, and maps those captions back to types.
    /// </summary>
    public class LocalizedClassInfoExTypeConverter : LocalizedClassInfoTypeConverter
    {
        private static readonly (Type Type, string DisplayName)[] extraTypeCaptions = new (Type, string)[] {
            (typeof(string), "Text"),
            (typeof(bool), "Ja/Nein"),
            (typeof(DateTime), "Datum/Uhrzeit"),
            (typeof(int), "Ganzzahl"),
            (typeof(decimal), "Dezimalzahl"),
            (typeof(double), "Gleitkommazahl"),
            (typeof(long), "Große Ganzzahl"),
            (typeof(Guid), "GUID"),
            (typeof(TimeSpan), "Zeitspanne"),
            (typeof(byte[]), "Binärdaten")
            };

        /// <summary>
        /// Example: "System.Int32" matches typeof(int) and yields "Ganzzahl (Int32)"; any name
        /// missing from the table, null included, falls through to the base captions.
        /// </summary>
        protected override string GetClassCaption(string fullName)
        {
            foreach (var (type, caption) in extraTypeCaptions)
            {
                if (type.FullName == fullName)
                {
                    return caption + " (" + type.Name + ")";
                }
            }

            return base.GetClassCaption(fullName);
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
        {
            ArrayList collection = new ArrayList();
            // The extra types are added first so they head the list, before the classes the base
            // converter supplies.
            collection.AddRange(extraTypeCaptions.Select(x => x.Type).ToArray());
            collection.AddRange(base.GetStandardValues(context));
            collection.Remove(null);

            return new StandardValuesCollection(collection);
        }

        public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value)
        {
            if (value is string stringValue)
            {
                // The string is compared with the decorated caption, so it must read exactly like
                // "Text (String)"; without a match FirstOrDefault yields a default tuple whose
                // Type is null, which sends the value on to the base converter.
                var extra = extraTypeCaptions.FirstOrDefault(x => GetClassCaption(x.Type.FullName) == stringValue);
                if (extra.Type != null)
                    return extra.Type;
            }

            return base.ConvertFrom(context, culture, value);
        }
    }

    public sealed class UserPropertiesModule : ModuleBase
    {
        public UserPropertiesModule()
        {
            RequiredModuleTypes.Add(typeof(SystemModule));
            RequiredModuleTypes.Add(typeof(DevExpress.ExpressApp.Validation.ValidationModule));
        }

        /// <summary>
        /// When false, only rows with IsPublished set become members; it is read in
        /// CustomizeTypesInfo, so it has to be set before types are customized.
        /// </summary>
        public static bool IncludeNonPublishedUserProperties = false;
        /// <summary>
        /// Set when the UserPropertyInfo table cannot be instantiated or a schema-correction
        /// exception occurs; no code in this module resets it.
        /// </summary>
        public static bool IsSchemaCorrectionNeeded = false;

        protected override IEnumerable<Type> GetRegularTypes()
        {
            return [];
        }
        protected override IEnumerable<Type> GetDeclaredExportedTypes()
        {
            // UserPropertyInfo is the only type exported, so its rows are the ones this module
            // lets users create and store.
            return new Type[] { typeof(UserPropertyInfo) };
        }
        protected override IEnumerable<Type> GetDeclaredControllerTypes()
        {
            return [];
        }
        public override IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB)
        {
            return ModuleUpdater.EmptyModuleUpdaters;
        }

        public override void Setup(XafApplication application)
        {
            base.Setup(application);

            // Deferring Install to SetupComplete makes the wrapper enclose whichever caption
            // provider is current at that point.
            application.SetupComplete += (_, _) =>
            {
                TypeNameClassCaptionProvider.Install();
            };
        }

        public override void CustomizeTypesInfo(ITypesInfo typesInfo)
        {
            base.CustomizeTypesInfo(typesInfo);
            CalculatedPersistentAliasHelper.CustomizeTypesInfo(typesInfo);

            // Unless SetConnectionString was called first, this method adds no members, so that
            // call must come before the framework customizes type info.
            if (connectionString != null)
            {
                using (XPObjectSpaceProvider optionalPrivateDbProvider = new XPObjectSpaceProvider(connectionString.ToUnsecureString(), null))
                {
                    using (var privateDbOS = optionalPrivateDbProvider.CreateObjectSpace())
                    {
                        try
                        {
                            // Returning here still disposes the object space and the provider
                            // through the using blocks.
                            if (privateDbOS.CanInstantiate(typeof(UserPropertyInfo)) == false)
                            {
                                //the module need to be re-deployed to the client; setting the flag will silently re-deploy the real need for the missing database objects
                                IsSchemaCorrectionNeeded = true;
                                return;
                            }

                            // Rows are grouped by their stored target type; a group whose type
                            // typesInfo does not know is skipped by the null check below.
                            var extraobjPropertiesPerType = from ucotype in privateDbOS.GetObjects<UserPropertyInfo>()
                                                            group ucotype by ucotype.ObjectType;
                            foreach (IGrouping<Type, UserPropertyInfo> grp in extraobjPropertiesPerType)
                            {
                                DevExpress.ExpressApp.DC.TypeInfo appTypeInfo = (DevExpress.ExpressApp.DC.TypeInfo)typesInfo.FindTypeInfo(grp.Key);
                                if (appTypeInfo != null)
                                {
                                    UserPropertyInfo[] newProperties;
                                    if (IncludeNonPublishedUserProperties)
                                        newProperties = [.. grp];
                                    else
                                        newProperties = [.. grp.Where(x => x.IsPublished)];
                                    foreach (UserPropertyInfo userPropertyInfo in newProperties)
                                    {
                                        Type propertyType;
                                        // DateTime becomes DateTime? so the member can hold no
                                        // value; a class type becomes a single reference for 1:n
                                        // or no relation and an XPCollection of that type for n:n;
                                        // any other type is used as stored.
                                        if (userPropertyInfo.Type == typeof(DateTime))
                                            propertyType = typeof(DateTime?);
                                        else if (userPropertyInfo.Type is not null && userPropertyInfo.Type.IsClass)
                                            propertyType = userPropertyInfo.RelationType switch
                                            {
                                                RelationType.OneToMany => userPropertyInfo.Type,
                                                RelationType.ManyToMany => typeof(XPCollection<>).MakeGenericType(userPropertyInfo.Type),
                                                _ => userPropertyInfo.Type,
                                            };
                                        else
                                            propertyType = userPropertyInfo.Type;

                                        IMemberInfo newMemberInfo = appTypeInfo.CreateMember(userPropertyInfo.Name, propertyType, userPropertyInfo.Expression.IfEmptyOrWhiteSpace(null));
                                        if (userPropertyInfo.Caption.IsNotEmptyOrWhiteSpace())
                                        {
                                            newMemberInfo.AddAttribute(new XafDisplayNameAttribute(userPropertyInfo.Caption));
                                        }
                                        if (userPropertyInfo.Type == typeof(string))
                                        {
                                            var propertySize = userPropertyInfo.Size;
                                            // A length of 0 falls back to 100 characters, the same
                                            // default the Type setter of UserPropertyInfo applies
                                            // when a row switches to string.
                                            if (propertySize == 0) { propertySize = 100; }
                                            newMemberInfo.AddAttribute(new SizeAttribute(propertySize));
                                            if (userPropertyInfo.PredefinedValues.IsNotEmptyOrWhiteSpace())
                                            {
                                                newMemberInfo.AddAttribute(new DevExpress.ExpressApp.Model.ModelDefaultAttribute("PredefinedValues", userPropertyInfo.PredefinedValues));
                                            }
                                        }
                                        // Each added member goes into a tabbed "UserProperties"
                                        // layout group of detail views and is hidden from list
                                        // views.
                                        newMemberInfo.AddAttribute(new DetailViewLayoutAttribute("UserProperties", LayoutGroupType.TabbedGroup, 100));
                                        newMemberInfo.AddAttribute(new DevExpress.Persistent.Base.VisibleInListViewAttribute(false));
                                        // For relation rows the target class gets a mirror
                                        // collection, named after the property with
                                        // EnsureEndsWith("Items") applied and typed as an
                                        // XPCollection of the owning class.
                                        if (userPropertyInfo.RelationType.EqualsAny(RelationType.OneToMany, RelationType.ManyToMany) && userPropertyInfo.Type.IsClass)
                                        {
                                            DevExpress.ExpressApp.DC.TypeInfo appTypeInfo2 = (DevExpress.ExpressApp.DC.TypeInfo)typesInfo.FindTypeInfo(userPropertyInfo.Type);
                                            var newMemberInfo2 = appTypeInfo2.CreateMember(userPropertyInfo.Name.EnsureEndsWith("Items"), typeof(XPCollection<>).MakeGenericType(appTypeInfo.Type));
                                            // Both ends get an association with this same name,
                                            // each pointing at the other's type, which is how XPO
                                            // pairs the reference or collection on one side with
                                            // the collection on the other.
                                            var itemName = userPropertyInfo.Name + "_" + appTypeInfo.Type.Name.EnsureEndsWith("s");
                                            newMemberInfo2.AddAttribute(new DetailViewLayoutAttribute("UserProperties", LayoutGroupType.TabbedGroup, 100));
                                            newMemberInfo2.AddAttribute(new AssociationAttribute(itemName, appTypeInfo.Type), true);
                                            newMemberInfo.AddAttribute(new AssociationAttribute(itemName, appTypeInfo2.Type), true);
                                        }
                                    }
                                }
                            }
                        }
                        catch (SchemaCorrectionNeededException ex)
                        {
                            //the module need to be re-deployed to the client; setting the flag will silently re-deploy the real need for the missing database objects
                            IsSchemaCorrectionNeeded = true;
                            // Members created before the exception stay registered; the error is
                            // only logged, and customization goes on without rethrowing.
                            Tracing.LogError(Guid.Empty, ex);
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Null until SetConnectionString runs; only CustomizeTypesInfo reads it.
        /// </summary>
        static System.Security.SecureString? connectionString = null;

        /// <summary>
        /// Global Connection string override
        /// </summary>
        /// <param name="conn"></param>
        public static void SetConnectionString(SecureString conn)
        {
            connectionString = conn;
        }
    }
}
