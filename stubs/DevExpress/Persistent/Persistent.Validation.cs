// Stand-in for DevExpress.Persistent.Validation (validation rules, rule attributes, RuleSet, Validator): only the members Elledex uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using DevExpress.ExpressApp;

namespace DevExpress.Persistent.Validation
{
    public enum DefaultContexts
    {
        Save,
        Delete,
    }

    public enum ValidationResultType
    {
        Error,
        Warning,
        Information,
    }

    public enum ValidationOutcome
    {
        Skipped,
        Valid,
        Information,
        Warning,
        Error,
    }

    public enum CriteriaEvaluationBehavior
    {
        InTransaction,
        BeforeTransaction,
    }

    /// <summary>One validation context name ("Save", "Delete" or a custom one).</summary>
    public partial class ContextIdentifier
    {
        public static readonly ContextIdentifier Save = new ContextIdentifier(DefaultContexts.Save.ToString());
        public static readonly ContextIdentifier Delete = new ContextIdentifier(DefaultContexts.Delete.ToString());

        public ContextIdentifier(string id) { Id = id ?? string.Empty; }
        public string Id { get; }
        public override string ToString() => Id;
        public override bool Equals(object obj) => obj is ContextIdentifier c && string.Equals(c.Id, Id, StringComparison.Ordinal);
        public override int GetHashCode() => Id.GetHashCode();
        public static implicit operator ContextIdentifier(string id) => new ContextIdentifier(id);
        public static implicit operator ContextIdentifier(DefaultContexts context) => new ContextIdentifier(context.ToString());
    }

    /// <summary>A set of context names; written as one string separated by ';'.</summary>
    public partial class ContextIdentifiers : IEnumerable<string>
    {
        readonly List<string> ids = new List<string>();

        public ContextIdentifiers() { }

        public ContextIdentifiers(IEnumerable<string> contextIDs)
        {
            if (contextIDs == null) return;
            foreach (var id in contextIDs) Add(id);
        }

        public ContextIdentifiers(string contextIDs) : this(Split(contextIDs)) { }

        public ContextIdentifiers(DefaultContexts context) : this(new[] { context.ToString() }) { }

        static IEnumerable<string> Split(string contextIDs)
        {
            return (contextIDs ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        void Add(string id)
        {
            foreach (var part in Split(id))
                if (!ids.Contains(part)) ids.Add(part);
        }

        public int Count => ids.Count;

        public bool Contains(string id) => ids.Contains(id);

        /// <summary>True when both sets share at least one context.</summary>
        public bool Intersects(ContextIdentifiers other) => other != null && ids.Any(other.ids.Contains);

        public IEnumerator<string> GetEnumerator() => ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => string.Join(";", ids);

        public static implicit operator ContextIdentifiers(string contextIDs) => new ContextIdentifiers(contextIDs);
        public static implicit operator ContextIdentifiers(DefaultContexts context) => new ContextIdentifiers(context);
        public static implicit operator ContextIdentifiers(ContextIdentifier context) => new ContextIdentifiers(context?.Id);
        public static implicit operator string(ContextIdentifiers contexts) => contexts?.ToString();
    }

    // ---------------------------------------------------------------- rule properties

    public partial interface IRuleBaseProperties
    {
        string Id { get; set; }
        string Name { get; set; }
        string TargetContextIDs { get; set; }
        Type TargetType { get; set; }
        string TargetCriteria { get; set; }
        string CustomMessageTemplate { get; set; }
        ValidationResultType ResultType { get; set; }
        bool SkipNullOrEmptyValues { get; set; }
        bool InvertResult { get; set; }
    }

    public partial interface IRulePropertyValueProperties : IRuleBaseProperties
    {
        string TargetPropertyName { get; set; }
    }

    public partial interface IRuleRequiredFieldProperties : IRulePropertyValueProperties
    {
    }

    public partial interface IRuleCriteriaProperties : IRuleBaseProperties
    {
        string Criteria { get; set; }
        string UsedProperties { get; set; }
    }

    public partial interface IRuleUniqueValueProperties : IRulePropertyValueProperties
    {
        CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
    }

    public partial interface IRuleObjectExistsProperties : IRuleBaseProperties
    {
        string Criteria { get; set; }
        Type LooksFor { get; set; }
        CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
    }

    public partial interface IRuleCombinationOfPropertiesIsUniqueProperties : IRuleBaseProperties
    {
        string TargetProperties { get; set; }
        CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
    }

    public partial class RuleBaseProperties : IRuleBaseProperties
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string TargetContextIDs { get; set; }
        public Type TargetType { get; set; }
        public string TargetCriteria { get; set; }
        public string CustomMessageTemplate { get; set; }
        public ValidationResultType ResultType { get; set; } = ValidationResultType.Error;
        public bool SkipNullOrEmptyValues { get; set; } = true;
        public bool InvertResult { get; set; }
    }

