// Stand-in for the start-up runtime of the DevExpress XAF application (DevExpress.ExpressApp: model set-up, database
// version check, logon through the security strategy): the plainest working form of what XafApplication does at start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Model;
using DevExpress.ExpressApp.Model.Core;
using DevExpress.ExpressApp.Security;
using DevExpress.ExpressApp.Updating;

namespace DevExpress.ExpressApp
{
    public partial class XafApplication
    {
        private IObjectSpace logonObjectSpace;

        /// <summary>Extra classes the model gets besides the modules' exported types (e.g. the logon parameters).</summary>
        protected virtual IEnumerable<Type> GetAdditionalModelClasses()
        {
            if ((Security as SecurityStrategy)?.Authentication is AuthenticationBase authentication)
            {
                var parametersType = authentication.LogonParameters?.GetType();
                if (parametersType != null) yield return parametersType;
            }
        }

        /// <summary>Builds the application model once the modules' Setup and CustomizeTypesInfo ran, then raises
        /// UserDifferencesLoaded. The model differences are applied at logon (Additions.modeldiff.cs).</summary>
        private void SetupModel()
        {
            var extenders = new ModelInterfaceExtenders();
            foreach (var m in Modules.ToList()) m.ExtendModelInterfaces(extenders);
            var classes = Modules.SelectMany(m => m.GetExportedTypes()).Concat(GetAdditionalModelClasses()).Distinct().ToList();
            foreach (var t in classes) XafTypesInfo.RegisterEntity(t);
            Model = ApplicationModelBuilder.Build(TypesInfo, classes, extenders);
            if (string.IsNullOrEmpty(Model.Title)) Model.Title = ApplicationName;
            DevExpress.ExpressApp.Utils.CaptionHelper.Setup(Model);
            RaiseUserDifferencesLoaded();
        }

        /// <summary>The updater of the modules against the first object space provider's database.</summary>
        public DatabaseUpdater CreateDatabaseUpdater()
            => new DatabaseUpdater(ObjectSpaceProvider, Modules, ApplicationName, ObjectSpaceProvider?.ModuleInfoType ?? typeof(ModuleInfo));

        /// <summary>Compares the module versions stored in the database with the loaded modules; on a difference raises
        /// DatabaseVersionMismatch (the handler usually calls e.Updater.Update() and sets e.Handled), or updates
        /// directly when DatabaseUpdateMode asks for it.</summary>
        private void CheckCompatibilityCore()
        {
            var updater = CreateDatabaseUpdater();
            var error = updater.CheckCompatibility();
            if (error == null) return;
            if (error is CompatibilityDatabaseIsNewerError)
                throw error.Exception;
            if (DatabaseUpdateMode == DatabaseUpdateMode.UpdateDatabaseAlways || DatabaseUpdateMode == DatabaseUpdateMode.UpdateOldDatabase)
            {
                updater.Update();
                return;
            }
            var e = new DatabaseVersionMismatchEventArgs(updater, error);
            RaiseDatabaseVersionMismatch(e);
        }

        /// <summary>True when a security strategy with an authentication is set and nobody is logged on yet.</summary>
        public bool IsLogonRequired => Security is SecurityStrategy s && s.Authentication != null && !s.IsAuthenticated;

        /// <summary>Logs on through the security strategy's authentication (raising LoggingOn/LoggedOn); throws the
        /// authentication's exception when the logon fails.</summary>
        public virtual void Logon()
        {
            var strategy = Security as SecurityStrategy;
            var parameters = strategy?.Authentication?.LogonParameters;
            LoggingOn?.Invoke(this, new LogonEventArgs(parameters));
            if (strategy != null && strategy.Authentication != null)
            {
                var os = CreateNonsecuredObjectSpace(strategy.UserType);
                try
                {
                    strategy.Logon(os);
                }
                catch
                {
                    os?.Dispose();
                    throw;
                }
                // The user object stays in this object space while the user is logged on.
                logonObjectSpace?.Dispose();
                logonObjectSpace = os;
                strategy.Authentication.ClearSecuredLogonParameters();
                SecuritySystem.SetInstance(strategy);
            }
            IsLoggedOn = true;
            LoadModelDifferences();
            LoggedOn?.Invoke(this, new LogonEventArgs(parameters));
        }

        /// <summary>Logs off the security strategy after LoggingOff (used by Logoff).</summary>
        protected void LogoffSecurity()
        {
            Security?.Logoff();
            logonObjectSpace?.Dispose();
            logonObjectSpace = null;
        }
    }

    public partial class View
    {
        /// <summary>Set by the UI host: creates the control of a view (a grid for list views, a property grid for detail views).</summary>
        public static Func<View, object> ViewControlFactory { get; set; }
    }

    /// <summary>The database holds newer module versions than the application: it can't be updated by this application.</summary>
    public partial class CompatibilityDatabaseIsNewerError : CompatibilityError
    {
        public CompatibilityDatabaseIsNewerError(string message) : base(message, new InvalidOperationException(message)) { }
    }

    /// <summary>Finds the business classes of a product assembly.</summary>
    internal static class ExportedTypesHelper
    {
        public static IEnumerable<Type> GetBusinessClasses(Assembly assembly)
        {
            if (assembly == null || assembly == typeof(ExportedTypesHelper).Assembly) return Type.EmptyTypes;
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => t.IsClass && (t.IsPublic || t.IsNestedPublic) && !t.IsGenericTypeDefinition && !(t.IsAbstract && t.IsSealed)
                && (typeof(DevExpress.Xpo.PersistentBase).IsAssignableFrom(t) || t.GetCustomAttributes(typeof(DomainComponentAttribute), true).Length > 0))
                .ToList();
        }
    }
}

namespace DevExpress.ExpressApp
{
    public partial class ShowViewStrategyBase
    {
        /// <summary>True when a UI host shows windows (the WinForms strategy); without one, popups are accepted at once.</summary>
        protected virtual bool CanShowWindows => false;

        /// <summary>Shows a window that already holds its view (popup windows of PopupWindowShowAction).</summary>
        public bool TryShowWindow(Window window, bool isModal)
        {
            if (!CanShowWindows) return false;
            ShowViewInWindow(window, isModal);
            return true;
        }
    }
}
