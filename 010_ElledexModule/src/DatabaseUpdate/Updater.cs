/*
 * Seeds security data after the XAF framework has updated the database schema. When the object
 * space can create ApplicationUser, it makes sure a set of named permission-policy roles exists,
 * an "Admin" user exists and is linked to the Administrators role, and a user named by
 * MiscellaneousExtensions.UserAll exists. Each role is looked up by Name and is only built, with
 * all its permissions, when no role of that name is found, so running the updater again leaves
 * existing roles and their permissions as they are. Everything is created in the updater's one
 * ObjectSpace and stored by the final CommitChanges; a newly created admin user is committed
 * earlier.
 */
using System;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.ExpressApp.Updating;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;
using Elledex.Extensions;
using Elledex.Module.BusinessObjects;
using Elledex.Module.BusinessObjects.MasterData;
using Task = Elledex.Module.BusinessObjects.Task;

namespace Elledex.Module.DatabaseUpdate
{
    // For more typical usage scenarios, be sure to check out https://docs.devexpress.com/eXpressAppFramework/DevExpress.ExpressApp.Updating.ModuleUpdater
    public class Updater : ModuleUpdater
    {
        /// <summary>
        /// Passes the object space and database version straight to ModuleUpdater; the ObjectSpace
        /// property used by every method below is that same instance.
        /// </summary>
        public Updater(IObjectSpace objectSpace, Version currentDBVersion) :
            base(objectSpace, currentDBVersion)
        {
        }
        /// <summary>
        /// Runs once the schema matches the persistent classes, so the user and role tables queried
        /// here exist.
        /// </summary>
        public override void UpdateDatabaseAfterUpdateSchema()
        {
            base.UpdateDatabaseAfterUpdateSchema();

            // If ApplicationUser is not a type this object space can instantiate, all seeding is
            // skipped and nothing is committed.
            if (ObjectSpace.CanInstantiate(typeof(ApplicationUser)))
            {
                // Roles are created first; when the admin user is new, the early CommitChanges in
                // that branch also persists these pending roles, because it commits everything in
                // the object space.
                CreateElledexRoles();

                // Looks up the user by exact UserName "Admin"; an existing user is reused, so a
                // rerun never creates a second one.
                ApplicationUser adminUser = ObjectSpace.FirstOrDefault<ApplicationUser>(u => u.UserName == "Admin");
                if (adminUser == null)
                {
                    // The new user is committed before its login info is added, because
                    // GetKeyValueAsString needs the stored key to link the UserLoginInfo to this
                    // user.
                    adminUser = ObjectSpace.CreateObject<ApplicationUser>();
                    adminUser.UserName = "Admin";
                    // Set a password if the standard authentication type is used
                    adminUser.SetPassword("");

                    // The UserLoginInfo object requires a user object.
                    // We can create the UserLoginInfo object only after the user object is committed.
                    ObjectSpace.CommitChanges();
                    ((ISecurityUserWithLoginInfo)adminUser).CreateUserLoginInfo(SecurityDefaults.PasswordAuthentication, ObjectSpace.GetKeyValueAsString(adminUser));
                }

                // Returns the role found by Name or a new one, the same lookup CreateElledexRoles
                // already ran.
                PermissionPolicyRole adminRole = GetOrCreateAdministratorsRole();

                // Runs on every update, whether the admin user was just created or found.
                adminUser.Roles.Add(adminRole);

                // Only UserName is set on a newly created user here; this method gives it no
                // roles, password or login info.
                var userAll = ObjectSpace.FirstOrDefault<ApplicationUser>(u => u.UserName == MiscellaneousExtensions.UserAll);
                if (userAll == null)
                {
                    userAll = ObjectSpace.CreateObject<ApplicationUser>();
                    userAll.UserName = MiscellaneousExtensions.UserAll;
                }

                ObjectSpace.CommitChanges(); //This line persists created object(s).
            }
        }
        /// <summary>
        /// Adds nothing to the base behavior before the schema update.
        /// </summary>
        public override void UpdateDatabaseBeforeUpdateSchema()
        {
            base.UpdateDatabaseBeforeUpdateSchema();
        }
        /// <summary>
        /// Builds the Administrators role first, then Default, Stammdatenbearbeiter and the
        /// template role. Each call checks for its own role by name and none commits, so new roles
        /// stay pending until the caller calls CommitChanges.
        /// </summary>
        private void CreateElledexRoles()
        {
            GetOrCreateAdministratorsRole();

            CreateDefaultElledexRole();
            CreateStammdatenbearbeiterRole();
            CreateVorlage_für_weiteren_Bereich_geschützter_Bereich_Role();
        }
        /// <summary>
        /// Matches on Name equal to "Administrators". A new role only gets IsAdministrative, which
        /// in XAF grants full access, so no single permissions are added to it.
        /// </summary>
        private PermissionPolicyRole GetOrCreateAdministratorsRole()
        {
            PermissionPolicyRole adminRole = ObjectSpace.FindObject<PermissionPolicyRole>(new BinaryOperator("Name", "Administrators"));

            if (adminRole == null) // Create the Administrators role and set its permissions
            {
                adminRole = ObjectSpace.CreateObject<PermissionPolicyRole>();
                adminRole.Name = "Administrators";
                adminRole.IsAdministrative = true;
            }
            return adminRole;
        }
        /// <summary>
        /// Skips an existing "Default" role entirely, so later changes to this method reach only
        /// databases where the role does not yet exist.
        /// </summary>
        private void CreateDefaultElledexRole()
        {
            string name = "Default";
            PermissionPolicyRole defaultRole = ObjectSpace.FindObject<PermissionPolicyRole>(new BinaryOperator("Name", name));
            if (defaultRole == null)
            {
                defaultRole = ObjectSpace.CreateObject<PermissionPolicyRole>();
                defaultRole.Name = name;

                // With AllowAllByDefault, anything not denied stays permitted; the Deny member,
                // object and navigation entries below are what narrow access for this role.
                defaultRole.PermissionPolicy = SecurityPermissionPolicy.AllowAllByDefault;
                // Several operations are passed as one semicolon-separated string, the format
                // AddTypePermission takes for more than one operation.
                defaultRole.AddTypePermission<ApplicationUser>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                // The lambda compares the record's Oid with the current user's id (cast to Guid),
                // so this deny and the next one apply only to the signed-in user's own record:
                // they cannot write ChangePasswordOnFirstLogon or StoredPassword on themselves.
                defaultRole.AddMemberPermissionFromLambda<ApplicationUser>(SecurityOperations.Write, "ChangePasswordOnFirstLogon", cm => cm.Oid == (Guid)CurrentUserIdOperator.CurrentUserId(), SecurityPermissionState.Deny);
                defaultRole.AddMemberPermissionFromLambda<ApplicationUser>(SecurityOperations.Write, "StoredPassword", cm => cm.Oid == (Guid)CurrentUserIdOperator.CurrentUserId(), SecurityPermissionState.Deny);

                // Write, Create and Delete on roles and on each kind of permission object let
                // holders of this role edit security settings.
                defaultRole.AddTypePermission<PermissionPolicyRole>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<PermissionPolicyTypePermissionObject>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<PermissionPolicyNavigationPermissionObject>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<PermissionPolicyActionPermissionObject>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<PermissionPolicyMemberPermissionsObject>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<PermissionPolicyObjectPermissionsObject>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);

                // Task gets Delete at type level, while Read and Write are given as an object
                // permission whose criterion matches Tasks whose Bereich is neither null nor
                // empty.
                defaultRole.AddTypePermission<Task>(SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddObjectPermission<Task>(SecurityOperations.Read + ";" + SecurityOperations.Write, "Not IsNullOrEmpty([Bereich])", SecurityPermissionState.Allow);


                // The same Write/Create/Delete set is granted on Index1 through Index6.
                defaultRole.AddTypePermission<Index1>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<Index2>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<Index3>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<Index4>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<Index5>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<Index6>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);

                // Branch and Category get the same Write/Create/Delete set.
                defaultRole.AddTypePermission<Branch>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);

