// Stand-in for the XAF security module (DevExpress.ExpressApp.Security, .Security.Authentication): only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Base;
using DevExpress.Persistent.BaseImpl.PermissionPolicy;

namespace DevExpress.ExpressApp.Security
{
    /// <summary>Names of the operations permissions are given for.</summary>
    public static partial class SecurityOperations
    {
        public const string Read = "Read";
        public const string Write = "Write";
        public const string Create = "Create";
        public const string Delete = "Delete";
        public const string Navigate = "Navigate";
        public const string ReadWriteAccess = Read + ";" + Write;
        public const string CRUDAccess = Create + ";" + Read + ";" + Write + ";" + Delete;
        public const string FullAccess = CRUDAccess + ";" + Navigate;
        public const string FullObjectAccess = Read + ";" + Write + ";" + Delete + ";" + Navigate;
    }

    /// <summary>Well-known login provider names.</summary>
    public static partial class SecurityDefaults
    {
        public const string PasswordAuthentication = "Password";
        public const string WindowsAuthentication = "Windows";
        public const string DefaultClaimsIssuer = "XAF";
    }

    public enum PermissionsReloadMode
    {
        NoCache,
        CacheOnFirstAccess,
    }

    public enum ReferenceWithoutAssociationPermissionsMode
    {
        AllowWithFullAccess,
        AllowWithReadAccess,
        UsePermissions,
    }

    // ---------------------------------------------------------------- user / role contracts

    public partial interface ISecurityUser
    {
        string UserName { get; }
        bool IsActive { get; }
    }

    public partial interface ISecurityRole
    {
        string Name { get; }
    }

    public partial interface ISecurityUserWithRoles
    {
        IList<ISecurityRole> Roles { get; }
    }

    public partial interface IAuthenticationStandardUser
    {
        bool ChangePasswordOnFirstLogon { get; set; }
        void SetPassword(string password);
        bool ComparePassword(string password);
    }

    /// <summary>One login (provider name + key at that provider) of a user.</summary>
    public partial interface ISecurityUserLoginInfo
    {
        string LoginProviderName { get; }
        string ProviderUserKey { get; }
        object User { get; }
    }

    public partial interface ISecurityUserWithLoginInfo : ISecurityUser
    {
        ISecurityUserLoginInfo CreateUserLoginInfo(string loginProviderName, string providerUserKey);
    }

    public partial interface IOAuthSecurityUser : ISecurityUser
    {
        IEnumerable<ISecurityUserLoginInfo> UserLogins { get; }
    }

    public partial interface ISecurityUserLockout : ISecurityUser
    {
        int AccessFailedCount { get; set; }
        DateTime LockoutEnd { get; set; }
    }

    /// <summary>Model extension of navigation items: the item's path used by navigation permissions.</summary>
    public partial interface IModelNavigationItemPath : IModelNode
    {
        string ItemPath { get; }
    }

    // ---------------------------------------------------------------- requests and strategy

    /// <summary>"May the current user do Operation on TargetType (TargetObject, MemberName)?"</summary>
    public partial class PermissionRequest
    {
        public PermissionRequest(IObjectSpace objectSpace, Type objectType, string operation, object targetObject = null, string memberName = null)
        {
            ObjectSpace = objectSpace;
            ObjectType = objectType;
            Operation = operation;
            TargetObject = targetObject;
            MemberName = memberName;
        }

        public IObjectSpace ObjectSpace { get; }
        public Type ObjectType { get; }
        public string Operation { get; }
        public object TargetObject { get; }
        public string MemberName { get; }
    }

    public partial class CustomizeRequestProcessorsEventArgs : EventArgs
    {
        public CustomizeRequestProcessorsEventArgs(IDictionary<Type, object> processors) { Processors = processors; }
        public IDictionary<Type, object> Processors { get; }
    }

    /// <summary>Role-based security: answers permission requests from the logged-on user's PermissionPolicy roles.</summary>
    public partial class SecurityStrategy
    {
        /// <summary>
        /// Nothing in this stub reads this mode, so reference properties without an association get
        /// no special treatment in IsGranted. In XAF, this mode does change how such properties are
        /// checked.
        /// </summary>
        public static ReferenceWithoutAssociationPermissionsMode AutoAssociationReferencePropertyMode { get; set; } = ReferenceWithoutAssociationPermissionsMode.UsePermissions;

        public SecurityStrategy() { }