    public partial class RulePropertyValueProperties : RuleBaseProperties, IRulePropertyValueProperties
    {
        public string TargetPropertyName { get; set; }
    }

    public partial class RuleRequiredFieldProperties : RulePropertyValueProperties, IRuleRequiredFieldProperties
    {
        public RuleRequiredFieldProperties() { SkipNullOrEmptyValues = false; }
    }

    public partial class RuleCriteriaProperties : RuleBaseProperties, IRuleCriteriaProperties
    {
        public string Criteria { get; set; }
        public string UsedProperties { get; set; }
    }

    public partial class RuleUniqueValueProperties : RulePropertyValueProperties, IRuleUniqueValueProperties
    {
        public CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
    }

    public partial class RuleObjectExistsProperties : RuleBaseProperties, IRuleObjectExistsProperties
    {
        public string Criteria { get; set; }
        public Type LooksFor { get; set; }
        public CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
    }

    public partial class RuleCombinationOfPropertiesIsUniqueProperties : RuleBaseProperties, IRuleCombinationOfPropertiesIsUniqueProperties
    {
        public string TargetProperties { get; set; }
        public CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
    }

    // ---------------------------------------------------------------- rules

    public partial interface IRule
    {
        string Id { get; }
        IRuleBaseProperties Properties { get; }
        ContextIdentifiers TargetContextIDs { get; }
        Type PropertiesType { get; }
        RuleValidationResult Validate(object target);
    }

    /// <summary>Result of one rule on one object.</summary>
    public partial class RuleValidationResult
    {
        public RuleValidationResult(IRule rule, object target, ValidationOutcome outcome, string errorMessage)
        {
            Rule = rule;
            Target = target;
            ValidationOutcome = outcome;
            ErrorMessage = errorMessage;
        }

        public IRule Rule { get; }
        public object Target { get; }
        public ValidationOutcome ValidationOutcome { get; }
        public string ErrorMessage { get; }
        public bool IsValid => ValidationOutcome == ValidationOutcome.Valid || ValidationOutcome == ValidationOutcome.Skipped;
    }

    public abstract partial class RuleBase : IRule
    {
        IRuleBaseProperties properties;

        protected RuleBase() { }

        protected RuleBase(string id, ContextIdentifiers targetContextIDs, Type objectType) : this()
        {
            Properties.Id = id;
            Properties.TargetContextIDs = targetContextIDs?.ToString();
            Properties.TargetType = objectType;
        }

        protected RuleBase(IRuleBaseProperties properties) { this.properties = properties; }

        /// <summary>The properties object; created from PropertiesType when the rule was built without one.</summary>
        public IRuleBaseProperties Properties
        {
            get
            {
                if (properties == null) properties = (IRuleBaseProperties)Activator.CreateInstance(PropertiesType);
                return properties;
            }
        }

        public virtual Type PropertiesType => typeof(RuleBaseProperties);

        public string Id => Properties.Id;

        public ContextIdentifiers TargetContextIDs => new ContextIdentifiers(Properties.TargetContextIDs);

        /// <summary>The rule's own check; errorMessageTemplate is used when CustomMessageTemplate is empty.</summary>
        protected abstract bool IsValidInternal(object target, out string errorMessageTemplate);

        /// <summary>Whether the rule applies to the object (type and TargetCriteria).</summary>
        protected virtual bool IsTargetApplicable(object target)
        {
            if (target == null) return false;
            if (Properties.TargetType != null && !Properties.TargetType.IsInstanceOfType(target)) return false;
            // Left out by the stand-in: evaluate Properties.TargetCriteria against the target with the XPO criteria evaluator.
            return true;
        }

