// Stand-in for DevExpress.Persistent.BaseImpl.PermissionPolicy (XPO users, roles and permission objects of the XAF security system): only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using DevExpress.ExpressApp.Security;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;

namespace DevExpress.Persistent.BaseImpl.PermissionPolicy
{
    /// <summary>A user of the security system; the password is kept as a salted hash (StoredPassword).</summary>
    [ImageName("BO_User")]
    [DefaultProperty(nameof(UserName))]
    public partial class PermissionPolicyUser : BaseObject, ISecurityUser, IAuthenticationStandardUser, ISecurityUserWithRoles, IPermissionPolicyUser
    {
        string userName = string.Empty;
        bool isActive = true;
        bool changePasswordOnFirstLogon;
        string storedPassword;

        public PermissionPolicyUser(Session session) : base(session) { }

        [Size(SizeAttribute.Unlimited)]
        public string UserName { get => userName; set => SetPropertyValue(nameof(UserName), ref userName, value); }

        public bool IsActive { get => isActive; set => SetPropertyValue(nameof(IsActive), ref isActive, value); }

        public bool ChangePasswordOnFirstLogon { get => changePasswordOnFirstLogon; set => SetPropertyValue(nameof(ChangePasswordOnFirstLogon), ref changePasswordOnFirstLogon, value); }

        [Browsable(false), Size(SizeAttribute.Unlimited), Persistent]
        public string StoredPassword { get => storedPassword; set => SetPropertyValue(nameof(StoredPassword), ref storedPassword, value); }

        [Association("PermissionPolicyRoles-PermissionPolicyUsers")]
        public XPCollection<PermissionPolicyRole> Roles => GetCollection<PermissionPolicyRole>(nameof(Roles));

        IEnumerable<IPermissionPolicyRole> IPermissionPolicyUser.Roles => Roles.Cast<IPermissionPolicyRole>();

        IList<ISecurityRole> ISecurityUserWithRoles.Roles => Roles.Cast<ISecurityRole>().ToList();

        public void SetPassword(string password)
        {
            StoredPassword = PasswordCryptographer.HashPassword(password ?? string.Empty);
        }

        public bool ComparePassword(string password)
        {
            return PasswordCryptographer.VerifyHashedPassword(StoredPassword, password ?? string.Empty);
        }

        public override string ToString() => UserName;
    }

    /// <summary>Common part of roles: name, administrative flag, default policy and the permission objects.</summary>
    public abstract partial class PermissionPolicyRoleBase : BaseObject
    {
        string name;
        bool isAdministrative;
        bool canEditModel;
        SecurityPermissionPolicy permissionPolicy = SecurityPermissionPolicy.DenyAllByDefault;

        protected PermissionPolicyRoleBase(Session session) : base(session) { }

        public string Name { get => name; set => SetPropertyValue(nameof(Name), ref name, value); }

        public bool IsAdministrative { get => isAdministrative; set => SetPropertyValue(nameof(IsAdministrative), ref isAdministrative, value); }

        public bool CanEditModel { get => canEditModel; set => SetPropertyValue(nameof(CanEditModel), ref canEditModel, value); }

        public SecurityPermissionPolicy PermissionPolicy { get => permissionPolicy; set => SetPropertyValue(nameof(PermissionPolicy), ref permissionPolicy, value); }

        [Association("PermissionPolicyRole-TypePermissions"), Aggregated]
        public XPCollection<PermissionPolicyTypePermissionObject> TypePermissions => GetCollection<PermissionPolicyTypePermissionObject>(nameof(TypePermissions));

        [Association("PermissionPolicyRole-NavigationPermissions"), Aggregated]
        public XPCollection<PermissionPolicyNavigationPermissionObject> NavigationPermissions => GetCollection<PermissionPolicyNavigationPermissionObject>(nameof(NavigationPermissions));

        [Association("PermissionPolicyRole-ActionPermissions"), Aggregated]
        public XPCollection<PermissionPolicyActionPermissionObject> ActionPermissions => GetCollection<PermissionPolicyActionPermissionObject>(nameof(ActionPermissions));

        public override string ToString() => Name;
    }

    /// <summary>A role of the security system.</summary>
    [ImageName("BO_Role")]
    [DefaultProperty(nameof(Name))]
    public partial class PermissionPolicyRole : PermissionPolicyRoleBase, IPermissionPolicyRole, ISecurityRole
    {
        public PermissionPolicyRole(Session session) : base(session) { }