        public SecurityStrategy(Type userType, AuthenticationBase authentication)
        {
            UserType = userType;
            Authentication = authentication;
        }

        public Type UserType { get; set; }
        public Type RoleType { get; set; } = typeof(PermissionPolicyRole);
        public AuthenticationBase Authentication { get; set; }
        /// <summary>
        /// No code here reads this mode. IsGranted walks the user's roles again on every call, so
        /// CacheOnFirstAccess caches nothing, unlike XAF, where it keeps the permissions after the
        /// first access.
        /// </summary>
        public PermissionsReloadMode PermissionsReloadMode { get; set; } = PermissionsReloadMode.CacheOnFirstAccess;
        /// <summary>
        /// Nothing reads this flag. CanNavigate checks item paths only, so navigation permissions
        /// given for types have no effect in this stub.
        /// </summary>
        public bool SupportNavigationPermissionsForTypes { get; set; } = true;

        /// <summary>The logged-on user (null before logon).</summary>
        public object User { get; protected set; }
        public object UserId => (User as PermissionPolicyUser)?.Oid;
        public string UserName => (User as ISecurityUser)?.UserName;
        public bool IsAuthenticated => User != null;

        public event EventHandler<CustomizeRequestProcessorsEventArgs> CustomizeRequestProcessors;
        public event EventHandler LoggedOn;
        public event EventHandler LoggedOff;

        /// <summary>Authenticates through Authentication and remembers the user.</summary>
        public virtual void Logon(IObjectSpace objectSpace)
        {
            if (Authentication == null) throw new InvalidOperationException("No authentication is set.");
            var user = Authentication.Authenticate(objectSpace);
            Logon(user);
        }

