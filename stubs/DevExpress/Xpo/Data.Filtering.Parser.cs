// Stand-in for the DevExpress criteria language parser (DevExpress.Data.Filtering): turns criteria text into an operator tree.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DevExpress.Data.Filtering
{
    /// <summary>Thrown by CriteriaOperator.Parse for text that is not valid criteria syntax.</summary>
    public partial class CriteriaParserException : Exception
    {
        public CriteriaParserException(string message) : base(message) { }
        public CriteriaParserException(string message, int line, int column) : base(message) { Line = line; Column = column; }
        public int Line { get; }
        public int Column { get; }
    }

    /// <summary>
    /// Recursive descent parser for the criteria syntax. Precedence, lowest first:
    /// Or/|| ; And/&amp;&amp; ; Not/! ; comparisons (= == &lt;&gt; != &lt; &lt;= &gt; &gt;= Like, Is [Not] Null, [Not] In (...),
    /// [Not] Between(a, b)) ; + - ; * / % ; unary - + ~ ; operands. Keywords are case-insensitive.
    /// Operands: [Path] or Path.With.Dots (^ = the enclosing object, &lt;Type&gt;Member = cast), 'text' ('' escapes a quote),
    /// numbers (optional suffix m/f/d/L/u...), #date# or #time span#, ##Enum#Full.Type.Name,Value#, {guid}, True/False/Null,
    /// ? (next positional parameter), @Name (named parameter), Function(args), Path[condition] and Path[condition].Count()/
    /// .Exists()/.Sum(expr)/.Max(expr)/.Min(expr)/.Avg(expr)/.Single(expr), Path.Max(expr), [&lt;Type&gt;][condition].Aggregate(...).
    /// </summary>
    internal sealed class CriteriaParser
    {
        static readonly string[] Aggregates = { "Count", "Exists", "Sum", "Max", "Min", "Avg", "Single" };

        readonly string text;
        readonly object[] parameters;
        int pos;
        int nextParameter;

        CriteriaParser(string text, object[] parameters)
        {
            this.text = text;
            this.parameters = parameters ?? Array.Empty<object>();
        }

        public static CriteriaOperator Parse(string text, object[] parameters)
        {
            var p = new CriteriaParser(text, parameters);
            var result = p.ParseOr();
            p.SkipWs();
            if (p.pos < p.text.Length) throw p.Error("Unexpected '" + p.text[p.pos] + "'");
            return result;
        }

        CriteriaParserException Error(string message)
        {
            int line = 1, col = 1;
            for (int i = 0; i < pos && i < text.Length; i++) { if (text[i] == '\n') { line++; col = 1; } else col++; }
            return new CriteriaParserException($"{message} at line {line}, column {col} in criteria: {text}", line, col);
        }

        // ---- low level ----
        void SkipWs() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }

        char Peek(int offset = 0) => pos + offset < text.Length ? text[pos + offset] : '\0';

        bool TrySymbol(string symbol)
        {
            SkipWs();
            if (string.CompareOrdinal(text, pos, symbol, 0, symbol.Length) != 0) return false;
            pos += symbol.Length;
            return true;
        }

        void Expect(string symbol)
        {
            if (!TrySymbol(symbol)) throw Error("'" + symbol + "' expected");
        }

        static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';
        static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>The keyword at the current position (whole word, case-insensitive), without consuming it.</summary>
        bool AtKeyword(string keyword)
        {
            SkipWs();
            if (pos + keyword.Length > text.Length) return false;
            if (string.Compare(text, pos, keyword, 0, keyword.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
            int end = pos + keyword.Length;
            return end >= text.Length || !IsIdentPart(text[end]);
        }

        bool TryKeyword(string keyword)
        {
            if (!AtKeyword(keyword)) return false;
            pos += keyword.Length;
            return true;
        }

        // ---- grammar ----
        CriteriaOperator ParseOr()
        {
            var left = ParseAnd();
            var list = new List<CriteriaOperator> { left };
            while (TryKeyword("Or") || TrySymbol("||")) list.Add(ParseAnd());
            return list.Count == 1 ? left : new GroupOperator(GroupOperatorType.Or, list);
        }

        CriteriaOperator ParseAnd()
        {
            var left = ParseNot();
            var list = new List<CriteriaOperator> { left };
            while (TryKeyword("And") || TrySymbol("&&")) list.Add(ParseNot());
            return list.Count == 1 ? left : new GroupOperator(GroupOperatorType.And, list);
        }

        CriteriaOperator ParseNot()
        {
            SkipWs();
            if (TryKeyword("Not")) return new NotOperator(ParseNot());
            if (Peek() == '!' && Peek(1) != '=') { pos++; return new NotOperator(ParseNot()); }
            return ParseComparison();
        }

        CriteriaOperator ParseComparison()
        {
            var left = ParseAdditive();
            SkipWs();
            if (TryKeyword("Is"))
            {
                bool not = TryKeyword("Not");
                if (!TryKeyword("Null")) throw Error("'Null' expected after 'Is'");
                var isNull = new NullOperator(left);
                return not ? new NotOperator(isNull) : (CriteriaOperator)isNull;
            }
            int save = pos;
            bool negate = false;
            if (TryKeyword("Not"))
            {
                if (AtKeyword("In") || AtKeyword("Like") || AtKeyword("Between")) negate = true;
                else pos = save;
            }
            CriteriaOperator result = null;
            if (TryKeyword("In"))
            {
                Expect("(");
                var items = new List<CriteriaOperator>();
                SkipWs();
                if (Peek() != ')')
                {
                    do items.Add(ParseOr()); while (TrySymbol(","));
                }
                Expect(")");
                result = new InOperator(left, items);
            }
            else if (TryKeyword("Between"))
            {
                Expect("(");
                var begin = ParseOr();
                Expect(",");
                var end = ParseOr();
                Expect(")");
                result = new BetweenOperator(left, begin, end);
            }
            else if (TryKeyword("Like")) result = new BinaryOperator(left, ParseAdditive(), BinaryOperatorType.Like);
            else
            {
                BinaryOperatorType? type = null;
                if (TrySymbol("==") || TrySymbol("=")) type = BinaryOperatorType.Equal;
                else if (TrySymbol("<>") || TrySymbol("!=")) type = BinaryOperatorType.NotEqual;
                else if (TrySymbol("<=")) type = BinaryOperatorType.LessOrEqual;
                else if (TrySymbol(">=")) type = BinaryOperatorType.GreaterOrEqual;
                else if (TrySymbol("<")) type = BinaryOperatorType.Less;
                else if (TrySymbol(">")) type = BinaryOperatorType.Greater;
                if (type == null) return left;
                result = new BinaryOperator(left, ParseAdditive(), type.Value);
            }
            return negate ? new NotOperator(result) : result;
        }

        CriteriaOperator ParseAdditive()
        {
            var left = ParseMultiplicative();
            while (true)
            {
                SkipWs();
                if (Peek() == '+') { pos++; left = new BinaryOperator(left, ParseMultiplicative(), BinaryOperatorType.Plus); }
                else if (Peek() == '-') { pos++; left = new BinaryOperator(left, ParseMultiplicative(), BinaryOperatorType.Minus); }
                else return left;
            }
        }

        CriteriaOperator ParseMultiplicative()
        {
            var left = ParseUnary();
            while (true)
            {
                SkipWs();
                if (Peek() == '*') { pos++; left = new BinaryOperator(left, ParseUnary(), BinaryOperatorType.Multiply); }
                else if (Peek() == '/') { pos++; left = new BinaryOperator(left, ParseUnary(), BinaryOperatorType.Divide); }
                else if (Peek() == '%') { pos++; left = new BinaryOperator(left, ParseUnary(), BinaryOperatorType.Modulo); }
                else return left;
            }
        }

        CriteriaOperator ParseUnary()
        {
            SkipWs();
            char c = Peek();
            if (c == '-')
            {
                pos++;
                var operand = ParseUnary();
                // A minus sign before a number literal gives the negative number itself.
                if (operand is OperandValue v && !(operand is OperandParameter) && IsNumber(v.Value)) return new OperandValue(Negate(v.Value));
                return new UnaryOperator(UnaryOperatorType.Minus, operand);
            }
            if (c == '+') { pos++; return new UnaryOperator(UnaryOperatorType.Plus, ParseUnary()); }
            if (c == '~') { pos++; return new UnaryOperator(UnaryOperatorType.BitwiseNot, ParseUnary()); }
            return ParsePrimary();
        }

        static bool IsNumber(object v) => v is int || v is long || v is double || v is decimal || v is float || v is uint || v is ulong || v is short || v is byte;

        static object Negate(object v) => v switch
        {
            int i => (object)(-i),
            long l => -l,
            double d => -d,
            decimal m => -m,
            float f => -f,
            _ => -Convert.ToDecimal(v, CultureInfo.InvariantCulture),
        };

        CriteriaOperator ParsePrimary()
        {
            SkipWs();
            if (pos >= text.Length) throw Error("Operand expected");
            char c = Peek();
            switch (c)
            {
                case '(':
                    pos++;
                    var inner = ParseOr();
                    Expect(")");
                    return inner;
                case '\'': return new OperandValue(ReadString());
                case '#': return new OperandValue(ReadHashLiteral());
                case '{': return new OperandValue(ReadGuid());
                case '?':
                    pos++;
                    if (nextParameter < parameters.Length)
                    {
                        var value = parameters[nextParameter++];
                        return value as CriteriaOperator ?? new OperandValue(value);
                    }
                    nextParameter++;
                    return new OperandValue(null);
                case '@':
                    pos++;
                    return new OperandParameter(ReadIdentifier());
                case '[':
                    pos++;
                    int close = text.IndexOf(']', pos);
                    if (close < 0) throw Error("']' expected");
                    var name = text.Substring(pos, close - pos).Trim();
                    pos = close + 1;
                    return ParseAfterProperty(name);
            }
            if (char.IsDigit(c) || (c == '.' && char.IsDigit(Peek(1)))) return new OperandValue(ReadNumber());
            if (IsIdentStart(c) || c == '^')
            {
                int start = pos;
                var path = ReadPath();
                if (path.Length == 0) throw Error("Operand expected");
                if (!path.Contains('.'))
                {
                    switch (path.ToLowerInvariant())
                    {
                        case "true": return new OperandValue(true);
                        case "false": return new OperandValue(false);
                        case "null": return new OperandValue(null);
                        case "this": return new OperandProperty("This");
                    }
                }
                SkipWs();
                if (Peek() == '(')
                {
                    int dot = path.LastIndexOf('.');
                    if (dot > 0)
                    {
                        var aggName = path.Substring(dot + 1);
                        var agg = Aggregates.FirstOrDefault(a => string.Equals(a, aggName, StringComparison.OrdinalIgnoreCase));
                        if (agg != null)
                        {
                            var expression = ReadAggregateArgument();
                            return new AggregateOperand(new OperandProperty(path.Substring(0, dot)), expression, (Aggregate)Enum.Parse(typeof(Aggregate), agg), null);
                        }
                    }
                    if (path.Contains('.')) { pos = start; throw Error("Unknown function '" + path + "'"); }
                    return ParseFunction(path);
                }
                return ParseAfterProperty(path);
            }
            throw Error("Unexpected '" + c + "'");
        }

        /// <summary>After a property: an optional [condition] and .Aggregate(expression).</summary>
        CriteriaOperator ParseAfterProperty(string path)
        {
            bool isJoin = path.StartsWith("<") && path.EndsWith(">");
            SkipWs();
            CriteriaOperator condition = null;
            bool hasCondition = false;
            if (Peek() == '[')
            {
                pos++;
                hasCondition = true;
                SkipWs();
                if (Peek() != ']') condition = ParseOr();
                Expect("]");
            }
            int save = pos;
            SkipWs();
            if (Peek() == '.' && (hasCondition || isJoin || IsAggregateCallAhead()))
            {
                pos++;
                SkipWs();
                var name = ReadIdentifier();
                var agg = Aggregates.FirstOrDefault(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
                SkipWs();
                if (agg == null || Peek() != '(') throw Error("Aggregate function (Count, Exists, Sum, Max, Min, Avg, Single) expected");
                var expression = ReadAggregateArgument();
                var type = (Aggregate)Enum.Parse(typeof(Aggregate), agg);
                if (isJoin) return new JoinOperand(path.Substring(1, path.Length - 2), condition, type, expression);
                return new AggregateOperand(new OperandProperty(path), expression, type, condition);
            }
            pos = save;
            if (isJoin) return new JoinOperand(path.Substring(1, path.Length - 2), condition, Aggregate.Exists, null);
            if (hasCondition) return new AggregateOperand(new OperandProperty(path), null, Aggregate.Exists, condition);
            return new OperandProperty(path);
        }

        /// <summary>True when ".Count(" (or another aggregate name and an opening parenthesis) follows.</summary>
        bool IsAggregateCallAhead()
        {
            int save = pos;
            try
            {
                if (Peek() != '.') return false;
                pos++;
                SkipWs();
                if (!IsIdentStart(Peek())) return false;
                var name = ReadIdentifier();
                SkipWs();
                return Peek() == '(' && Aggregates.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            }
            finally { pos = save; }
        }

        CriteriaOperator ReadAggregateArgument()
        {
            Expect("(");
            SkipWs();
            CriteriaOperator expression = null;
            if (Peek() != ')') expression = ParseOr();
            Expect(")");
            return expression;
        }

        CriteriaOperator ParseFunction(string name)
        {
            Expect("(");
            var args = new List<CriteriaOperator>();
            SkipWs();
            if (Peek() != ')')
            {
                do args.Add(ParseOr()); while (TrySymbol(","));
            }
            Expect(")");
            if (Enum.TryParse(name, true, out FunctionOperatorType type) && type != FunctionOperatorType.None && type != FunctionOperatorType.Custom
                && !char.IsDigit(name[0]))
                return new FunctionOperator(type, args);
            // Anything else is a custom function (e.g. CurrentUserId()); it is looked up by name when evaluated.
            return new FunctionOperator(name, args.ToArray());
        }

        // ---- tokens ----
        string ReadIdentifier()
        {
            SkipWs();
            int start = pos;
            if (pos < text.Length && IsIdentStart(text[pos])) pos++;
            else throw Error("Name expected");
            while (pos < text.Length && IsIdentPart(text[pos])) pos++;
            return text.Substring(start, pos - start);
        }

        /// <summary>A.B.C, ^.A, A.&lt;Type&gt;B (a cast segment only after a dot).</summary>
        string ReadPath()
        {
            var sb = new StringBuilder();
            while (true)
            {
                if (Peek() == '^') { pos++; sb.Append('^'); }
                else if (Peek() == '<' && sb.Length > 0)
                {
                    int close = text.IndexOf('>', pos);
                    if (close < 0) throw Error("'>' expected");
                    sb.Append(text, pos, close - pos + 1);
                    pos = close + 1;
                    sb.Append(ReadIdentifier());
                }
                else sb.Append(ReadIdentifier());
                if (Peek() == '.' && (IsIdentStart(Peek(1)) || Peek(1) == '^' || Peek(1) == '<'))
                {
                    pos++;
                    sb.Append('.');
                    continue;
                }
                return sb.ToString();
            }
        }

        string ReadString()
        {
            var sb = new StringBuilder();
            pos++; // opening quote
            while (true)
            {
                if (pos >= text.Length) throw Error("Unterminated string");
                char c = text[pos++];
                if (c == '\'')
                {
                    if (Peek() == '\'') { sb.Append('\''); pos++; continue; }
                    return sb.ToString();
                }
                sb.Append(c);
            }
        }

        object ReadGuid()
        {
            int close = text.IndexOf('}', pos);
            if (close < 0) throw Error("'}' expected");
            var s = text.Substring(pos + 1, close - pos - 1).Trim();
            if (!Guid.TryParse(s, out var g)) throw Error("Invalid guid {" + s + "}");
            pos = close + 1;
            return g;
        }

        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd H:mm", "yyyy-MM-dd H:mm:ss",
        };

        object ReadHashLiteral()
        {
            if (Peek(1) == '#')
            {
                // ##Enum#Full.Type.Name,Value#
                int hash = text.IndexOf('#', pos + 2);
                if (hash < 0) throw Error("Invalid literal");
                var kind = text.Substring(pos + 2, hash - pos - 2);
                int end = text.IndexOf('#', hash + 1);
                if (end < 0 || !string.Equals(kind, "Enum", StringComparison.OrdinalIgnoreCase)) throw Error("Unknown ## literal '" + kind + "'");
                var body = text.Substring(hash + 1, end - hash - 1);
                pos = end + 1;
                int comma = body.LastIndexOf(',');
                if (comma < 0) throw Error("##Enum#Type,Value# expected");
                return EnumLiteral.Resolve(body.Substring(0, comma).Trim(), body.Substring(comma + 1).Trim());
            }
            int close = text.IndexOf('#', pos + 1);
            if (close < 0) throw Error("'#' expected");
            var s = text.Substring(pos + 1, close - pos - 1).Trim();
            pos = close + 1;
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            if (TimeSpan.TryParse(s, CultureInfo.InvariantCulture, out var ts)) return ts;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            throw Error("Invalid date or time span #" + s + "#");
        }

        object ReadNumber()
        {
            int start = pos;
            while (char.IsDigit(Peek())) pos++;
            bool isReal = false;
            if (Peek() == '.' && char.IsDigit(Peek(1))) { isReal = true; pos++; while (char.IsDigit(Peek())) pos++; }
            if ((Peek() == 'e' || Peek() == 'E') && (char.IsDigit(Peek(1)) || ((Peek(1) == '+' || Peek(1) == '-') && char.IsDigit(Peek(2)))))
            {
                isReal = true; pos += 2;
                while (char.IsDigit(Peek())) pos++;
            }
            var s = text.Substring(start, pos - start);
            int suffixStart = pos;
            while (char.IsLetter(Peek())) pos++;
            var suffix = text.Substring(suffixStart, pos - suffixStart).ToLowerInvariant();
            var inv = CultureInfo.InvariantCulture;
            try
            {
                switch (suffix)
                {
                    case "m": return decimal.Parse(s, NumberStyles.Float, inv);
                    case "f": return float.Parse(s, NumberStyles.Float, inv);
                    case "d": return double.Parse(s, NumberStyles.Float, inv);
                    case "l": return long.Parse(s, inv);
                    case "u": return uint.Parse(s, inv);
                    case "ul": case "lu": return ulong.Parse(s, inv);
                    case "s": return short.Parse(s, inv);
                    case "b": return byte.Parse(s, inv);
                    case "": break;
                    default: pos = suffixStart; throw Error("Unknown number suffix '" + suffix + "'");
                }
                if (isReal) return double.Parse(s, NumberStyles.Float, inv);
                if (int.TryParse(s, NumberStyles.None, inv, out var i)) return i;
                if (long.TryParse(s, NumberStyles.None, inv, out var l)) return l;
                return decimal.Parse(s, NumberStyles.Float, inv);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                throw Error("Invalid number '" + s + suffix + "'");
            }
        }
    }

    /// <summary>Resolves ##Enum#Type,Value# literals to enum values.</summary>
    internal static class EnumLiteral
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        /// <summary>The enum value, or the value name as text when the enum type is not loaded (compared by name then).</summary>
        public static object Resolve(string typeName, string valueName)
        {
            var type = FindType(typeName);
            if (type != null)
            {
                try { return Enum.Parse(type, valueName, true); } catch (ArgumentException) { }
            }
            return valueName;
        }

        static Type FindType(string typeName)
        {
            lock (types)
            {
                if (types.TryGetValue(typeName, out var cached) && cached != null) return cached;
                Type found = Type.GetType(typeName, false);
                if (found == null)
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        try { found = asm.GetType(typeName, false); } catch { }
                        if (found != null) break;
                    }
                }
                if (found != null && found.IsEnum) { types[typeName] = found; return found; }
                return null;
            }
        }
    }
}