        /// <summary>
        /// SkipNullOrEmptyValues is never read here, so an empty target value is checked like any
        /// other. XAF gives Skipped for an empty value when that flag is true. Here only a null
        /// target or a type mismatch gives Skipped.
        /// </summary>
        public virtual RuleValidationResult Validate(object target)
        {
            if (!IsTargetApplicable(target)) return new RuleValidationResult(this, target, ValidationOutcome.Skipped, null);
            bool valid = IsValidInternal(target, out var template);
            if (Properties.InvertResult) valid = !valid;
            if (valid) return new RuleValidationResult(this, target, ValidationOutcome.Valid, null);
            var message = string.IsNullOrEmpty(Properties.CustomMessageTemplate) ? template : Properties.CustomMessageTemplate;
            // Only the {TargetObject} placeholder is filled in. XAF templates also use others,
            // such as {TargetPropertyName}, and these stay as literal text here; for example, the
            // default required-field text already has the name spliced in, but a custom template
            // with {TargetPropertyName} keeps the braces. A null template gives an empty message.
            message = (message ?? string.Empty).Replace("{TargetObject}", target?.ToString() ?? string.Empty);
            var outcome = Properties.ResultType switch
            {
                ValidationResultType.Warning => ValidationOutcome.Warning,
                ValidationResultType.Information => ValidationOutcome.Information,
                _ => ValidationOutcome.Error,
            };
            return new RuleValidationResult(this, target, outcome, message);
        }

        protected static object GetMemberValue(object target, string memberPath)
        {
            object current = target;
            foreach (var part in (memberPath ?? string.Empty).Split('.'))
            {
                if (current == null || part.Length == 0) return current;
                var prop = current.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop == null) return null;
                current = prop.GetValue(current);
            }
            return current;
        }

        protected static bool IsEmptyValue(object value)
        {
            if (value == null) return true;
            if (value is string s) return string.IsNullOrWhiteSpace(s);
            if (value is Guid g) return g == Guid.Empty;
            if (value is DateTime d) return d == DateTime.MinValue;
            return false;
        }
    }

    public abstract partial class RulePropertyValue : RuleBase
    {
        protected RulePropertyValue() { }
        protected RulePropertyValue(string id, ContextIdentifiers targetContextIDs, Type objectType) : base(id, targetContextIDs, objectType) { }
        protected RulePropertyValue(IRulePropertyValueProperties properties) : base(properties) { }
        public new IRulePropertyValueProperties Properties => (IRulePropertyValueProperties)base.Properties;
        public override Type PropertiesType => typeof(RulePropertyValueProperties);
    }

    /// <summary>The target property must hold a value.</summary>
    public partial class RuleRequiredField : RulePropertyValue
    {
        public RuleRequiredField() { }
        public RuleRequiredField(string id, ContextIdentifiers targetContextIDs, Type objectType) : base(id, targetContextIDs, objectType) { }
        public RuleRequiredField(IRuleRequiredFieldProperties properties) : base(properties) { }
        public override Type PropertiesType => typeof(RuleRequiredFieldProperties);

        protected override bool IsValidInternal(object target, out string errorMessageTemplate)
        {
            errorMessageTemplate = "\"" + Properties.TargetPropertyName + "\" must not be empty.";
            return !IsEmptyValue(GetMemberValue(target, Properties.TargetPropertyName));
        }
    }

    /// <summary>The target object must fit Criteria.</summary>
    public partial class RuleCriteria : RuleBase
    {
        public RuleCriteria() { }
        public RuleCriteria(string id, ContextIdentifiers targetContextIDs, Type objectType) : base(id, targetContextIDs, objectType) { }
        public RuleCriteria(IRuleCriteriaProperties properties) : base(properties) { }
        public new IRuleCriteriaProperties Properties => (IRuleCriteriaProperties)base.Properties;
        public override Type PropertiesType => typeof(RuleCriteriaProperties);

        /// <summary>
        /// Returning a constant true means this rule never fails for an object it applies to. With
        /// InvertResult set, Validate flips that true to false, so every applicable object fails
        /// instead, whatever Criteria says.
        /// </summary>
        protected override bool IsValidInternal(object target, out string errorMessageTemplate)
        {
            errorMessageTemplate = "The object does not fit \"" + Properties.Criteria + "\".";
            // Left out by the stand-in: evaluate Properties.Criteria against the target with the XPO criteria evaluator.
            return true;
        }
    }