        public virtual void Logon(object user)
        {
            if (user is UserResultBase result) user = result.User;
            if (user == null) throw new AuthenticationException(string.Empty, "Logon failed.");
            if (user is ISecurityUser su && !su.IsActive) throw new AuthenticationException(su.UserName, "The user is not active.");
            User = user;
            if (DevExpress.Data.Filtering.CriteriaOperator.GetCustomFunction(CurrentUserIdOperator.OperatorName) == null)
                DevExpress.Data.Filtering.CriteriaOperator.RegisterCustomFunction(new CurrentUserIdOperator());
            // Handlers receive an empty dictionary, and it is dropped right after the event.
            // Processors they add therefore never answer a PermissionRequest here, unlike XAF,
            // where the added processors take part in IsGranted.
            var processors = new Dictionary<Type, object>();
            CustomizeRequestProcessors?.Invoke(this, new CustomizeRequestProcessorsEventArgs(processors));
            LoggedOn?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Logoff()
        {
            User = null;
            LoggedOff?.Invoke(this, EventArgs.Empty);
        }

        IEnumerable<PermissionPolicyRoleBase> Roles => (User as PermissionPolicyUser)?.Roles.Cast<PermissionPolicyRoleBase>() ?? Enumerable.Empty<PermissionPolicyRoleBase>();

        bool IsAdministrator => Roles.Any(r => r.IsAdministrative);

        /// <summary>Type-level decision of one role (null = the role says nothing).</summary>
        static SecurityPermissionState? RoleState(PermissionPolicyRoleBase role, Type type, string operation, string memberName, object targetObject)
        {
            // The most derived type permission wins.
            var typePermission = role.TypePermissions
                .Where(p => p.TargetType != null && p.TargetType.IsAssignableFrom(type))
                .OrderByDescending(p => Depth(p.TargetType))
                .FirstOrDefault();
            if (typePermission == null) return null;
            if (!string.IsNullOrEmpty(memberName))
            {
                foreach (var mp in typePermission.MemberPermissions)
                {
                    var members = (mp.Members ?? string.Empty).Split(';').Select(m => m.Trim());
                    if (!members.Contains(memberName)) continue;
                    var s = operation == SecurityOperations.Read ? mp.ReadState : operation == SecurityOperations.Write ? mp.WriteState : null;
                    if (s.HasValue && (string.IsNullOrEmpty(mp.Criteria) || Fits(mp.Criteria, targetObject))) return s;
                }
            }
            // An object permission whose criteria the target object fits decides before the type permission.
            if (targetObject != null)
                foreach (var op in typePermission.ObjectPermissions)
                {
                    var s = operation == SecurityOperations.Read ? op.ReadState : operation == SecurityOperations.Write ? op.WriteState
                        : operation == SecurityOperations.Delete ? op.DeleteState : operation == SecurityOperations.Navigate ? op.NavigateState : null;
                    if (s.HasValue && Fits(op.Criteria, targetObject)) return s;
                }
            return typePermission.GetState(operation);
        }

        /// <summary>True when the object fits the criteria (empty criteria fit every object); unparsable criteria fit none.</summary>
        static bool Fits(string criteria, object targetObject)
        {
            if (string.IsNullOrWhiteSpace(criteria)) return true;
            if (targetObject == null) return false;
            try
            {
                return DevExpress.Data.Filtering.CriteriaEvaluator.IsTrue(DevExpress.Data.Filtering.CriteriaEvaluator.Evaluate(DevExpress.Data.Filtering.CriteriaOperator.Parse(criteria), targetObject));
            }
            catch (Exception)
            {
                return false;
            }
        }

        static int Depth(Type t)
        {
            int d = 0;
            for (; t != null; t = t.BaseType) d++;
            return d;
        }

        public virtual bool IsGranted(PermissionRequest request)
        {
            if (request == null) return false;
            if (User == null) return false;
            if (IsAdministrator) return true;
            bool anyAllow = false;
            foreach (var role in Roles)
            {
                var state = RoleState(role, request.ObjectType ?? request.TargetObject?.GetType() ?? typeof(object), request.Operation, request.MemberName, request.TargetObject);
                if (state == SecurityPermissionState.Deny) return false;
                if (state == SecurityPermissionState.Allow) anyAllow = true;
                else if (state == null && role.PermissionPolicy == SecurityPermissionPolicy.AllowAllByDefault) anyAllow = true;
                else if (state == null && role.PermissionPolicy == SecurityPermissionPolicy.ReadOnlyAllByDefault && (request.Operation == SecurityOperations.Read || request.Operation == SecurityOperations.Navigate)) anyAllow = true;
            }
            return anyAllow;
        }

        public bool CanRead(IObjectSpace objectSpace, Type type) => IsGranted(new PermissionRequest(objectSpace, type, SecurityOperations.Read));
        public bool CanWrite(IObjectSpace objectSpace, Type type) => IsGranted(new PermissionRequest(objectSpace, type, SecurityOperations.Write));
        public bool CanCreate(IObjectSpace objectSpace, Type type) => IsGranted(new PermissionRequest(objectSpace, type, SecurityOperations.Create));
        public bool CanDelete(IObjectSpace objectSpace, Type type) => IsGranted(new PermissionRequest(objectSpace, type, SecurityOperations.Delete));

        public bool CanRead<T>(IObjectSpace objectSpace) => CanRead(objectSpace, typeof(T));
        public bool CanWrite<T>(IObjectSpace objectSpace) => CanWrite(objectSpace, typeof(T));
        public bool CanCreate<T>(IObjectSpace objectSpace) => CanCreate(objectSpace, typeof(T));
        public bool CanDelete<T>(IObjectSpace objectSpace) => CanDelete(objectSpace, typeof(T));

        public bool CanWrite(IObjectSpace objectSpace, object targetObject, string memberName)
        {
            if (targetObject == null) return false;
            return IsGranted(new PermissionRequest(objectSpace, targetObject.GetType(), SecurityOperations.Write, targetObject, memberName));
        }

        public bool CanRead(IObjectSpace objectSpace, object targetObject, string memberName)
        {
            if (targetObject == null) return false;
            return IsGranted(new PermissionRequest(objectSpace, targetObject.GetType(), SecurityOperations.Read, targetObject, memberName));
        }

        /// <summary>Navigation permission of a navigation item path ("Application/NavigationItems/Items/...").</summary>
        public virtual bool CanNavigate(string itemPath)
        {
            if (User == null) return false;
            if (IsAdministrator) return true;
            bool anyAllow = false;
            foreach (var role in Roles)
            {
                // The longest matching path (the item itself or its nearest parent) decides.
                var permission = role.NavigationPermissions
                    .Where(p => !string.IsNullOrEmpty(p.ItemPath) && (itemPath == p.ItemPath || (itemPath ?? string.Empty).StartsWith(p.ItemPath + "/", StringComparison.Ordinal)))
                    .OrderByDescending(p => p.ItemPath.Length)
                    .FirstOrDefault();
                var state = permission?.NavigateState;
                if (state == SecurityPermissionState.Deny) return false;
                if (state == SecurityPermissionState.Allow || (state == null && role.PermissionPolicy != SecurityPermissionPolicy.DenyAllByDefault)) anyAllow = true;
            }
            return anyAllow;
        }
    }

