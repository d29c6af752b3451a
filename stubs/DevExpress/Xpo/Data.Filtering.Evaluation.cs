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
        public static bool IsTrue(object value)
        {
            if (value is bool b) return b;
            if (value == null || value is DBNull) return false;
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is InvalidCastException || e is FormatException) { return false; }
        }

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
                if (current is DevExpress.Xpo.PersistentBase pb) { current = pb.GetMemberValue(part); continue; }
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
                    if (g.OperatorType == GroupOperatorType.And) return g.Operands.All(o => IsTrue(Evaluate(o, target)));
                    return g.Operands.Any(o => IsTrue(Evaluate(o, target)));
                case BinaryOperator b: return EvaluateBinary(b.OperatorType, Evaluate(b.LeftOperand, target), Evaluate(b.RightOperand, target));
                case UnaryOperator u:
                    var operand = Evaluate(u.Operand, target);
                    switch (u.OperatorType)
                    {
                        case UnaryOperatorType.Not: return !IsTrue(operand);
                        case UnaryOperatorType.IsNull: return operand == null || operand is DBNull;
                        case UnaryOperatorType.Minus: return Negate(operand);
                        case UnaryOperatorType.BitwiseNot: return operand == null ? null : (object)~Convert.ToInt64(operand, CultureInfo.InvariantCulture);
                        default: return operand;
                    }
                case InOperator i:
                    var left = Evaluate(i.LeftOperand, target);
                    return i.Operands.Any(o => AreEqual(left, Evaluate(o, target)));
                case BetweenOperator bt:
                    var val = Evaluate(bt.TestExpression, target);
                    return Compare(val, Evaluate(bt.BeginExpression, target)) >= 0 && Compare(val, Evaluate(bt.EndExpression, target)) <= 0;
                case AggregateOperand a:
                    return RunAggregate(ReadPath(target, a.CollectionProperty?.PropertyName) as IEnumerable, target, a.Condition, a.AggregatedExpression, a.AggregateType);
                case JoinOperand j:
                    return RunAggregate(JoinedObjects(j.JoinTypeName, target), target, j.Condition, j.AggregatedExpression, j.AggregateType);
                case FunctionOperator f: return EvaluateFunction(f, target);
                default: return op.Evaluate(target);
            }
        }

        static object Negate(object v) => v switch
        {
            null => null,
            int i => -i,
            long l => -l,
            double d => -d,
            float f => -f,
            decimal m => -m,
            short sh => -sh,
            TimeSpan ts => ts.Negate(),
            _ => -Convert.ToDecimal(v, CultureInfo.InvariantCulture),
        };

        /// <summary>Stored objects of the persistent type named in [&lt;Type&gt;] (short or full name), from the target's session.</summary>
        static IEnumerable JoinedObjects(string typeName, object target)
        {
            var session = (target as DevExpress.Xpo.PersistentBase)?.Session
                ?? (parents != null ? parents.OfType<DevExpress.Xpo.PersistentBase>().Select(p => p.Session).LastOrDefault(s => s != null) : null);
            var type = FindPersistentType(typeName, target);
            if (session == null || type == null) return new object[0];
            return session.QueryObjects(type, null).ToList();
        }

        static readonly Dictionary<string, Type> joinTypes = new Dictionary<string, Type>();

        static Type FindPersistentType(string typeName, object target)
        {
            lock (joinTypes)
            {
                if (joinTypes.TryGetValue(typeName, out var t)) return t;
                // The target's own assembly first, then all loaded assemblies; full name before short name.
                var assemblies = new[] { target?.GetType().Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies()).Where(a => a != null).Distinct();
                Type found = null;
                foreach (var asm in assemblies)
                {
                    Type[] types;
                    try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                    found = types.FirstOrDefault(x => x.FullName == typeName && typeof(DevExpress.Xpo.PersistentBase).IsAssignableFrom(x))
                        ?? types.FirstOrDefault(x => x.Name == typeName && typeof(DevExpress.Xpo.PersistentBase).IsAssignableFrom(x));
                    if (found != null) break;
                }
                if (found != null) joinTypes[typeName] = found;
                return found;
            }
        }

        static object RunAggregate(IEnumerable collection, object target, CriteriaOperator condition, CriteriaOperator expression, Aggregate type)
        {
            (parents ??= new List<object>()).Add(target);
            List<object> items, values;
            try
            {
                items = collection == null ? new List<object>() : collection.Cast<object>()
                    .Where(x => ReferenceEquals(condition, null) || IsTrue(Evaluate(condition, x))).ToList();
                values = ReferenceEquals(expression, null) ? items : items.Select(x => Evaluate(expression, x)).ToList();
            }
            finally { parents.RemoveAt(parents.Count - 1); }
            switch (type)
            {
                case Aggregate.Exists: return items.Count > 0;
                case Aggregate.Count: return items.Count;
                case Aggregate.Single: return values.SingleOrDefault();
                case Aggregate.Max: return values.Where(v => v != null).OrderByDescending(v => v, Comparer<object>.Create(Compare)).FirstOrDefault();
                case Aggregate.Min: return values.Where(v => v != null).OrderBy(v => v, Comparer<object>.Create(Compare)).FirstOrDefault();
                case Aggregate.Sum: return values.Where(v => v != null).Aggregate((object)0, (acc, v) => EvaluateBinary(BinaryOperatorType.Plus, acc, v));
                default:
                    var nums = values.Where(v => v != null).Select(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)).ToList();
                    return nums.Count == 0 ? null : (object)nums.Average();
            }
        }

        static object EvaluateFunction(FunctionOperator f, object target)
        {
            var args = f.Operands.Select(o => Evaluate(o, target)).ToArray();
            object A(int i) => i < args.Length ? args[i] : null;
            string S(int i) => A(i)?.ToString();
            DateTime? D(int i) => A(i) is DateTime d ? d : A(i) is DateTimeOffset o ? o.LocalDateTime : A(i) == null ? (DateTime?)null : Convert.ToDateTime(A(i), CultureInfo.InvariantCulture);
            double N(int i) => Convert.ToDouble(A(i), CultureInfo.InvariantCulture);
            var today = DateTime.Today;
            switch (f.OperatorType)
            {
                case FunctionOperatorType.Iif:
                    for (int i = 0; i + 1 < args.Length; i += 2)
                        if (IsTrue(args[i])) return args[i + 1];
                    return args.Length % 2 == 1 ? args[args.Length - 1] : null;
                case FunctionOperatorType.IsNull: return args.Length > 1 ? (A(0) ?? A(1)) : (object)(A(0) == null || A(0) is DBNull);
                case FunctionOperatorType.IsNullOrEmpty: return string.IsNullOrEmpty(S(0));
                case FunctionOperatorType.Trim: return S(0)?.Trim();
                case FunctionOperatorType.Len: return S(0)?.Length;
                case FunctionOperatorType.Upper: return S(0)?.ToUpper();
                case FunctionOperatorType.Lower: return S(0)?.ToLower();
                case FunctionOperatorType.Concat: return string.Concat(args.Select(a => a?.ToString()));
                case FunctionOperatorType.Substring:
                    var s = S(0); if (s == null) return null;
                    int start = Math.Max(0, Math.Min(Convert.ToInt32(A(1)), s.Length));
                    return args.Length > 2 ? s.Substring(start, Math.Max(0, Math.Min(Convert.ToInt32(A(2)), s.Length - start))) : s.Substring(start);
                case FunctionOperatorType.Replace:
                    if (S(0) == null || string.IsNullOrEmpty(S(1))) return S(0);
                    return S(0).Replace(S(1), S(2) ?? "");
                case FunctionOperatorType.Char: return A(0) == null ? null : (object)Convert.ToChar(Convert.ToInt32(A(0), CultureInfo.InvariantCulture));
                case FunctionOperatorType.Contains: return S(0) != null && S(1) != null && S(0).IndexOf(S(1), StringComparison.OrdinalIgnoreCase) >= 0;
                case FunctionOperatorType.StartsWith: return S(0) != null && S(1) != null && S(0).StartsWith(S(1), StringComparison.OrdinalIgnoreCase);
                case FunctionOperatorType.EndsWith: return S(0) != null && S(1) != null && S(0).EndsWith(S(1), StringComparison.OrdinalIgnoreCase);
                case FunctionOperatorType.ToStr: return S(0);
                case FunctionOperatorType.ToInt: return A(0) == null ? null : (object)Convert.ToInt32(A(0), CultureInfo.InvariantCulture);
                case FunctionOperatorType.ToLong: return A(0) == null ? null : (object)Convert.ToInt64(A(0), CultureInfo.InvariantCulture);
                case FunctionOperatorType.ToDouble: return A(0) == null ? null : (object)Convert.ToDouble(A(0), CultureInfo.InvariantCulture);
                case FunctionOperatorType.ToDecimal: return A(0) == null ? null : (object)Convert.ToDecimal(A(0), CultureInfo.InvariantCulture);
                case FunctionOperatorType.Now: case FunctionOperatorType.LocalDateTimeNow: return DateTime.Now;
                case FunctionOperatorType.UtcNow: return DateTime.UtcNow;
                case FunctionOperatorType.Today:
                case FunctionOperatorType.LocalDateTimeToday: return today;
                case FunctionOperatorType.LocalDateTimeYesterday: return today.AddDays(-1);
                case FunctionOperatorType.LocalDateTimeTomorrow: return today.AddDays(1);
                case FunctionOperatorType.LocalDateTimeThisWeek: return StartOfWeek(today);
                case FunctionOperatorType.LocalDateTimeLastWeek: return StartOfWeek(today).AddDays(-7);
                case FunctionOperatorType.LocalDateTimeNextWeek: return StartOfWeek(today).AddDays(7);
                case FunctionOperatorType.LocalDateTimeThisMonth: return new DateTime(today.Year, today.Month, 1);
                case FunctionOperatorType.LocalDateTimeLastMonth: return new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                case FunctionOperatorType.LocalDateTimeNextMonth: return new DateTime(today.Year, today.Month, 1).AddMonths(1);
                case FunctionOperatorType.LocalDateTimeThisYear: return new DateTime(today.Year, 1, 1);
                case FunctionOperatorType.LocalDateTimeLastYear: return new DateTime(today.Year - 1, 1, 1);
                case FunctionOperatorType.LocalDateTimeNextYear: return new DateTime(today.Year + 1, 1, 1);
                case FunctionOperatorType.GetDate: return D(0)?.Date;
                case FunctionOperatorType.GetYear: return D(0)?.Year;
                case FunctionOperatorType.GetMonth: return D(0)?.Month;
                case FunctionOperatorType.GetDay: return D(0)?.Day;
                case FunctionOperatorType.GetHour: return D(0)?.Hour;
                case FunctionOperatorType.GetMinute: return D(0)?.Minute;
                case FunctionOperatorType.GetSecond: return D(0)?.Second;
                case FunctionOperatorType.GetDayOfWeek: return D(0) == null ? null : (object)(int)D(0).Value.DayOfWeek;
                case FunctionOperatorType.GetTimeOfDay: return D(0)?.TimeOfDay;
                case FunctionOperatorType.AddDays: return D(0) == null || A(1) == null ? null : (object)D(0).Value.AddDays(N(1));
                case FunctionOperatorType.AddHours: return D(0) == null || A(1) == null ? null : (object)D(0).Value.AddHours(N(1));
                case FunctionOperatorType.AddMinutes: return D(0) == null || A(1) == null ? null : (object)D(0).Value.AddMinutes(N(1));
                case FunctionOperatorType.AddSeconds: return D(0) == null || A(1) == null ? null : (object)D(0).Value.AddSeconds(N(1));
                case FunctionOperatorType.AddMonths: return D(0) == null || A(1) == null ? null : (object)D(0).Value.AddMonths(Convert.ToInt32(A(1), CultureInfo.InvariantCulture));
                case FunctionOperatorType.AddYears: return D(0) == null || A(1) == null ? null : (object)D(0).Value.AddYears(Convert.ToInt32(A(1), CultureInfo.InvariantCulture));
                case FunctionOperatorType.AddTimeSpan: return D(0) == null || !(A(1) is TimeSpan span) ? null : (object)D(0).Value.Add(span);
                // DateDiffXxx(start, end): the number of unit boundaries between start and end.
                case FunctionOperatorType.DateDiffDay: return Diff(D(0), D(1), d => d.Date, TimeSpan.TicksPerDay);
                case FunctionOperatorType.DateDiffHour: return Diff(D(0), D(1), d => new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0), TimeSpan.TicksPerHour);
                case FunctionOperatorType.DateDiffMinute: return Diff(D(0), D(1), d => new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0), TimeSpan.TicksPerMinute);
                case FunctionOperatorType.DateDiffSecond: return Diff(D(0), D(1), d => new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, d.Second), TimeSpan.TicksPerSecond);
                case FunctionOperatorType.DateDiffMonth: return D(0) == null || D(1) == null ? null : (object)((D(1).Value.Year - D(0).Value.Year) * 12 + D(1).Value.Month - D(0).Value.Month);
                case FunctionOperatorType.DateDiffYear: return D(0) == null || D(1) == null ? null : (object)(D(1).Value.Year - D(0).Value.Year);
                case FunctionOperatorType.Custom:
                    var name = S(0);
                    var rest = args.Skip(1).ToArray();
                    var fn = CriteriaOperator.GetCustomFunction(name);
                    if (fn != null) return fn.Evaluate(rest);
                    return EvaluateUnregisteredFunction(name, rest);
                // Function types with no case here, such as Abs or Round, give null in this stub.
                // DevExpress computes a result for them.
                default: return null;
            }
        }

        static DateTime StartOfWeek(DateTime day)
        {
            var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
            return day.Date.AddDays(-(((int)day.DayOfWeek - (int)first + 7) % 7));
        }

        static object Diff(DateTime? start, DateTime? end, Func<DateTime, DateTime> truncate, long ticksPerUnit)
        {
            if (start == null || end == null) return null;
            return (int)((truncate(end.Value).Ticks - truncate(start.Value).Ticks) / ticksPerUnit);
        }

        /// <summary>
        /// XAF functions the product calls in criteria, for when their module did not register them:
        /// IsCurrentUserId(id) compares with the registered CurrentUserId(); IsNewObject(obj) asks the object's session.
        /// Other unknown functions give null (unknown).
        /// </summary>
        static object EvaluateUnregisteredFunction(string name, object[] args)
        {
            if (string.Equals(name, "IsCurrentUserId", StringComparison.OrdinalIgnoreCase))
            {
                var current = CriteriaOperator.GetCustomFunction("CurrentUserId")?.Evaluate();
                return current != null && args.Length > 0 && AreEqual(args[0], current);
            }
            if (string.Equals(name, "IsNewObject", StringComparison.OrdinalIgnoreCase))
                return args.Length > 0 && args[0] is DevExpress.Xpo.PersistentBase pb && (pb.Session?.IsNewObject(pb) ?? true);
            return null;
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
            if (left == null || right == null || left is DBNull || right is DBNull) return null;
            if (type == BinaryOperatorType.Plus && (left is string || right is string || left is char || right is char)) return left.ToString() + right;
            // Dates and time spans: DateTime +/- TimeSpan, DateTime - DateTime, TimeSpan +/- TimeSpan.
            if (left is DateTime || left is TimeSpan || right is TimeSpan)
            {
                switch (type)
                {
                    case BinaryOperatorType.Plus when left is DateTime ld && right is TimeSpan rt: return ld + rt;
                    case BinaryOperatorType.Plus when left is TimeSpan lt && right is DateTime rd: return rd + lt;
                    case BinaryOperatorType.Plus when left is TimeSpan lt2 && right is TimeSpan rt2: return lt2 + rt2;
                    case BinaryOperatorType.Minus when left is DateTime ld2 && right is TimeSpan rt3: return ld2 - rt3;
                    case BinaryOperatorType.Minus when left is DateTime ld3 && right is DateTime rd2: return ld3 - rd2;
                    case BinaryOperatorType.Minus when left is TimeSpan lt3 && right is TimeSpan rt4: return lt3 - rt4;
                }
                return null;
            }
            if (left is Enum) left = Convert.ToInt64(left, CultureInfo.InvariantCulture);
            if (right is Enum) right = Convert.ToInt64(right, CultureInfo.InvariantCulture);
            if (left is bool lb) left = lb ? 1 : 0;
            if (right is bool rb) right = rb ? 1 : 0;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                // C#-like promotion: double/float win, then decimal, then long, else int (integer division for integers).
                if (left is double || right is double || left is float || right is float)
                {
                    double l = Convert.ToDouble(left, inv), r = Convert.ToDouble(right, inv);
                    switch (type)
                    {
                        case BinaryOperatorType.Plus: return l + r;
                        case BinaryOperatorType.Minus: return l - r;
                        case BinaryOperatorType.Multiply: return l * r;
                        case BinaryOperatorType.Divide: return r == 0 ? (object)null : l / r;
                        case BinaryOperatorType.Modulo: return r == 0 ? (object)null : l % r;
                    }
                }
                else if (left is decimal || right is decimal || !IsIntegral(left) || !IsIntegral(right))
                {
                    decimal l = Convert.ToDecimal(left, inv), r = Convert.ToDecimal(right, inv);
                    switch (type)
                    {
                        case BinaryOperatorType.Plus: return l + r;
                        case BinaryOperatorType.Minus: return l - r;
                        case BinaryOperatorType.Multiply: return l * r;
                        case BinaryOperatorType.Divide: return r == 0 ? (object)null : l / r;
                        case BinaryOperatorType.Modulo: return r == 0 ? (object)null : l % r;
                    }
                }
                else
                {
                    long l = Convert.ToInt64(left, inv), r = Convert.ToInt64(right, inv);
                    bool asInt = !(left is long || right is long || left is ulong || right is ulong || left is uint || right is uint);
                    object Fit(long v) => asInt && v >= int.MinValue && v <= int.MaxValue ? (object)(int)v : v;
                    switch (type)
                    {
                        case BinaryOperatorType.Plus: return Fit(l + r);
                        case BinaryOperatorType.Minus: return Fit(l - r);
                        case BinaryOperatorType.Multiply: return Fit(l * r);
                        case BinaryOperatorType.Divide: return r == 0 ? null : Fit(l / r);
                        case BinaryOperatorType.Modulo: return r == 0 ? null : Fit(l % r);
                        case BinaryOperatorType.BitwiseAnd: return Fit(l & r);
                        case BinaryOperatorType.BitwiseOr: return Fit(l | r);
                        case BinaryOperatorType.BitwiseXor: return Fit(l ^ r);
                    }
                }
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
            {
                return null;
            }
            return null;
        }

        static bool IsIntegral(object v) => v is byte || v is sbyte || v is short || v is ushort || v is int || v is uint || v is long || v is ulong;

        static bool Like(string value, string pattern)
        {
            if (value == null || pattern == null) return false;
            var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".").Replace("\\*", ".*") + "$";
            return System.Text.RegularExpressions.Regex.IsMatch(value, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        }

        static object Normalize(object value, object other)
        {
            if (value is Enum e && !(other is Enum) && !(other is string)) return Convert.ToInt64(e, CultureInfo.InvariantCulture);
            if (value is string s && other is Guid && Guid.TryParse(s, out var g)) return g;
            // An enum literal whose type was not loaded at parse time is kept as its value name.
            if (value is string n && other is Enum oe && Enum.GetNames(oe.GetType()).Contains(n, StringComparer.OrdinalIgnoreCase))
                return Enum.Parse(oe.GetType(), n, true);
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
            return left is DevExpress.Xpo.PersistentBase l && right is DevExpress.Xpo.PersistentBase r && SameStoredObject(l, r);
        }

        /// <summary>Two sessions' instances of one stored object (as a database compares the keys).</summary>
        public static bool SameStoredObject(DevExpress.Xpo.PersistentBase left, DevExpress.Xpo.PersistentBase right)
            => (left.GetType().IsInstanceOfType(right) || right.GetType().IsInstanceOfType(left))
                && !left.Session.IsNewObject(left) && !right.Session.IsNewObject(right)
                && Equals(left.Session.GetKeyValue(left), right.Session.GetKeyValue(right));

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
            // Expression shapes not listed above, such as Math calls, throw here. DevExpress
            // FromLambda turns many such shapes into criteria functions.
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
            // A collection's own Contains (List<T>.Contains(x.Field)) is an IN of its values, like Enumerable.Contains.
            if (m.Name == "Contains" && call.Object != null && call.Arguments.Count == 1 && !DependsOnParameter(call.Object))
                return new InOperator(Visit(call.Arguments[0]), ((IEnumerable)EvaluateClosure(call.Object) ?? new object[0]).Cast<object>().Select(v => (CriteriaOperator)new OperandValue(v)));
            if (m.DeclaringType?.Name == "CurrentUserIdOperator" && m.Name == "CurrentUserId")
                return new FunctionOperator("CurrentUserId");
            // String methods not handled above, such as Substring or Replace, and other calls
            // throw in this stub. DevExpress FromLambda maps such calls to their criteria
            // functions.
            throw new NotSupportedException("Method not supported in criteria: " + m);
        }

        static Expression StripQuote(Expression e) => e.NodeType == ExpressionType.Quote ? ((UnaryExpression)e).Operand : e;
    }
}