                defaultRole.AddTypePermission<Category>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                // Contact follows the Task pattern: Delete at type level, Read and Write by the
                // Bereich criterion below.
                defaultRole.AddTypePermission<Contact>(SecurityOperations.Delete, SecurityPermissionState.Allow);

                defaultRole.AddObjectPermission<Contact>(SecurityOperations.Read + ";" + SecurityOperations.Write, "Not IsNullOrEmpty([Bereich])", SecurityPermissionState.Allow);

                // The same Write/Create/Delete set is granted on AdrField1 through AdrField8.
                defaultRole.AddTypePermission<AdrField1>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<AdrField2>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<AdrField3>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<AdrField4>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<AdrField5>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<AdrField6>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<AdrField7>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddTypePermission<AdrField8>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);

                // Write and Delete are allowed on TaskEntry as a type, then the object-level Deny
                // below removes them for entries whose CreatedBy.Oid is not the current user. For
                // example, an entry created by another user matches "Not IsCurrentUserId(...)" and
                // can't be changed or deleted.
                defaultRole.AddTypePermission<TaskEntry>(SecurityOperations.Write + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                defaultRole.AddObjectPermission<TaskEntry>(SecurityOperations.Write + ";" + SecurityOperations.Delete, "Not IsCurrentUserId([CreatedBy.Oid])", SecurityPermissionState.Deny);

                defaultRole.AddTypePermission<DevExpress.Persistent.BaseImpl.DashboardData>(SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);
                // Audit items, unlike the types above, also list Read explicitly.
                defaultRole.AddTypePermission<DevExpress.Persistent.BaseImpl.AuditDataItemPersistent>(SecurityOperations.Read + ";" + SecurityOperations.Write + ";" + SecurityOperations.Create + ";" + SecurityOperations.Delete, SecurityPermissionState.Allow);

                // Allowing the Default group and then denying listed child items keeps the group
                // visible while hiding those entries for this role.
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Default", SecurityPermissionState.Allow);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Default/Items/Dashboard", SecurityPermissionState.Deny);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Default/Items/Contact_ListView", SecurityPermissionState.Deny);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Default/Items/CategoryToContactLink_ListViewListView", SecurityPermissionState.Deny);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Default/Items/Task_ListView", SecurityPermissionState.Deny);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Default/Items/Wiedervorlage", SecurityPermissionState.Deny);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Default/Items/Absence_ListView", SecurityPermissionState.Deny);

                // Reports, Stammdaten and Config are allowed; only the MyDetails item under
                // Stammdaten/Users is denied.
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Reports", SecurityPermissionState.Allow);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Stammdaten", SecurityPermissionState.Allow);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Stammdaten/Items/Users/Items/MyDetails", SecurityPermissionState.Deny);
                defaultRole.AddNavigationPermission(@"Application/NavigationItems/Items/Config", SecurityPermissionState.Allow);

                // Grants the action with id "PermissionPolicyRoleCloneController.CloneObject", so
                // holders can run that clone action on roles.
                defaultRole.AddActionPermission("PermissionPolicyRoleCloneController.CloneObject");
			}
        }
        /// <summary>
        /// Skips an existing role named "Stammdatenbearbeiter"; its permissions are only set when
        /// it is first created.
        /// </summary>
        private void CreateStammdatenbearbeiterRole()
        {
            string name = "Stammdatenbearbeiter";
            PermissionPolicyRole stammdatenbearbeiterRole = ObjectSpace.FindObject<PermissionPolicyRole>(new BinaryOperator("Name", name));
            if (stammdatenbearbeiterRole == null)
            {
                stammdatenbearbeiterRole = ObjectSpace.CreateObject<PermissionPolicyRole>();
                stammdatenbearbeiterRole.Name = name;

                // Under DenyAllByDefault the role grants only what is listed below, and it lists
                // only navigation entries, so on its own it gives no data access.
                stammdatenbearbeiterRole.PermissionPolicy = SecurityPermissionPolicy.DenyAllByDefault;

                // The Stammdaten group is denied as a whole, then three of its items are allowed
                // one by one; only these entries are opened by this role.
                stammdatenbearbeiterRole.AddNavigationPermission(@"Application/NavigationItems/Items/Stammdaten", SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddNavigationPermission(@"Application/NavigationItems/Items/Stammdaten/Items/Users", SecurityPermissionState.Allow);
                stammdatenbearbeiterRole.AddNavigationPermission(@"Application/NavigationItems/Items/Stammdaten/Items/Branch", SecurityPermissionState.Allow);
                stammdatenbearbeiterRole.AddNavigationPermission(@"Application/NavigationItems/Items/Stammdaten/Items/UserPropertyInfo_ListView", SecurityPermissionState.Allow);
			}
        }

        /// <summary>
        /// Creates a template role under DenyAllByDefault that adds only Deny entries, so by itself
        /// it grants nothing. The local named stammdatenbearbeiterRole here holds the role named in
        /// the string below.
        /// </summary>
        private void CreateVorlage_für_weiteren_Bereich_geschützter_Bereich_Role()
        {
            string name = "Vorlage für weiteren Bereich (geschützter Bereich)";
            PermissionPolicyRole stammdatenbearbeiterRole = ObjectSpace.FindObject<PermissionPolicyRole>(new BinaryOperator("Name", name));
            if (stammdatenbearbeiterRole == null)
            {
                stammdatenbearbeiterRole = ObjectSpace.CreateObject<PermissionPolicyRole>();
                stammdatenbearbeiterRole.Name = name;

                stammdatenbearbeiterRole.PermissionPolicy = SecurityPermissionPolicy.DenyAllByDefault;

                // A Task is denied for Read and Write when its Bereich is null or its Branch.Name
                // equals 'geschützter Bereich'. For example, a Task with no Bereich is hidden
                // whatever its Branch, and one in that branch is hidden even if Bereich is set.
                stammdatenbearbeiterRole.AddObjectPermission<Task>(SecurityOperations.Read + ";" + SecurityOperations.Write, "[Bereich] Is Null Or [Branch.Name] = 'geschützter Bereich'", SecurityPermissionState.Deny);
                // Contacts are denied only by the branch name, with no check on Bereich.
                stammdatenbearbeiterRole.AddObjectPermission<Contact>(SecurityOperations.Read + ";" + SecurityOperations.Write, "[Branch.Name] = 'geschützter Bereich'", SecurityPermissionState.Deny);

                // Denies Read on Branch and on both user types, PermissionPolicyUser and
                // ApplicationUser.
                stammdatenbearbeiterRole.AddTypePermission<Branch>(SecurityOperations.Read, SecurityPermissionState.Deny);

                stammdatenbearbeiterRole.AddTypePermission<PermissionPolicyUser>(SecurityOperations.Read, SecurityPermissionState.Deny);

				stammdatenbearbeiterRole.AddTypePermission<ApplicationUser>(SecurityOperations.Read, SecurityPermissionState.Deny);
                // Read is denied on Index1 through Index6, the types the Default role may edit.
                stammdatenbearbeiterRole.AddTypePermission<Index1>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<Index2>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<Index3>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<Index4>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<Index5>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<Index6>(SecurityOperations.Read, SecurityPermissionState.Deny);

                // Read is also denied on AdrField1 through AdrField8.
                stammdatenbearbeiterRole.AddTypePermission<AdrField1>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<AdrField2>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<AdrField3>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<AdrField4>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<AdrField5>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<AdrField6>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<AdrField7>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<AdrField8>(SecurityOperations.Read, SecurityPermissionState.Deny);

                // The remaining master-data types, from Address to Subject, are likewise denied
                // for Read.
                stammdatenbearbeiterRole.AddTypePermission<Address>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<JobTitle>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<TitlePredicate>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<Title>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<TitleAcademic>(SecurityOperations.Read, SecurityPermissionState.Deny);
                stammdatenbearbeiterRole.AddTypePermission<Profession>(SecurityOperations.Read, SecurityPermissionState.Deny);

                stammdatenbearbeiterRole.AddTypePermission<Subject>(SecurityOperations.Read, SecurityPermissionState.Deny);
			}
        }

    }
}
