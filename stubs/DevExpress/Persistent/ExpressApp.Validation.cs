// Stand-in for the XAF validation module (DevExpress.ExpressApp.Validation): only the members Elledex uses.
using System;
using System.Collections.Generic;
using System.Linq;
using DevExpress.ExpressApp.Model;
using DevExpress.Persistent.Validation;

namespace DevExpress.ExpressApp.Validation
{
    /// <summary>The validation module: owns the application's rule set.</summary>
    public sealed partial class ValidationModule : ModuleBase
    {
        public ValidationModule() { }

        /// <summary>Rebuilds the rule set: registered rules are dropped and collected again on the next validation.</summary>
        public void InitializeRuleSet()
        {
            var ruleSet = Validator.GetService(Application?.ServiceProvider);
            ruleSet.RegisteredRules.Clear();
            RuleSetInitialized?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler RuleSetInitialized;
    }

    /// <summary>Options of the validation module (application builder).</summary>
    public partial class ValidationOptions
    {
        public bool AllowValidationDetailsAccess { get; set; } = true;
        public bool IgnoreWarningAndInformationRules { get; set; }
        public bool EnableRuntimeRuleCache { get; set; }
    }

    /// <summary>Custom rule classes and the properties interfaces they are configured with in the model.</summary>
    public static partial class ValidationRulesRegistrator
    {
        static readonly Dictionary<Type, Type> rules = new Dictionary<Type, Type>();

        public static IReadOnlyDictionary<Type, Type> RegisteredRules => rules;

        public static void RegisterRule(ApplicationModulesManager moduleManager, Type ruleType, Type ruleBasePropertiesType)
        {
            if (ruleType == null) throw new ArgumentNullException(nameof(ruleType));
            if (!typeof(IRule).IsAssignableFrom(ruleType)) throw new ArgumentException(ruleType.FullName + " is not a validation rule.", nameof(ruleType));
            lock (rules) rules[ruleType] = ruleBasePropertiesType;
        }
    }

    /// <summary>Picks the objects of an object space that are validated on commit.</summary>
    public partial class ValidationTargetObjectSelector
    {
        protected virtual bool NeedToValidateObject(IObjectSpace objectSpace, object targetObject)
        {
            return targetObject != null;
        }

        public IEnumerable<object> GetObjectsToValidate(IObjectSpace objectSpace, IEnumerable<object> candidates)
        {
            return (candidates ?? Enumerable.Empty<object>()).Where(o => NeedToValidateObject(objectSpace, o));
        }
    }

    /// <summary>Model node "Validation": the rules.</summary>
    public partial interface IModelValidation : IModelNode
    {
        IModelValidationRules Rules { get; }
    }

    public partial interface IModelValidationRules : IModelNode, IModelList<IModelRuleBase>
    {
    }

    public partial interface IModelRuleBase : IModelNode
    {
        string Id { get; set; }
    }
}