    /// <summary>The target property's value must be unique among objects of the type.</summary>
    public partial class RuleUniqueValue : RulePropertyValue
    {
        public RuleUniqueValue() { }
        public RuleUniqueValue(IRuleUniqueValueProperties properties) : base(properties) { }
        public override Type PropertiesType => typeof(RuleUniqueValueProperties);

        /// <summary>
        /// The constant true means duplicate values are never reported here, unlike XAF, which
        /// looks for other objects with the same value. With InvertResult set, every applicable
        /// object fails.
        /// </summary>
        protected override bool IsValidInternal(object target, out string errorMessageTemplate)
        {
            errorMessageTemplate = "\"" + Properties.TargetPropertyName + "\" must be unique.";
            // Left out by the stand-in: query the object space for another object with the same value.
            return true;
        }
    }

    /// <summary>An object of LooksFor type fitting Criteria must exist (or must not, with InvertResult).</summary>
    public partial class RuleObjectExists : RuleBase
    {
        public RuleObjectExists() { }
        public RuleObjectExists(IRuleObjectExistsProperties properties) : base(properties) { }
        public new IRuleObjectExistsProperties Properties => (IRuleObjectExistsProperties)base.Properties;
        public override Type PropertiesType => typeof(RuleObjectExistsProperties);

        /// <summary>
        /// This always gives Valid for an applicable object. With InvertResult false, it returns
        /// true. With InvertResult true, it returns false and Validate flips that back to true. XAF
        /// instead reports a failure when the looked-for object is missing, or present when
        /// inverted.
        /// </summary>
        protected override bool IsValidInternal(object target, out string errorMessageTemplate)
        {
            errorMessageTemplate = "No object fits \"" + Properties.Criteria + "\".";
            // Left out by the stand-in: query the object space with Criteria; the rule reports what InvertResult expects.
            return !Properties.InvertResult;
        }
    }

    /// <summary>The combination of TargetProperties must be unique among objects of the type.</summary>
    public partial class RuleCombinationOfPropertiesIsUnique : RuleBase
    {
        public RuleCombinationOfPropertiesIsUnique() { }
        public RuleCombinationOfPropertiesIsUnique(IRuleCombinationOfPropertiesIsUniqueProperties properties) : base(properties) { }
        public new IRuleCombinationOfPropertiesIsUniqueProperties Properties => (IRuleCombinationOfPropertiesIsUniqueProperties)base.Properties;
        public override Type PropertiesType => typeof(RuleCombinationOfPropertiesIsUniqueProperties);

        /// <summary>
        /// As with RuleUniqueValue, the constant true means a repeated combination is never
        /// reported here. With InvertResult set, every applicable object fails.
        /// </summary>
        protected override bool IsValidInternal(object target, out string errorMessageTemplate)
        {
            errorMessageTemplate = "The combination of \"" + Properties.TargetProperties + "\" must be unique.";
            // Left out by the stand-in: query the object space for another object with the same values.
            return true;
        }
    }

    // ---------------------------------------------------------------- rule attributes

    /// <summary>Base of the rule attributes; the named arguments fill the rule's properties.</summary>
    public abstract partial class RuleBaseAttribute : Attribute
    {
        protected RuleBaseAttribute() { }

        protected RuleBaseAttribute(string id, string targetContextIDs)
        {
            Id = id;
            TargetContextIDs = targetContextIDs;
        }

        protected RuleBaseAttribute(string id, DefaultContexts targetContexts) : this(id, targetContexts.ToString()) { }

        public string Id { get; set; }
        public string Name { get; set; }
        public string TargetContextIDs { get; set; } = DefaultContexts.Save.ToString();
        public string TargetCriteria { get; set; }
        public string CustomMessageTemplate { get; set; }
        public ValidationResultType ResultType { get; set; } = ValidationResultType.Error;
        public bool SkipNullOrEmptyValues { get; set; } = true;
        public bool InvertResult { get; set; }

        /// <summary>The rule class this attribute creates.</summary>
        public abstract Type RuleType { get; }