        [Association("PermissionPolicyRoles-PermissionPolicyUsers")]
        public XPCollection<PermissionPolicyUser> Users => GetCollection<PermissionPolicyUser>(nameof(Users));
    }

    /// <summary>Operations allowed or denied on all objects of TargetType.</summary>
    public partial class PermissionPolicyTypePermissionObject : BaseObject
    {
        PermissionPolicyRoleBase role;
        Type targetType;
        SecurityPermissionState? readState, writeState, createState, deleteState, navigateState;

        public PermissionPolicyTypePermissionObject(Session session) : base(session) { }

        [Association("PermissionPolicyRole-TypePermissions")]
        public PermissionPolicyRoleBase Role { get => role; set => SetPropertyValue(nameof(Role), ref role, value); }

        [ValueConverter(typeof(DevExpress.ExpressApp.Utils.TypeToStringConverter)), Size(SizeAttribute.Unlimited)]
        public Type TargetType { get => targetType; set => SetPropertyValue(nameof(TargetType), ref targetType, value); }

        public SecurityPermissionState? ReadState { get => readState; set => SetPropertyValue(nameof(ReadState), ref readState, value); }
        public SecurityPermissionState? WriteState { get => writeState; set => SetPropertyValue(nameof(WriteState), ref writeState, value); }
        public SecurityPermissionState? CreateState { get => createState; set => SetPropertyValue(nameof(CreateState), ref createState, value); }
        public SecurityPermissionState? DeleteState { get => deleteState; set => SetPropertyValue(nameof(DeleteState), ref deleteState, value); }
        public SecurityPermissionState? NavigateState { get => navigateState; set => SetPropertyValue(nameof(NavigateState), ref navigateState, value); }

        [Association("TypePermission-MemberPermissions"), Aggregated]
        public XPCollection<PermissionPolicyMemberPermissionsObject> MemberPermissions => GetCollection<PermissionPolicyMemberPermissionsObject>(nameof(MemberPermissions));

        [Association("TypePermission-ObjectPermissions"), Aggregated]
        public XPCollection<PermissionPolicyObjectPermissionsObject> ObjectPermissions => GetCollection<PermissionPolicyObjectPermissionsObject>(nameof(ObjectPermissions));

        /// <summary>The state set for one of the SecurityOperations (null = not set).</summary>
        public SecurityPermissionState? GetState(string operation)
        {
            switch (operation)
            {
                case SecurityOperations.Read: return ReadState;
                case SecurityOperations.Write: return WriteState;
                case SecurityOperations.Create: return CreateState;
                case SecurityOperations.Delete: return DeleteState;
                case SecurityOperations.Navigate: return NavigateState;
                default: return null;
            }
        }

        public void SetState(string operation, SecurityPermissionState? state)
        {
            switch (operation)
            {
                case SecurityOperations.Read: ReadState = state; break;
                case SecurityOperations.Write: WriteState = state; break;
                case SecurityOperations.Create: CreateState = state; break;
                case SecurityOperations.Delete: DeleteState = state; break;
                case SecurityOperations.Navigate: NavigateState = state; break;
            }
        }
    }

    /// <summary>Read/write access to some members (';'-separated) of TargetType, optionally limited by Criteria.</summary>
    public partial class PermissionPolicyMemberPermissionsObject : BaseObject
    {
        PermissionPolicyTypePermissionObject typePermissionObject;
        string members;
        string criteria;
        SecurityPermissionState? readState, writeState;

        public PermissionPolicyMemberPermissionsObject(Session session) : base(session) { }

        [Association("TypePermission-MemberPermissions")]
        public PermissionPolicyTypePermissionObject TypePermissionObject { get => typePermissionObject; set => SetPropertyValue(nameof(TypePermissionObject), ref typePermissionObject, value); }

        [Size(SizeAttribute.Unlimited)]
        public string Members { get => members; set => SetPropertyValue(nameof(Members), ref members, value); }

        [Size(SizeAttribute.Unlimited)]
        public string Criteria { get => criteria; set => SetPropertyValue(nameof(Criteria), ref criteria, value); }

