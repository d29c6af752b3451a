// Stand-in for DevExpress criteria language (DevExpress.Data.Filtering): only the members Elledex calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace DevExpress.Data.Filtering
{
    public enum BinaryOperatorType
    {
        Equal, NotEqual, Greater, Less, LessOrEqual, GreaterOrEqual, Like,
        BitwiseAnd, BitwiseOr, BitwiseXor, Divide, Modulo, Multiply, Plus, Minus
    }

    public enum GroupOperatorType { And, Or }

    public enum UnaryOperatorType { BitwiseNot, Plus, Minus, Not, IsNull }

    /// <summary>
    /// Lists only a subset of the function names that DevExpress defines; the library also has math
    /// functions such as Abs and Sqrt, and these are absent here. The numeric value of a member can
    /// therefore differ from the library's, so rely on a member's name rather than its number.
    /// </summary>
    public enum FunctionOperatorType
    {
        None, Custom, Iif, IsNull, IsNullOrEmpty, Trim, Len, Substring, Upper, Lower, Concat,
        Contains, StartsWith, EndsWith, ToStr, ToInt, ToLong, ToDouble, ToDecimal, Now, Today, LocalDateTimeToday,
        Replace, Char, UtcNow,
        GetDate, GetYear, GetMonth, GetDay, GetHour, GetMinute, GetSecond, GetDayOfWeek, GetTimeOfDay,
        AddDays, AddHours, AddMinutes, AddSeconds, AddMonths, AddYears, AddTimeSpan,
        DateDiffDay, DateDiffHour, DateDiffMinute, DateDiffSecond, DateDiffMonth, DateDiffYear,
        LocalDateTimeNow, LocalDateTimeYesterday, LocalDateTimeTomorrow,
        LocalDateTimeLastWeek, LocalDateTimeThisWeek, LocalDateTimeNextWeek,
        LocalDateTimeLastMonth, LocalDateTimeThisMonth, LocalDateTimeNextMonth,
        LocalDateTimeLastYear, LocalDateTimeThisYear, LocalDateTimeNextYear
    }

    /// <summary>A function that criteria can call by name, e.g. CurrentUserId().</summary>
    public partial interface ICustomFunctionOperator
    {
        string Name { get; }
        object Evaluate(params object[] operands);
        Type ResultType(params Type[] operands);
    }

    public partial class CriteriaOperatorCollection : List<CriteriaOperator>
    {
        public CriteriaOperatorCollection() { }
        public CriteriaOperatorCollection(IEnumerable<CriteriaOperator> items) : base(items) { }
    }

    /// <summary>Base of every criteria node. ToString gives the criteria language text.</summary>
    public abstract partial class CriteriaOperator
    {
        static readonly Dictionary<string, ICustomFunctionOperator> customFunctions =
            new Dictionary<string, ICustomFunctionOperator>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterCustomFunction(ICustomFunctionOperator function)
        {
            if (function == null) throw new ArgumentNullException(nameof(function));
            lock (customFunctions) customFunctions[function.Name] = function;
        }

        public static bool UnregisterCustomFunction(string name)
        {
            lock (customFunctions) return customFunctions.Remove(name);
        }

        public static ICustomFunctionOperator GetCustomFunction(string functionName)
        {
            lock (customFunctions) return customFunctions.TryGetValue(functionName ?? "", out var f) ? f : null;
        }

        /// <summary>
        /// Parses criteria text into an operator tree (see CriteriaParser for the syntax); ? placeholders take the
        /// parameters in order. Returns null for null/empty/whitespace text; throws CriteriaParserException for invalid text.
        /// </summary>
        public static CriteriaOperator Parse(string criteria, params object[] parameters)
        {
            if (string.IsNullOrWhiteSpace(criteria)) return null;
            return CriteriaParser.Parse(criteria, parameters ?? Array.Empty<object>());
        }

        public static CriteriaOperator And(params CriteriaOperator[] operands) => Combine(GroupOperatorType.And, operands);
        public static CriteriaOperator And(IEnumerable<CriteriaOperator> operands) => Combine(GroupOperatorType.And, operands);
        public static CriteriaOperator Or(params CriteriaOperator[] operands) => Combine(GroupOperatorType.Or, operands);
        public static CriteriaOperator Or(IEnumerable<CriteriaOperator> operands) => Combine(GroupOperatorType.Or, operands);

        static CriteriaOperator Combine(GroupOperatorType type, IEnumerable<CriteriaOperator> operands)
        {
            // Nested groups of the same kind are flattened: And(And(a, b), c) gives a And b And c.
            var list = (operands ?? Enumerable.Empty<CriteriaOperator>()).Where(o => !ReferenceEquals(o, null))
                .SelectMany(o => o is GroupOperator g && g.OperatorType == type ? (IEnumerable<CriteriaOperator>)g.Operands : new[] { o }).ToList();
            if (list.Count == 0) return null;
            if (list.Count == 1) return list[0];
            return new GroupOperator(type, list);
        }

        /// <summary>Builds a criteria tree from a lambda (member access, comparisons, &&, ||, !, string methods, Any).</summary>
        public static CriteriaOperator FromLambda<T>(Expression<Func<T, bool>> expression)
            => LambdaCriteriaConverter.Convert(expression);

        public static CriteriaOperator FromLambda<T, TResult>(Expression<Func<T, TResult>> expression)
            => LambdaCriteriaConverter.Convert(expression);

        public static string ToString(CriteriaOperator criteria) => ReferenceEquals(criteria, null) ? string.Empty : criteria.ToString();

        public static bool CriterionEquals(CriteriaOperator left, CriteriaOperator right)
            => ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && !ReferenceEquals(right, null) && left.ToString() == right.ToString());

        /// <summary>The criteria text in the older (non-C#) style. Same text as ToString here.</summary>
        public string LegacyToString() => ToString();

        public abstract override string ToString();

        /// <summary>Evaluates this criteria against one object (property paths are read by reflection).</summary>
        public virtual object Evaluate(object target) => CriteriaEvaluator.Evaluate(this, target);

        /// <summary>True when the object satisfies this criteria (null criteria fits everything).</summary>
        public static bool Fit(CriteriaOperator criteria, object target)
            => ReferenceEquals(criteria, null) || CriteriaEvaluator.IsTrue(criteria.Evaluate(target));

        public static CriteriaOperator operator &(CriteriaOperator left, CriteriaOperator right) => And(left, right);
        public static CriteriaOperator operator |(CriteriaOperator left, CriteriaOperator right) => Or(left, right);
        public static CriteriaOperator operator !(CriteriaOperator operand) => new NotOperator(operand);
        public static bool operator true(CriteriaOperator c) => false;
        public static bool operator false(CriteriaOperator c) => false;

        internal static string ValueToString(object value)
        {
            switch (value)
            {
                case null: return "null";
                case string s: return "'" + s.Replace("'", "''") + "'";
                case bool b: return b ? "True" : "False";
                case Guid g: return "{" + g.ToString() + "}";
                case DateTime d:
                    if (d.TimeOfDay == TimeSpan.Zero) return "#" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "#";
                    return "#" + d.ToString(d.Millisecond == 0 && d.Ticks % TimeSpan.TicksPerMillisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "#";
                case TimeSpan ts: return "#" + ts.ToString("c", CultureInfo.InvariantCulture) + "#";
                case Enum e:
                    if (Enum.IsDefined(e.GetType(), e)) return "##Enum#" + e.GetType().FullName + "," + e + "#";
                    return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                case decimal m: return m.ToString(CultureInfo.InvariantCulture) + "m";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture) + "f";
                case double dbl:
                    var text = dbl.ToString("R", CultureInfo.InvariantCulture);
                    return text.IndexOfAny(new[] { '.', 'E', 'e' }) >= 0 ? text : text + ".0";
                case long l: return l.ToString(CultureInfo.InvariantCulture) + "L";
                case char ch: return "'" + (ch == '\'' ? "''" : ch.ToString()) + "'";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return "'" + value.ToString().Replace("'", "''") + "'";
            }
        }

        internal static string ArgumentToString(CriteriaOperator op) => ReferenceEquals(op, null) ? "null" : op.ToString();

        // Binding strength of a node in criteria text, weakest first (parentheses are added only where needed).
        internal static int Precedence(CriteriaOperator op)
        {
            switch (op)
            {
                case GroupOperator g: return g.Operands.Count <= 1 ? 8 : g.OperatorType == GroupOperatorType.Or ? 1 : 2;
                case UnaryOperator u when u.OperatorType == UnaryOperatorType.Not: return 3;
                case UnaryOperator u when u.OperatorType == UnaryOperatorType.IsNull: return 4;
                case UnaryOperator _: return 7;
                case InOperator _: case BetweenOperator _: return 4;
                case BinaryOperator b:
                    switch (b.OperatorType)
                    {
                        case BinaryOperatorType.Plus: case BinaryOperatorType.Minus: return 5;
                        case BinaryOperatorType.Multiply: case BinaryOperatorType.Divide: case BinaryOperatorType.Modulo: return 6;
                        default: return 4;
                    }
                default: return 8;
            }
        }

        /// <summary>The operand's text, in parentheses when it binds weaker than minPrecedence.</summary>
        internal static string OperandToString(CriteriaOperator op, int minPrecedence)
        {
            if (ReferenceEquals(op, null)) return "null";
            return Precedence(op) < minPrecedence ? "(" + op + ")" : op.ToString();
        }

        internal static string OperandToString(CriteriaOperator op) => OperandToString(op, 5);
    }

    public partial class OperandValue : CriteriaOperator
    {
        public OperandValue() { }
        public OperandValue(object value) { Value = value; }
        public virtual object Value { get; set; }
        public override string ToString() => ValueToString(Value);
    }

    public partial class ConstantValue : OperandValue
    {
        public ConstantValue() { }
        public ConstantValue(object value) : base(value) { }
    }

    public partial class OperandParameter : OperandValue
    {
        public OperandParameter() { }
        public OperandParameter(string parameterName) { ParameterName = parameterName; }
        public OperandParameter(string parameterName, object value) : base(value) { ParameterName = parameterName; }
        public string ParameterName { get; set; }
    }

    public partial class OperandProperty : CriteriaOperator
    {
        public OperandProperty() { }
        public OperandProperty(string propertyName) { PropertyName = propertyName; }
        public string PropertyName { get; set; }
        public override string ToString() => "[" + PropertyName + "]";
    }

    public partial class BinaryOperator : CriteriaOperator
    {
        public BinaryOperator() { }
        public BinaryOperator(CriteriaOperator leftOperand, CriteriaOperator rightOperand, BinaryOperatorType type)
        {
            LeftOperand = leftOperand; RightOperand = rightOperand; OperatorType = type;
        }
        public BinaryOperator(string propertyName, object value, BinaryOperatorType type)
            : this(new OperandProperty(propertyName), value as CriteriaOperator ?? new OperandValue(value), type) { }
        public BinaryOperator(string propertyName, object value) : this(propertyName, value, BinaryOperatorType.Equal) { }
        public BinaryOperator(string propertyName, int value) : this(propertyName, (object)value) { }
        public BinaryOperator(string propertyName, bool value) : this(propertyName, (object)value) { }
        public BinaryOperator(string propertyName, string value) : this(propertyName, (object)value) { }

        public CriteriaOperator LeftOperand { get; set; }
        public CriteriaOperator RightOperand { get; set; }
        public BinaryOperatorType OperatorType { get; set; }

        internal static string Symbol(BinaryOperatorType t) => t switch
        {
            BinaryOperatorType.Equal => "=",
            BinaryOperatorType.NotEqual => "<>",
            BinaryOperatorType.Greater => ">",
            BinaryOperatorType.Less => "<",
            BinaryOperatorType.LessOrEqual => "<=",
            BinaryOperatorType.GreaterOrEqual => ">=",
            BinaryOperatorType.Like => "Like",
            BinaryOperatorType.BitwiseAnd => "&",
            BinaryOperatorType.BitwiseOr => "|",
            BinaryOperatorType.BitwiseXor => "^",
            BinaryOperatorType.Divide => "/",
            BinaryOperatorType.Modulo => "%",
            BinaryOperatorType.Multiply => "*",
            BinaryOperatorType.Plus => "+",
            _ => "-",
        };

        public override string ToString()
        {
            int level = Precedence(this);
            // Comparisons take additive operands; + - * / % are left-associative.
            int left = level == 4 ? 5 : level, right = level == 4 ? 5 : level + 1;
            return OperandToString(LeftOperand, left) + " " + Symbol(OperatorType) + " " + OperandToString(RightOperand, right);
        }
    }

    public partial class GroupOperator : CriteriaOperator
    {
        public GroupOperator() { }
        public GroupOperator(params CriteriaOperator[] operands) : this(GroupOperatorType.And, operands) { }
        public GroupOperator(GroupOperatorType type, params CriteriaOperator[] operands) : this(type, (IEnumerable<CriteriaOperator>)operands) { }
        public GroupOperator(GroupOperatorType type, IEnumerable<CriteriaOperator> operands)
        {
            OperatorType = type;
            if (operands != null) Operands.AddRange(operands.Where(o => !ReferenceEquals(o, null)));
        }

        public GroupOperatorType OperatorType { get; set; }
        public CriteriaOperatorCollection Operands { get; } = new CriteriaOperatorCollection();

        public static CriteriaOperator Combine(GroupOperatorType type, params CriteriaOperator[] operands)
            => type == GroupOperatorType.And ? And(operands) : Or(operands);
        public static CriteriaOperator Combine(GroupOperatorType type, CriteriaOperator left, CriteriaOperator right)
            => type == GroupOperatorType.And ? And(left, right) : Or(left, right);

        public override string ToString()
            => string.Join(OperatorType == GroupOperatorType.And ? " And " : " Or ", Operands.Select(o => OperandToString(o, OperatorType == GroupOperatorType.And ? 3 : 2)));
    }

    public partial class InOperator : CriteriaOperator
    {
        public InOperator() { }
        public InOperator(CriteriaOperator leftOperand, IEnumerable<CriteriaOperator> operands)
        {
            LeftOperand = leftOperand;
            if (operands != null) Operands.AddRange(operands);
        }
        public InOperator(CriteriaOperator leftOperand, params CriteriaOperator[] operands) : this(leftOperand, (IEnumerable<CriteriaOperator>)operands) { }
        public InOperator(string propertyName, IEnumerable values)
            : this(new OperandProperty(propertyName), (values ?? new object[0]).Cast<object>().Select(v => v as CriteriaOperator ?? new OperandValue(v))) { }
        public InOperator(CriteriaOperator leftOperand, IEnumerable values)
            : this(leftOperand, (values ?? new object[0]).Cast<object>().Select(v => v as CriteriaOperator ?? new OperandValue(v))) { }

        public CriteriaOperator LeftOperand { get; set; }
        public CriteriaOperatorCollection Operands { get; } = new CriteriaOperatorCollection();

        public override string ToString() => OperandToString(LeftOperand, 5) + " In (" + string.Join(", ", Operands.Select(ArgumentToString)) + ")";
    }

    public partial class UnaryOperator : CriteriaOperator
    {
        public UnaryOperator() { }
        public UnaryOperator(UnaryOperatorType operatorType, CriteriaOperator operand) { OperatorType = operatorType; Operand = operand; }
        public UnaryOperator(UnaryOperatorType operatorType, string propertyName) : this(operatorType, new OperandProperty(propertyName)) { }
        public UnaryOperatorType OperatorType { get; set; }
        public CriteriaOperator Operand { get; set; }

        public override string ToString() => OperatorType switch
        {
            UnaryOperatorType.Not when Operand is UnaryOperator n && n.OperatorType == UnaryOperatorType.IsNull => OperandToString(n.Operand, 5) + " Is Not Null",
            UnaryOperatorType.Not => "Not " + OperandToString(Operand, 3),
            UnaryOperatorType.IsNull => OperandToString(Operand, 5) + " Is Null",
            UnaryOperatorType.Minus => "-" + OperandToString(Operand, 7),
            UnaryOperatorType.BitwiseNot => "~" + OperandToString(Operand, 7),
            _ => "+" + OperandToString(Operand, 7),
        };
    }

    public partial class NotOperator : UnaryOperator
    {
        public NotOperator() : base(UnaryOperatorType.Not, (CriteriaOperator)null) { }
        public NotOperator(CriteriaOperator operand) : base(UnaryOperatorType.Not, operand) { }
    }

    public partial class NullOperator : UnaryOperator
    {
        public NullOperator() : base(UnaryOperatorType.IsNull, (CriteriaOperator)null) { }
        public NullOperator(string propertyName) : base(UnaryOperatorType.IsNull, propertyName) { }
        public NullOperator(CriteriaOperator operand) : base(UnaryOperatorType.IsNull, operand) { }
    }

    public partial class BetweenOperator : CriteriaOperator
    {
        public BetweenOperator() { }
        public BetweenOperator(CriteriaOperator testExpression, CriteriaOperator beginExpression, CriteriaOperator endExpression)
        {
            TestExpression = testExpression; BeginExpression = beginExpression; EndExpression = endExpression;
        }
        public BetweenOperator(string propertyName, object beginValue, object endValue)
            : this(new OperandProperty(propertyName), new OperandValue(beginValue), new OperandValue(endValue)) { }
        public CriteriaOperator TestExpression { get; set; }
        public CriteriaOperator BeginExpression { get; set; }
        public CriteriaOperator EndExpression { get; set; }
        public override string ToString() => OperandToString(TestExpression, 5) + " Between(" + ArgumentToString(BeginExpression) + ", " + ArgumentToString(EndExpression) + ")";
    }

    public partial class FunctionOperator : CriteriaOperator
    {
        public FunctionOperator() { }
        public FunctionOperator(FunctionOperatorType type, params CriteriaOperator[] operands) : this(type, (IEnumerable<CriteriaOperator>)operands) { }
        public FunctionOperator(FunctionOperatorType type, IEnumerable<CriteriaOperator> operands)
        {
            OperatorType = type;
            if (operands != null) Operands.AddRange(operands);
        }
        public FunctionOperator(string customFunctionName, params CriteriaOperator[] operands)
            : this(FunctionOperatorType.Custom, new CriteriaOperator[] { new OperandValue(customFunctionName) }.Concat(operands ?? new CriteriaOperator[0])) { }

        public FunctionOperatorType OperatorType { get; set; }
        public CriteriaOperatorCollection Operands { get; } = new CriteriaOperatorCollection();

        public override string ToString()
        {
            if (OperatorType == FunctionOperatorType.Custom && Operands.Count > 0 && Operands[0] is OperandValue name)
                return name.Value + "(" + string.Join(", ", Operands.Skip(1).Select(ArgumentToString)) + ")";
            return OperatorType + "(" + string.Join(", ", Operands.Select(ArgumentToString)) + ")";
        }
    }

    public enum Aggregate { Exists, Count, Max, Min, Avg, Sum, Single }

    /// <summary>Collection[condition].Aggregate(expression), e.g. PhoneNumbers[Number = ?].</summary>
    public partial class AggregateOperand : CriteriaOperator
    {
        public AggregateOperand() { }
        public AggregateOperand(OperandProperty collectionProperty, CriteriaOperator aggregatedExpression, Aggregate type, CriteriaOperator condition)
        {
            CollectionProperty = collectionProperty; AggregatedExpression = aggregatedExpression; AggregateType = type; Condition = condition;
        }
        public AggregateOperand(string collectionProperty, Aggregate type, CriteriaOperator condition)
            : this(new OperandProperty(collectionProperty), null, type, condition) { }
        public OperandProperty CollectionProperty { get; set; }
        public CriteriaOperator AggregatedExpression { get; set; }
        public Aggregate AggregateType { get; set; }
        public CriteriaOperator Condition { get; set; }

        public override string ToString()
        {
            var s = CollectionProperty + "[" + (ReferenceEquals(Condition, null) ? "" : Condition.ToString()) + "]";
            if (AggregateType == Aggregate.Exists && ReferenceEquals(AggregatedExpression, null)) return s;
            return s + "." + AggregateType + "(" + (ReferenceEquals(AggregatedExpression, null) ? "" : AggregatedExpression.ToString()) + ")";
        }
    }

    /// <summary>[&lt;Type&gt;][condition].Aggregate(expression): all objects of a persistent type (in the target's session) that fit the condition.</summary>
    public partial class JoinOperand : CriteriaOperator
    {
        public JoinOperand() { }
        public JoinOperand(string joinTypeName, CriteriaOperator condition) : this(joinTypeName, condition, Aggregate.Exists, null) { }
        public JoinOperand(string joinTypeName, CriteriaOperator condition, Aggregate type, CriteriaOperator aggregatedExpression)
        {
            JoinTypeName = joinTypeName; Condition = condition; AggregateType = type; AggregatedExpression = aggregatedExpression;
        }
        public string JoinTypeName { get; set; }
        public CriteriaOperator Condition { get; set; }
        public Aggregate AggregateType { get; set; }
        public CriteriaOperator AggregatedExpression { get; set; }

        public override string ToString()
        {
            var s = "[<" + JoinTypeName + ">][" + (ReferenceEquals(Condition, null) ? "" : Condition.ToString()) + "]";
            if (AggregateType == Aggregate.Exists && ReferenceEquals(AggregatedExpression, null)) return s;
            return s + "." + AggregateType + "(" + (ReferenceEquals(AggregatedExpression, null) ? "" : AggregatedExpression.ToString()) + ")";
        }
    }

    public partial class ContainsOperator : AggregateOperand
    {
        public ContainsOperator() { }
        public ContainsOperator(string collectionProperty, CriteriaOperator condition) : base(collectionProperty, Aggregate.Exists, condition) { }
        public ContainsOperator(OperandProperty collectionProperty, CriteriaOperator condition) : base(collectionProperty, null, Aggregate.Exists, condition) { }
    }
}