    /// <summary>SecurityStrategy with users and roles (the usual XAF setup).</summary>
    public partial class SecurityStrategyComplex : SecurityStrategy
    {
        public SecurityStrategyComplex() { }

        public SecurityStrategyComplex(Type userType, Type roleType, AuthenticationBase authentication) : base(userType, authentication)
        {
            RoleType = roleType;
        }
    }

    public static partial class SecurityExtensions
    {
        /// <summary>The application's security as SecurityStrategy (null when another or no security is used).</summary>
        public static SecurityStrategy GetSecurityStrategy(this XafApplication application)
        {
            return application?.Security as SecurityStrategy;
        }
    }

    /// <summary>Function operator CurrentUserId() of criteria: the Oid of the logged-on user.</summary>
    public partial class CurrentUserIdOperator : DevExpress.Data.Filtering.ICustomFunctionOperator
    {
        public const string OperatorName = "CurrentUserId";

        public string Name => OperatorName;

        public static object CurrentUserId()
        {
            return SecuritySystem.CurrentUserId;
        }

        public object Evaluate(params object[] operands) => CurrentUserId();

        public Type ResultType(params Type[] operands) => typeof(object);
    }

    // ---------------------------------------------------------------- authentication

    public partial class AuthenticationException : Exception
    {
        public AuthenticationException(string userName, string message) : base(message) { UserName = userName; }
        public string UserName { get; }
    }

    /// <summary>Base of the authentications: produce the user object for a logon.</summary>
    public abstract partial class AuthenticationBase
    {
        public abstract object Authenticate(IObjectSpace objectSpace);
        public virtual object LogonParameters => null;
        public virtual Type UserType { get; set; }
        public virtual void ClearSecuredLogonParameters() { }
    }

    /// <summary>Logon parameters of the standard (user name + password) authentication.</summary>
    public partial class AuthenticationStandardLogonParameters : INotifyPropertyChanged
    {
        string userName;
        string password;

        public AuthenticationStandardLogonParameters() { }
        public AuthenticationStandardLogonParameters(string userName, string password) { this.userName = userName; this.password = password; }