        public SecurityPermissionState? ReadState { get => readState; set => SetPropertyValue(nameof(ReadState), ref readState, value); }
        public SecurityPermissionState? WriteState { get => writeState; set => SetPropertyValue(nameof(WriteState), ref writeState, value); }
    }

    /// <summary>Access to the objects of TargetType that fit Criteria.</summary>
    public partial class PermissionPolicyObjectPermissionsObject : BaseObject
    {
        PermissionPolicyTypePermissionObject typePermissionObject;
        string criteria;
        SecurityPermissionState? readState, writeState, deleteState, navigateState;

        public PermissionPolicyObjectPermissionsObject(Session session) : base(session) { }

        [Association("TypePermission-ObjectPermissions")]
        public PermissionPolicyTypePermissionObject TypePermissionObject { get => typePermissionObject; set => SetPropertyValue(nameof(TypePermissionObject), ref typePermissionObject, value); }

        [Size(SizeAttribute.Unlimited)]
        public string Criteria { get => criteria; set => SetPropertyValue(nameof(Criteria), ref criteria, value); }

        public SecurityPermissionState? ReadState { get => readState; set => SetPropertyValue(nameof(ReadState), ref readState, value); }
        public SecurityPermissionState? WriteState { get => writeState; set => SetPropertyValue(nameof(WriteState), ref writeState, value); }
        public SecurityPermissionState? DeleteState { get => deleteState; set => SetPropertyValue(nameof(DeleteState), ref deleteState, value); }
        public SecurityPermissionState? NavigateState { get => navigateState; set => SetPropertyValue(nameof(NavigateState), ref navigateState, value); }
    }

    /// <summary>Access to one navigation item (by its model path).</summary>
    public partial class PermissionPolicyNavigationPermissionObject : BaseObject
    {
        PermissionPolicyRoleBase role;
        string itemPath;
        Type targetType;
        SecurityPermissionState? navigateState;

        public PermissionPolicyNavigationPermissionObject(Session session) : base(session) { }

        [Association("PermissionPolicyRole-NavigationPermissions")]
        public PermissionPolicyRoleBase Role { get => role; set => SetPropertyValue(nameof(Role), ref role, value); }

        [Size(SizeAttribute.Unlimited)]
        public string ItemPath { get => itemPath; set => SetPropertyValue(nameof(ItemPath), ref itemPath, value); }

        [ValueConverter(typeof(DevExpress.ExpressApp.Utils.TypeToStringConverter)), Size(SizeAttribute.Unlimited)]
        public Type TargetType { get => targetType; set => SetPropertyValue(nameof(TargetType), ref targetType, value); }

        public SecurityPermissionState? NavigateState { get => navigateState; set => SetPropertyValue(nameof(NavigateState), ref navigateState, value); }
    }

    /// <summary>Denies executing one action (by its id).</summary>
    public partial class PermissionPolicyActionPermissionObject : BaseObject
    {
        PermissionPolicyRoleBase role;
        string actionId;

        public PermissionPolicyActionPermissionObject(Session session) : base(session) { }

        [Association("PermissionPolicyRole-ActionPermissions")]
        public PermissionPolicyRoleBase Role { get => role; set => SetPropertyValue(nameof(Role), ref role, value); }

        public string ActionId { get => actionId; set => SetPropertyValue(nameof(ActionId), ref actionId, value); }
    }