        /// <summary>The properties this attribute describes, for the member (or class when member is null) it is applied to.</summary>
        public virtual IRuleBaseProperties CreateProperties(Type targetType, string targetMember)
        {
            var rule = (IRule)Activator.CreateInstance(RuleType);
            var p = (IRuleBaseProperties)Activator.CreateInstance(rule.PropertiesType);
            p.Id = string.IsNullOrEmpty(Id) ? RuleType.Name + "_" + targetType?.Name + (targetMember == null ? string.Empty : "_" + targetMember) : Id;
            p.Name = Name;
            p.TargetContextIDs = TargetContextIDs;
            p.TargetType = targetType;
            p.TargetCriteria = TargetCriteria;
            p.CustomMessageTemplate = CustomMessageTemplate;
            p.ResultType = ResultType;
            p.SkipNullOrEmptyValues = SkipNullOrEmptyValues;
            p.InvertResult = InvertResult;
            if (p is IRulePropertyValueProperties pv) pv.TargetPropertyName = targetMember;
            return p;
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
    public partial class RuleRequiredFieldAttribute : RuleBaseAttribute
    {
        public RuleRequiredFieldAttribute() { }
        public RuleRequiredFieldAttribute(DefaultContexts targetContexts) : base(null, targetContexts) { }
        public RuleRequiredFieldAttribute(string id, DefaultContexts targetContexts) : base(id, targetContexts) { }
        public RuleRequiredFieldAttribute(string id, string targetContextIDs) : base(id, targetContextIDs) { }
        public RuleRequiredFieldAttribute(string id, DefaultContexts targetContexts, string messageTemplate) : base(id, targetContexts) { CustomMessageTemplate = messageTemplate; }
        public override Type RuleType => typeof(RuleRequiredField);

        public override IRuleBaseProperties CreateProperties(Type targetType, string targetMember)
        {
            var p = base.CreateProperties(targetType, targetMember);
            p.SkipNullOrEmptyValues = false;
            return p;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public partial class RuleCriteriaAttribute : RuleBaseAttribute
    {
        public RuleCriteriaAttribute() { }
        public RuleCriteriaAttribute(string criteria) { Criteria = criteria; }
        public RuleCriteriaAttribute(string id, DefaultContexts targetContexts, string criteria) : base(id, targetContexts) { Criteria = criteria; }
        public RuleCriteriaAttribute(string id, string targetContextIDs, string criteria) : base(id, targetContextIDs) { Criteria = criteria; }
        public RuleCriteriaAttribute(string id, DefaultContexts targetContexts, string criteria, string messageTemplate) : this(id, targetContexts, criteria) { CustomMessageTemplate = messageTemplate; }
        public string Criteria { get; set; }
        public string UsedProperties { get; set; }
        public override Type RuleType => typeof(RuleCriteria);

        public override IRuleBaseProperties CreateProperties(Type targetType, string targetMember)
        {
            var p = (IRuleCriteriaProperties)base.CreateProperties(targetType, targetMember);
            p.Criteria = Criteria;
            p.UsedProperties = UsedProperties;
            return p;
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
    public partial class RuleUniqueValueAttribute : RuleBaseAttribute
    {
        public RuleUniqueValueAttribute() { }
        public RuleUniqueValueAttribute(DefaultContexts targetContexts) : base(null, targetContexts) { }
        public RuleUniqueValueAttribute(string id, DefaultContexts targetContexts) : base(id, targetContexts) { }
        public RuleUniqueValueAttribute(string id, DefaultContexts targetContexts, string messageTemplate) : base(id, targetContexts) { CustomMessageTemplate = messageTemplate; }
        public CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
        public override Type RuleType => typeof(RuleUniqueValue);

        public override IRuleBaseProperties CreateProperties(Type targetType, string targetMember)
        {
            var p = (IRuleUniqueValueProperties)base.CreateProperties(targetType, targetMember);
            p.CriteriaEvaluationBehavior = CriteriaEvaluationBehavior;
            return p;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public partial class RuleObjectExistsAttribute : RuleBaseAttribute
    {
        public RuleObjectExistsAttribute() { }
        public RuleObjectExistsAttribute(string id, DefaultContexts targetContexts, string criteria) : base(id, targetContexts) { Criteria = criteria; }
        public RuleObjectExistsAttribute(string id, DefaultContexts targetContexts, string criteria, string messageTemplate) : this(id, targetContexts, criteria) { CustomMessageTemplate = messageTemplate; }
        public string Criteria { get; set; }
        public Type LooksFor { get; set; }
        public CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
        public override Type RuleType => typeof(RuleObjectExists);

        public override IRuleBaseProperties CreateProperties(Type targetType, string targetMember)
        {
            var p = (IRuleObjectExistsProperties)base.CreateProperties(targetType, targetMember);
            p.Criteria = Criteria;
            p.LooksFor = LooksFor ?? targetType;
            p.CriteriaEvaluationBehavior = CriteriaEvaluationBehavior;
            return p;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public partial class RuleCombinationOfPropertiesIsUniqueAttribute : RuleBaseAttribute
    {
        public RuleCombinationOfPropertiesIsUniqueAttribute() { }
        public RuleCombinationOfPropertiesIsUniqueAttribute(DefaultContexts targetContexts, string targetProperties) : base(null, targetContexts) { TargetProperties = targetProperties; }
        public RuleCombinationOfPropertiesIsUniqueAttribute(string id, DefaultContexts targetContexts, string targetProperties) : base(id, targetContexts) { TargetProperties = targetProperties; }
        public string TargetProperties { get; set; }
        public CriteriaEvaluationBehavior CriteriaEvaluationBehavior { get; set; }
        public override Type RuleType => typeof(RuleCombinationOfPropertiesIsUnique);

        public override IRuleBaseProperties CreateProperties(Type targetType, string targetMember)
        {
            var p = (IRuleCombinationOfPropertiesIsUniqueProperties)base.CreateProperties(targetType, targetMember);
            p.TargetProperties = TargetProperties;
            p.CriteriaEvaluationBehavior = CriteriaEvaluationBehavior;
            return p;
        }
    }

    // ---------------------------------------------------------------- results, rule set, validator

    public partial class RuleSetValidationResultItem
    {
        public RuleSetValidationResultItem(object target, ContextIdentifiers contextIDs, IRule rule, RuleValidationResult ruleResult)
        {
            Target = target;
            ContextIDs = contextIDs;
            Rule = rule;
            RuleResult = ruleResult;
        }

        public object Target { get; }
        public ContextIdentifiers ContextIDs { get; }
        public IRule Rule { get; }
        public RuleValidationResult RuleResult { get; }
        public ValidationOutcome ValidationOutcome => RuleResult?.ValidationOutcome ?? ValidationOutcome.Skipped;
        public string ErrorMessage => RuleResult?.ErrorMessage;
    }

    public partial class RuleSetValidationResult
    {
        public List<RuleSetValidationResultItem> Results { get; } = new List<RuleSetValidationResultItem>();

        /// <summary>The worst outcome of all results (Valid when there are none).</summary>
        public ValidationOutcome ValidationOutcome
        {
            get
            {
                var worst = ValidationOutcome.Valid;
                foreach (var r in Results)
                    if (r.ValidationOutcome > worst) worst = r.ValidationOutcome;
                return worst;
            }
        }

        public string GetFormattedErrorMessage()
        {
            return string.Join(Environment.NewLine, Results.Where(r => r.ValidationOutcome >= ValidationOutcome.Information && !string.IsNullOrEmpty(r.ErrorMessage)).Select(r => " - " + r.ErrorMessage));
        }
    }

    public partial class ValidationException : Exception
    {
        public ValidationException(RuleSetValidationResult result) : this(null, result) { }

        public ValidationException(string message, RuleSetValidationResult result)
            : base(message ?? ("Data validation error:" + Environment.NewLine + result?.GetFormattedErrorMessage()))
        {
            Result = result;
        }

        public RuleSetValidationResult Result { get; }
    }

    public partial class ValidationCompletedEventArgs : HandledEventArgs
    {
        public ValidationCompletedEventArgs(bool successful, ValidationException exception)
        {
            Successful = successful;
            Exception = exception;
        }

        public bool Successful { get; }
        public ValidationException Exception { get; }
        public RuleSetValidationResult Result => Exception?.Result;
    }

    public delegate void ValidationFailedDelegate(ValidationCompletedEventArgs args);

    public partial interface IRuleSet
    {
        IList<IRule> RegisteredRules { get; }
        RuleSetValidationResult ValidateTarget(IObjectSpace objectSpace, object target, ContextIdentifiers contextIDs);
        RuleSetValidationResult ValidateAllTargets(IObjectSpace objectSpace, IEnumerable targets, ContextIdentifiers contextIDs);
        bool ValidateAll(IObjectSpace objectSpace, IEnumerable targets, ContextIdentifiers contextIDs);
        bool ValidateAll(IObjectSpace objectSpace, IEnumerable targets, ContextIdentifiers contextIDs, ValidationFailedDelegate validationFailedDelegate, object sourceFrame);
    }

    /// <summary>The registered rules; validates objects for a set of contexts.</summary>
    public partial class RuleSet : IRuleSet
    {
        public IList<IRule> RegisteredRules { get; } = new List<IRule>();

        public event EventHandler<ValidationCompletedEventArgs> ValidationCompleted;

        /// <summary>Registers the rules declared by Rule*Attribute on the type and its members (once per rule id).</summary>
        public void RegisterRulesFromType(Type type)
        {
            if (type == null) return;
            foreach (RuleBaseAttribute a in type.GetCustomAttributes(typeof(RuleBaseAttribute), true))
                AddRule(a, type, null);
            foreach (var member in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                foreach (RuleBaseAttribute a in member.GetCustomAttributes(typeof(RuleBaseAttribute), true))
                    AddRule(a, type, member.Name);
        }

        void AddRule(RuleBaseAttribute attribute, Type type, string member)
        {
            var properties = attribute.CreateProperties(type, member);
            if (RegisteredRules.Any(r => r.Id == properties.Id)) return;
            var ctor = attribute.RuleType.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == 1 && c.GetParameters()[0].ParameterType.IsInstanceOfType(properties));
            if (ctor != null) RegisteredRules.Add((IRule)ctor.Invoke(new object[] { properties }));
        }

        public RuleSetValidationResult ValidateTarget(IObjectSpace objectSpace, object target, ContextIdentifiers contextIDs)
        {
            return ValidateAllTargets(objectSpace, target == null ? Array.Empty<object>() : new[] { target }, contextIDs);
        }

        public RuleSetValidationResult ValidateAllTargets(IObjectSpace objectSpace, IEnumerable targets, ContextIdentifiers contextIDs)
        {
            var result = new RuleSetValidationResult();
            if (targets == null) return result;
            foreach (var target in targets)
            {
                if (target == null) continue;
                // Rules come only from Rule*Attribute declarations on each target's type,
                // registered as targets are met. Rules defined in the Validation node of the XAF
                // application model are never loaded by this rule set.
                RegisterRulesFromType(target.GetType());
                foreach (var rule in RegisteredRules.ToList())
                {
                    if (!rule.TargetContextIDs.Intersects(contextIDs)) continue;
                    var ruleResult = rule.Validate(target);
                    if (ruleResult.ValidationOutcome == ValidationOutcome.Skipped) continue;
                    result.Results.Add(new RuleSetValidationResultItem(target, contextIDs, rule, ruleResult));
                }
            }
            return result;
        }

        public bool ValidateAll(IObjectSpace objectSpace, IEnumerable targets, ContextIdentifiers contextIDs)
        {
            return ValidateAll(objectSpace, targets, contextIDs, null, null);
        }

        public bool ValidateAll(IObjectSpace objectSpace, IEnumerable targets, ContextIdentifiers contextIDs, ValidationFailedDelegate validationFailedDelegate, object sourceFrame)
        {
            var result = ValidateAllTargets(objectSpace, targets, contextIDs);
            bool successful = result.ValidationOutcome < ValidationOutcome.Error;
            var exception = successful ? null : new ValidationException(result);
            var args = new ValidationCompletedEventArgs(successful, exception);
            if (!successful) validationFailedDelegate?.Invoke(args);
            ValidationCompleted?.Invoke(this, args);
            if (!successful && !args.Handled) throw exception;
            return successful;
        }
    }

    /// <summary>Access to the application's rule set.</summary>
    public static partial class Validator
    {
        static readonly RuleSet defaultRuleSet = new RuleSet();

        /// <summary>The IRuleSet registered in the service provider, or the shared default rule set.</summary>
        public static IRuleSet GetService(IServiceProvider serviceProvider)
        {
            return serviceProvider?.GetService(typeof(IRuleSet)) as IRuleSet ?? defaultRuleSet;
        }

        public static IRuleSet RuleSet => defaultRuleSet;
    }
}