        public string UserName
        {
            get => userName;
            set { userName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UserName))); }
        }

        [PasswordPropertyText(true)]
        public string Password
        {
            get => password;
            set { password = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Password))); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>User name + password authentication against the users' stored password hashes.</summary>
    public partial class AuthenticationStandard : AuthenticationBase
    {
        AuthenticationStandardLogonParameters logonParameters = new AuthenticationStandardLogonParameters();

        public AuthenticationStandard() { }

        public AuthenticationStandard(Type userType, Type logonParametersType)
        {
            UserType = userType;
            LogonParametersType = logonParametersType;
        }

        public Type LogonParametersType { get; set; } = typeof(AuthenticationStandardLogonParameters);

        public override object LogonParameters => logonParameters;

        public void SetLogonParameters(AuthenticationStandardLogonParameters parameters) => logonParameters = parameters ?? new AuthenticationStandardLogonParameters();

        public override void ClearSecuredLogonParameters()
        {
            logonParameters.Password = string.Empty;
        }

        public override object Authenticate(IObjectSpace objectSpace)
        {
            var userName = logonParameters.UserName;
            if (string.IsNullOrEmpty(userName)) throw new ArgumentException("The user name must not be empty.");
            var user = UserManager.FindUserByNameCore(objectSpace, UserType ?? typeof(PermissionPolicyUser), userName);
            if (user is not IAuthenticationStandardUser standardUser || !standardUser.ComparePassword(logonParameters.Password))
                throw new AuthenticationException(userName, "Login failed for '" + userName + "'. Make sure your user name is correct and retype the password in the correct case.");
            return user;
        }
    }

    /// <summary>Authentication provider of the application builder: returns the user (or a UserResult) or null.</summary>
    public partial interface IAuthenticationProviderV2
    {
        object Authenticate(IObjectSpace objectSpace);
    }

    public abstract partial class UserResultBase
    {
        public abstract object User { get; }
    }

    /// <summary>The user an authentication provider found.</summary>
    public partial class UserResult<TUser> : UserResultBase
    {
        public UserResult(TUser user) { TypedUser = user; }
        public TUser TypedUser { get; }
        public override object User => TypedUser;
    }

    /// <summary>Finds users and their logins for authentication providers.</summary>
    public partial class UserManager
    {
        public UserManager() { }

        public virtual IPrincipal GetCurrentPrincipal()
        {
            // The thread's principal when it names an account, else the account the process runs under.
            var current = System.Threading.Thread.CurrentPrincipal;
            if (!string.IsNullOrEmpty(current?.Identity?.Name)) return current;
            return IsWindows() ? WindowsPrincipalOrNull() : new GenericPrincipal(new GenericIdentity(Environment.UserName, "Unix"), new string[0]);
        }

        static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;

        static IPrincipal WindowsPrincipalOrNull()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()); }
            catch (Exception) { return null; }
        }

        public virtual string GetLoginProviderName(IPrincipal principal)
        {
            if (principal?.Identity == null) return null;
            return principal.Identity is WindowsIdentity ? SecurityDefaults.WindowsAuthentication : principal.Identity.AuthenticationType;
        }

        public virtual string GetProviderUserKey(IPrincipal principal)
        {
            if (principal?.Identity == null) return null;
            if (principal.Identity is WindowsIdentity wi && wi.User != null) return wi.User.Value;
            return principal.Identity.Name;
        }

        internal static object FindUserByNameCore(IObjectSpace objectSpace, Type userType, string userName)
        {
            foreach (var o in objectSpace.GetObjects(userType))
                if (o is ISecurityUser su && string.Equals(su.UserName, userName, StringComparison.OrdinalIgnoreCase)) return o;
            return null;
        }

        public virtual TUser FindUserByName<TUser>(IObjectSpace objectSpace, string userName) where TUser : class
        {
            return FindUserByNameCore(objectSpace, typeof(TUser), userName) as TUser;
        }

        public virtual TUser FindUserByPrincipal<TUser>(IObjectSpace objectSpace, IPrincipal principal) where TUser : class
        {
            var provider = GetLoginProviderName(principal);
            var key = GetProviderUserKey(principal);
            if (provider == null || key == null) return null;
            foreach (var o in objectSpace.GetObjects(typeof(TUser)))
            {
                if (o is IOAuthSecurityUser user && user.UserLogins.Any(l => l.LoginProviderName == provider && l.ProviderUserKey == key))
                    return o as TUser;
            }
            return null;
        }

        public virtual void AddLogin<TUser>(TUser user, string loginProviderName, string providerUserKey) where TUser : class
        {
            if (user is IOAuthSecurityUser oauth && oauth.UserLogins.Any(l => l.LoginProviderName == loginProviderName && l.ProviderUserKey == providerUserKey)) return;
            (user as ISecurityUserWithLoginInfo)?.CreateUserLoginInfo(loginProviderName, providerUserKey);
        }
    }

    /// <summary>The security module: registers the security business classes.</summary>
    public sealed partial class SecurityModule : ModuleBase
    {
        public SecurityModule()
        {
            AdditionalExportedTypes.Add(typeof(PermissionPolicyUser));
            AdditionalExportedTypes.Add(typeof(PermissionPolicyRole));
            AdditionalExportedTypes.Add(typeof(PermissionPolicyTypePermissionObject));
            AdditionalExportedTypes.Add(typeof(PermissionPolicyMemberPermissionsObject));
            AdditionalExportedTypes.Add(typeof(PermissionPolicyObjectPermissionsObject));
            AdditionalExportedTypes.Add(typeof(PermissionPolicyNavigationPermissionObject));
            AdditionalExportedTypes.Add(typeof(PermissionPolicyActionPermissionObject));
        }
    }
}

namespace DevExpress.ExpressApp.Security.Authentication
{
    using System.Security.Principal;

    /// <summary>Events of the Windows authentication: Authenticate maps the Windows principal to a user (null rejects).</summary>
    public partial class WindowsAuthenticationEvents
    {
        public Func<IObjectSpace, IPrincipal, object> Authenticate { get; set; }
    }

    /// <summary>Options of the Windows authentication.</summary>
    public partial class WindowsAuthenticationOptions
    {
        public WindowsAuthenticationEvents Events { get; } = new WindowsAuthenticationEvents();
        public bool CreateUserAutomatically { get; set; }
    }
}