    /// <summary>Helpers that add permission objects to a role (operations are ';'-separated SecurityOperations).</summary>
    public static partial class PermissionPolicyRoleExtensions
    {
        static IEnumerable<string> SplitOperations(string operations)
        {
            return (operations ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>The role's type permission for the type, created when missing.</summary>
        public static PermissionPolicyTypePermissionObject FindOrCreateTypePermission(this PermissionPolicyRoleBase role, Type targetType)
        {
            var existing = role.TypePermissions.FirstOrDefault(p => p.TargetType == targetType);
            if (existing != null) return existing;
            var created = new PermissionPolicyTypePermissionObject(role.Session) { TargetType = targetType, Role = role };
            role.TypePermissions.Add(created);
            return created;
        }

        public static PermissionPolicyTypePermissionObject AddTypePermission(this PermissionPolicyRoleBase role, Type targetType, string operations, SecurityPermissionState? state)
        {
            var permission = role.FindOrCreateTypePermission(targetType);
            foreach (var op in SplitOperations(operations)) permission.SetState(op, state);
            return permission;
        }

        public static PermissionPolicyTypePermissionObject AddTypePermission<TObject>(this PermissionPolicyRoleBase role, string operations, SecurityPermissionState? state)
            => role.AddTypePermission(typeof(TObject), operations, state);

        /// <summary>
        /// In this stub, only a type permission for TObject itself is added, through
        /// AddTypePermission, so later calls still find that single entry. XAF's
        /// AddTypePermissionsRecursively also adds the same operations for each persistent type
        /// descending from TObject, so a role set up here grants nothing on subclasses that are not
        /// named separately.
        /// </summary>
        public static PermissionPolicyTypePermissionObject AddTypePermissionsRecursively<TObject>(this PermissionPolicyRoleBase role, string operations, SecurityPermissionState? state)
            => role.AddTypePermission(typeof(TObject), operations, state);

        public static PermissionPolicyObjectPermissionsObject AddObjectPermission(this PermissionPolicyRoleBase role, Type targetType, string operations, string criteria, SecurityPermissionState? state)
        {
            var typePermission = role.FindOrCreateTypePermission(targetType);
            var permission = new PermissionPolicyObjectPermissionsObject(role.Session) { Criteria = criteria, TypePermissionObject = typePermission };
            foreach (var op in SplitOperations(operations))
            {
                switch (op)
                {
                    case SecurityOperations.Read: permission.ReadState = state; break;
                    case SecurityOperations.Write: permission.WriteState = state; break;
                    case SecurityOperations.Delete: permission.DeleteState = state; break;
                    case SecurityOperations.Navigate: permission.NavigateState = state; break;
                }
            }
            typePermission.ObjectPermissions.Add(permission);
            return permission;
        }

        public static PermissionPolicyObjectPermissionsObject AddObjectPermission<TObject>(this PermissionPolicyRoleBase role, string operations, string criteria, SecurityPermissionState? state)
            => role.AddObjectPermission(typeof(TObject), operations, criteria, state);

        public static PermissionPolicyMemberPermissionsObject AddMemberPermission(this PermissionPolicyRoleBase role, Type targetType, string operations, string members, string criteria, SecurityPermissionState? state)
        {
            var typePermission = role.FindOrCreateTypePermission(targetType);
            var permission = new PermissionPolicyMemberPermissionsObject(role.Session) { Members = members, Criteria = criteria, TypePermissionObject = typePermission };
            foreach (var op in SplitOperations(operations))
            {
                if (op == SecurityOperations.Read) permission.ReadState = state;
                else if (op == SecurityOperations.Write) permission.WriteState = state;
            }
            typePermission.MemberPermissions.Add(permission);
            return permission;
        }

        public static PermissionPolicyMemberPermissionsObject AddMemberPermission<TObject>(this PermissionPolicyRoleBase role, string operations, string members, string criteria, SecurityPermissionState? state)
            => role.AddMemberPermission(typeof(TObject), operations, members, criteria, state);

        /// <summary>Member permission whose criteria is given as a lambda (stored as its criteria text).</summary>
        public static PermissionPolicyMemberPermissionsObject AddMemberPermissionFromLambda<TObject>(this PermissionPolicyRoleBase role, string operations, string members, Expression<Func<TObject, bool>> criteria, SecurityPermissionState? state)
        {
            // Left out by the stand-in: convert the lambda with CriteriaOperator.FromLambda to the XPO criteria language.
            string text = criteria?.Body.ToString();
            return role.AddMemberPermission(typeof(TObject), operations, members, text, state);
        }

        public static PermissionPolicyNavigationPermissionObject AddNavigationPermission(this PermissionPolicyRoleBase role, string itemPath, SecurityPermissionState? state)
        {
            var permission = new PermissionPolicyNavigationPermissionObject(role.Session) { ItemPath = itemPath, NavigateState = state, Role = role };
            role.NavigationPermissions.Add(permission);
            return permission;
        }

        public static PermissionPolicyActionPermissionObject AddActionPermission(this PermissionPolicyRoleBase role, string actionId)
        {
            var permission = new PermissionPolicyActionPermissionObject(role.Session) { ActionId = actionId, Role = role };
            role.ActionPermissions.Add(permission);
            return permission;
        }
    }
}
