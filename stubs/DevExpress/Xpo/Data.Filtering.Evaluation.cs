// Stand-in for DevExpress criteria evaluation and lambda-to-criteria conversion (DevExpress.Data.Filtering): internal helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DevExpress.Data.Filtering
{
    /// <summary>Evaluates a criteria tree against one object; property paths are read by reflection.</summary>
    internal static class CriteriaEvaluator
    {
        public static bool IsTrue(object value) => value is bool b ? b : value != null && !(value is DBNull) && Convert.ToBoolean(value, CultureInfo.InvariantCulture);

        // Objects outside the current collection condition: "^" in a path means the enclosing one.
        [ThreadStatic] static List<object> parents;

        public static object ReadPath(object target, string path)
        {
            if (string.IsNullOrEmpty(path) || path == "This") return target;
            object current = target;
            int up = 0;
            foreach (var rawPart in path.Split('.'))
            {
                if (rawPart == "^")
                {
                    up++;
                    current = parents != null && parents.Count >= up ? parents[parents.Count - up] : null;
                    continue;
                }
                if (current == null) return null;
                var part = rawPart;
                // "<Type>Member" casts in a path: the runtime type already has the member.
                if (part.StartsWith("<") && part.Contains(">")) part = part.Substring(part.IndexOf('>') + 1);
                if (part == "This") continue;
                var type = current.GetType();
                var prop = type.GetProperty(part, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if (prop != null && prop.GetIndexParameters().Length == 0) { current = prop.GetValue(current, null); continue; }
                var field = FindField(type, part);
                if (field != null) { current = field.GetValue(current); continue; }
                if (current is DevExpress.Xpo.PersistentBase pb) { current = pb.GetStoredValue(part); continue; }
                return null;
            }
            return current;
        }

        static FieldInfo FindField(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        public static object Evaluate(CriteriaOperator op, object target)
        {
            switch (op)
            {
                case null: return null;
                case OperandValue v: return v.Value;
                case OperandProperty p: return ReadPath(target, p.PropertyName);
                case GroupOperator g:
                    // Criteria text that is not parsed yet does not restrict (TODO(issue 3)).
                    if (g.OperatorType == GroupOperatorType.And) return g.Operands.All(o => o is ParsedCriteriaOperator || IsTrue(Evaluate(o, target)));
                    return g.Operands.Any(o => o is ParsedCriteriaOperator || IsTrue(Evaluate(o, target)));
                case BinaryOperator b: return EvaluateBinary(b.OperatorType, Evaluate(b.LeftOperand, target), Evaluate(b.RightOperand, target));
                case UnaryOperator u:
                    var operand = Evaluate(u.Operand, target);
                    switch (u.OperatorType)
                    {
                        case UnaryOperatorType.Not: return !IsTrue(operand);
                        case UnaryOperatorType.IsNull: return operand == null || operand is DBNull;
                        case UnaryOperatorType.Minus: return operand == null ? null : (object)(-Convert.ToDecimal(operand, CultureInfo.InvariantCulture));
                        default: return operand;
                    }
                case InOperator i:
                    var left = Evaluate(i.LeftOperand, target);
                    return i.Operands.Any(o => AreEqual(left, Evaluate(o, target)));
                case BetweenOperator bt:
                    var val = Evaluate(bt.TestExpression, target);
                    return Compare(val, Evaluate(bt.BeginExpression, target)) >= 0 && Compare(val, Evaluate(bt.EndExpression, target)) <= 0;
                case AggregateOperand a: return EvaluateAggregate(a, target);
                case FunctionOperator f: return EvaluateFunction(f, target);
                default: return op.Evaluate(target);
            }
        }

        static object EvaluateAggregate(AggregateOperand a, object target)
        {
            var collection = ReadPath(target, a.CollectionProperty?.PropertyName) as IEnumerable;
            (parents ??= new List<object>()).Add(target);
            List<object> items, values;
            try
            {
                items = collection == null ? new List<object>() : collection.Cast<object>()
                    .Where(x => ReferenceEquals(a.Condition, null) || IsTrue(Evaluate(a.Condition, x))).ToList();
                values = ReferenceEquals(a.AggregatedExpression, null) ? items : items.Select(x => Evaluate(a.AggregatedExpression, x)).ToList();
            }
            finally { parents.RemoveAt(parents.Count - 1); }
            switch (a.AggregateType)
            {
                case Aggregate.Exists: return items.Count > 0;
                case Aggregate.Count: return items.Count;
                case Aggregate.Single: return values.SingleOrDefault();
                case Aggregate.Max: return values.Where(v => v != null).OrderByDescending(v => v, Comparer<object>.Create(Compare)).FirstOrDefault();
                case Aggregate.Min: return values.Where(v => v != null).OrderBy(v => v, Comparer<object>.Create(Compare)).FirstOrDefault();
                case Aggregate.Sum: return values.Where(v => v != null).Sum(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture));
                default:
                    var nums = values.Where(v => v != null).Select(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)).ToList();
                    return nums.Count == 0 ? null : (object)nums.Average();
            }
        }

        static object EvaluateFunction(FunctionOperator f, object target)
        {
            var args = f.Operands.Select(o => Evaluate(o, target)).ToArray();
            string S(int i) => i < args.Length ? args[i]?.ToString() : null;
            switch (f.OperatorType)
            {
                case FunctionOperatorType.Iif:
                    for (int i = 0; i + 1 < args.Length; i += 2)
                        if (IsTrue(args[i])) return args[i + 1];
                    return args.Length % 2 == 1 ? args[args.Length - 1] : null;
                case FunctionOperatorType.IsNull: return args.Length > 1 ? (args[0] ?? args[1]) : (object)(args.Length == 0 || args[0] == null);
                case FunctionOperatorType.IsNullOrEmpty: return string.IsNullOrEmpty(S(0));
                case FunctionOperatorType.Trim: return S(0)?.Trim();
                case FunctionOperatorType.Len: return S(0)?.Length;
                case FunctionOperatorType.Upper: return S(0)?.ToUpper();
                case FunctionOperatorType.Lower: return S(0)?.ToLower();
                case FunctionOperatorType.Concat: return string.Concat(args.Select(a => a?.ToString()));
                case FunctionOperatorType.Substring:
                    var s = S(0); if (s == null) return null;
                    int start = Convert.ToInt32(args[1]);
                    return args.Length > 2 ? s.Substring(start, Math.Min(Convert.ToInt32(args[2]), s.Length - start)) : s.Substring(start);
                case FunctionOperatorType.Contains: return S(0) != null && S(1) != null && S(0).IndexOf(S(1), StringComparison.OrdinalIgnoreCase) >= 0;
                case FunctionOperatorType.StartsWith: return S(0) != null && S(1) != null && S(0).StartsWith(S(1), StringComparison.OrdinalIgnoreCase);
                case FunctionOperatorType.EndsWith: return S(0) != null && S(1) != null && S(0).EndsWith(S(1), StringComparison.OrdinalIgnoreCase);
                case FunctionOperatorType.ToStr: return S(0);
                case FunctionOperatorType.ToInt: return args[0] == null ? null : (object)Convert.ToInt32(args[0], CultureInfo.InvariantCulture);
                case FunctionOperatorType.ToLong: return args[0] == null ? null : (object)Convert.ToInt64(args[0], CultureInfo.InvariantCulture);
                case FunctionOperatorType.ToDouble: return args[0] == null ? null : (object)Convert.ToDouble(args[0], CultureInfo.InvariantCulture);
                case FunctionOperatorType.ToDecimal: return args[0] == null ? null : (object)Convert.ToDecimal(args[0], CultureInfo.InvariantCulture);
                case FunctionOperatorType.Now: return DateTime.Now;
                case FunctionOperatorType.Today:
                case FunctionOperatorType.LocalDateTimeToday: return DateTime.Today;
                case FunctionOperatorType.Custom:
                    var fn = CriteriaOperator.GetCustomFunction(S(0));
                    return fn?.Evaluate(args.Skip(1).ToArray());
                default: return null;
            }
        }

        public static object EvaluateBinary(BinaryOperatorType type, object left, object right)
        {
            switch (type)
            {
                case BinaryOperatorType.Equal: return AreEqual(left, right);
                case BinaryOperatorType.NotEqual: return !AreEqual(left, right);
                case BinaryOperatorType.Greater: return left != null && right != null && Compare(left, right) > 0;
                case BinaryOperatorType.GreaterOrEqual: return left != null && right != null && Compare(left, right) >= 0;
                case BinaryOperatorType.Less: return left != null && right != null && Compare(left, right) < 0;
                case BinaryOperatorType.LessOrEqual: return left != null && right != null && Compare(left, right) <= 0;
                case BinaryOperatorType.Like: return Like(left?.ToString(), right?.ToString());
            }
            if (left == null || right == null) return null;
            if (type == BinaryOperatorType.Plus && (left is string || right is string)) return left.ToString() + right;
            decimal l = Convert.ToDecimal(left, CultureInfo.InvariantCulture), r = Convert.ToDecimal(right, CultureInfo.InvariantCulture);
            switch (type)
            {
                case BinaryOperatorType.Plus: return l + r;
                case BinaryOperatorType.Minus: return l - r;
                case BinaryOperatorType.Multiply: return l * r;
                case BinaryOperatorType.Divide: return r == 0 ? (object)null : l / r;
                case BinaryOperatorType.Modulo: return r == 0 ? (object)null : l % r;
                case BinaryOperatorType.BitwiseAnd: return (long)l & (long)r;
                case BinaryOperatorType.BitwiseOr: return (long)l | (long)r;
                default: return (long)l ^ (long)r;
            }
        }

        static bool Like(string value, string pattern)
        {
            if (value == null || pattern == null) return false;
            var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".").Replace("\\*", ".*") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(value, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        }

        static object Normalize(object value, object other)
        {
            if (value is Enum e && !(other is Enum)) return Convert.ToInt64(e, CultureInfo.InvariantCulture);
            if (value is string s && other is Guid && Guid.TryParse(s, out var g)) return g;
            return value;
        }

        public static bool AreEqual(object left, object right)
        {
            if (left is DBNull) left = null;
            if (right is DBNull) right = null;
            if (left == null || right == null) return left == null && right == null;
            left = Normalize(left, right); right = Normalize(right, left);
            if (left.Equals(right)) return true;
            if (IsNumeric(left) && IsNumeric(right))
                return Convert.ToDecimal(left, CultureInfo.InvariantCulture) == Convert.ToDecimal(right, CultureInfo.InvariantCulture);
            return false;
        }

        static bool IsNumeric(object v) => v is byte || v is sbyte || v is short || v is ushort || v is int || v is uint || v is long || v is ulong || v is float || v is double || v is decimal || v is Enum;

        public static int Compare(object left, object right)
        {
            if (left == null) return right == null ? 0 : -1;
            if (right == null) return 1;
            left = Normalize(left, right); right = Normalize(right, left);
            if (IsNumeric(left) && IsNumeric(right))
                return Convert.ToDecimal(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(right, CultureInfo.InvariantCulture));
            if (left is IComparable c && left.GetType() == right.GetType()) return c.CompareTo(right);
            if (left is IComparable c2)
            {
                try { return c2.CompareTo(Convert.ChangeType(right, left.GetType(), CultureInfo.InvariantCulture)); } catch { }
            }
            return string.Compare(left.ToString(), right.ToString(), StringComparison.Ordinal);
        }
    }

    /// <summary>Turns a LINQ expression into a criteria tree for the shapes the product writes in FromLambda.</summary>
    internal sealed class LambdaCriteriaConverter
    {
        readonly List<ParameterExpression> parameters = new List<ParameterExpression>();

        public static CriteriaOperator Convert(LambdaExpression lambda)
        {
            var c = new LambdaCriteriaConverter();
            c.parameters.Add(lambda.Parameters[0]);
            return c.Visit(lambda.Body);
        }

        bool DependsOnParameter(Expression e)
        {
            var finder = new ParameterFinder(parameters);
            finder.Visit(e);
            return finder.Found;
        }

        sealed class ParameterFinder : ExpressionVisitor
        {
            readonly List<ParameterExpression> ps;
            public bool Found;
            public ParameterFinder(List<ParameterExpression> ps) { this.ps = ps; }
            protected override Expression VisitParameter(ParameterExpression node) { if (ps.Contains(node)) Found = true; return node; }
        }

        static object EvaluateClosure(Expression e) => Expression.Lambda(e).Compile().DynamicInvoke();

        static Expression StripConvert(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked || e.NodeType == ExpressionType.TypeAs)
                e = ((UnaryExpression)e).Operand;
            return e;
        }

        string MemberPath(Expression e)
        {
            e = StripConvert(e);
            if (e is ParameterExpression p)
            {
                int depth = parameters.Count - 1 - parameters.IndexOf(p);
                return depth <= 0 ? "" : string.Join(".", Enumerable.Repeat("^", depth));
            }
            if (e is MemberExpression m && m.Expression != null)
            {
                var parent = MemberPath(m.Expression);
                if (parent == null) return null;
                return parent.Length == 0 ? m.Member.Name : parent + "." + m.Member.Name;
            }
            return null;
        }

        CriteriaOperator Visit(Expression e)
        {
            if (!DependsOnParameter(e)) return new OperandValue(EvaluateClosure(e));
            switch (e.NodeType)
            {
                case ExpressionType.AndAlso: return CriteriaOperator.And(Visit(((BinaryExpression)e).Left), Visit(((BinaryExpression)e).Right));
                case ExpressionType.OrElse: return CriteriaOperator.Or(Visit(((BinaryExpression)e).Left), Visit(((BinaryExpression)e).Right));
                case ExpressionType.Not: return new NotOperator(Visit(((UnaryExpression)e).Operand));
                case ExpressionType.Convert:
                case ExpressionType.ConvertChecked:
                case ExpressionType.TypeAs: return Visit(((UnaryExpression)e).Operand);
                case ExpressionType.Parameter:
                case ExpressionType.MemberAccess:
                    var path = MemberPath(e);
                    if (path != null) return new OperandProperty(path.Length == 0 ? "This" : path);
                    break;
                case ExpressionType.Conditional:
                    var ce = (ConditionalExpression)e;
                    return new FunctionOperator(FunctionOperatorType.Iif, Visit(ce.Test), Visit(ce.IfTrue), Visit(ce.IfFalse));
                case ExpressionType.Coalesce:
                    return new FunctionOperator(FunctionOperatorType.IsNull, Visit(((BinaryExpression)e).Left), Visit(((BinaryExpression)e).Right));
                case ExpressionType.Call: return VisitCall((MethodCallExpression)e);
            }
            if (e is BinaryExpression be)
            {
                var type = be.NodeType switch
                {
                    ExpressionType.Equal => BinaryOperatorType.Equal,
                    ExpressionType.NotEqual => BinaryOperatorType.NotEqual,
                    ExpressionType.GreaterThan => BinaryOperatorType.Greater,
                    ExpressionType.GreaterThanOrEqual => BinaryOperatorType.GreaterOrEqual,
                    ExpressionType.LessThan => BinaryOperatorType.Less,
                    ExpressionType.LessThanOrEqual => BinaryOperatorType.LessOrEqual,
                    ExpressionType.Add => BinaryOperatorType.Plus,
                    ExpressionType.Subtract => BinaryOperatorType.Minus,
                    ExpressionType.Multiply => BinaryOperatorType.Multiply,
                    ExpressionType.Divide => BinaryOperatorType.Divide,
                    ExpressionType.Modulo => BinaryOperatorType.Modulo,
                    ExpressionType.And => BinaryOperatorType.BitwiseAnd,
                    ExpressionType.Or => BinaryOperatorType.BitwiseOr,
                    _ => throw new NotSupportedException("Expression not supported in criteria: " + e),
                };
                var left = Visit(be.Left); var right = Visit(be.Right);
                if (type == BinaryOperatorType.Equal && right is OperandValue rv && rv.Value == null) return new NullOperator(left);
                if (type == BinaryOperatorType.NotEqual && right is OperandValue rv2 && rv2.Value == null) return new NotOperator(new NullOperator(left));
                return new BinaryOperator(left, right, type);
            }
            throw new NotSupportedException("Expression not supported in criteria: " + e);
        }

        CriteriaOperator VisitCall(MethodCallExpression call)
        {
            var m = call.Method;
            if (m.DeclaringType == typeof(string))
            {
                switch (m.Name)
                {
                    case "IsNullOrEmpty": return new FunctionOperator(FunctionOperatorType.IsNullOrEmpty, Visit(call.Arguments[0]));
                    case "IsNullOrWhiteSpace": return new FunctionOperator(FunctionOperatorType.IsNullOrEmpty, new FunctionOperator(FunctionOperatorType.Trim, Visit(call.Arguments[0])));
                    case "Contains": return new FunctionOperator(FunctionOperatorType.Contains, Visit(call.Object), Visit(call.Arguments[0]));
                    case "StartsWith": return new FunctionOperator(FunctionOperatorType.StartsWith, Visit(call.Object), Visit(call.Arguments[0]));
                    case "EndsWith": return new FunctionOperator(FunctionOperatorType.EndsWith, Visit(call.Object), Visit(call.Arguments[0]));
                    case "ToLower": case "ToLowerInvariant": return new FunctionOperator(FunctionOperatorType.Lower, Visit(call.Object));
                    case "ToUpper": case "ToUpperInvariant": return new FunctionOperator(FunctionOperatorType.Upper, Visit(call.Object));
                    case "Trim": return new FunctionOperator(FunctionOperatorType.Trim, Visit(call.Object));
                    case "Concat": return new FunctionOperator(FunctionOperatorType.Concat, call.Arguments.Select(Visit));
                    case "Equals" when call.Object != null: return new BinaryOperator(Visit(call.Object), Visit(call.Arguments[0]), BinaryOperatorType.Equal);
                }
            }
            if (m.Name == "ToString" && call.Arguments.Count == 0) return new FunctionOperator(FunctionOperatorType.ToStr, Visit(call.Object));
            if (m.Name == "Equals" && call.Object != null && call.Arguments.Count == 1)
                return new BinaryOperator(Visit(call.Object), Visit(call.Arguments[0]), BinaryOperatorType.Equal);
            if (m.DeclaringType == typeof(Enumerable) || m.DeclaringType == typeof(Queryable))
            {
                var source = call.Arguments[0];
                if (m.Name == "Contains" && !DependsOnParameter(source))
                    return new InOperator(Visit(call.Arguments[1]), ((IEnumerable)EvaluateClosure(source) ?? new object[0]).Cast<object>().Select(v => (CriteriaOperator)new OperandValue(v)));
                var collection = new OperandProperty(MemberPath(source) ?? throw new NotSupportedException("Collection not supported in criteria: " + source));
                CriteriaOperator condition = null;
                if (call.Arguments.Count > 1)
                {
                    var inner = (LambdaExpression)StripQuote(call.Arguments[1]);
                    parameters.Add(inner.Parameters[0]);
                    try { condition = Visit(inner.Body); } finally { parameters.RemoveAt(parameters.Count - 1); }
                }
                switch (m.Name)
                {
                    case "Any": return new AggregateOperand(collection, null, Aggregate.Exists, condition);
                    case "Count": return new AggregateOperand(collection, null, Aggregate.Count, condition);
                    case "All": return new NotOperator(new AggregateOperand(collection, null, Aggregate.Exists, new NotOperator(condition)));
                }
            }
            if (m.DeclaringType?.Name == "CurrentUserIdOperator" && m.Name == "CurrentUserId")
                return new FunctionOperator("CurrentUserId");
            throw new NotSupportedException("Method not supported in criteria: " + m);
        }

        static Expression StripQuote(Expression e) => e.NodeType == ExpressionType.Quote ? ((UnaryExpression)e).Operand : e;
    }
}
