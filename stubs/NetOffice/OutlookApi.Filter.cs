// Stand-in for Outlook's item filters (Items.Find/Restrict, MAPIFolder.GetTable): a small evaluator for the
// Jet ("[Start] >= '...'") and DASL ("@SQL=\"schema\" is not null") filters Elledex passes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NetOffice.OutlookApi
{
    internal sealed class ItemFilter
    {
        private readonly List<string> _tokens;
        private int _pos;
        private readonly Node _root;

        private ItemFilter(string filter)
        {
            // Outlook treats @SQL= filters as DASL and all others as Jet, each with its own rules.
            // This stub drops the prefix and parses both with one grammar.
            var text = filter.Trim();
            if (text.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(5);
            _tokens = Tokenize(text);
            _root = _tokens.Count == 0 ? null : ParseOr();
            if (_pos < _tokens.Count)
                throw new ArgumentException($"Cannot parse filter near '{_tokens[_pos]}': {filter}");
        }

        public static ItemFilter Parse(string filter) => new ItemFilter(filter ?? string.Empty);

        public bool Matches(OutlookItem item) => _root == null || _root.Eval(item);

        private abstract class Node
        {
            public abstract bool Eval(OutlookItem item);
        }

        private sealed class AndNode : Node
        {
            public Node Left, Right;
            public override bool Eval(OutlookItem item) => Left.Eval(item) && Right.Eval(item);
        }

        private sealed class OrNode : Node
        {
            public Node Left, Right;
            public override bool Eval(OutlookItem item) => Left.Eval(item) || Right.Eval(item);
        }

        private sealed class NotNode : Node
        {
            public Node Inner;
            public override bool Eval(OutlookItem item) => !Inner.Eval(item);
        }

        private sealed class CompareNode : Node
        {
            public string Property;
            public string Operator;
            public string Literal;

            public override bool Eval(OutlookItem item)
            {
                var found = item.TryGetFilterValue(Property, out var value);
                switch (Operator)
                {
                    case "IS NULL": return !found || value == null || (value is string s0 && s0.Length == 0);
                    case "IS NOT NULL": return found && value != null && !(value is string s1 && s1.Length == 0);
                }
                if (!found) return false;
                if (Operator == "LIKE")
                    return Like(Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty, Literal);
                if (Operator == "CI_STARTSWITH")
                    return (Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty).StartsWith(Literal, StringComparison.CurrentCultureIgnoreCase);
                if (Operator == "CI_PHRASEMATCH")
                    return (Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty).IndexOf(Literal, StringComparison.CurrentCultureIgnoreCase) >= 0;
                var cmp = CompareValues(value, Literal);
                switch (Operator)
                {
                    case "=": return cmp == 0;
                    case "<>": return cmp != 0;
                    case "<": return cmp < 0;
                    case "<=": return cmp <= 0;
                    case ">": return cmp > 0;
                    case ">=": return cmp >= 0;
                }
                throw new ArgumentException("Unknown filter operator " + Operator);
            }

            private static bool Like(string value, string pattern)
            {
                // '%' is the DASL wildcard; the match is case-insensitive.
                var regex = "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("%", ".*") + "$";
                return System.Text.RegularExpressions.Regex.IsMatch(value, regex, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
            }

            private static int CompareValues(object value, string literal)
            {
                switch (value)
                {
                    case DateTime dt:
                        // In Outlook, DASL date comparisons are done in UTC and Jet ones in local
                        // time. This stub parses the literal the same way for both kinds of filter
                        // (current culture first, then invariant) and compares it with the item's
                        // value without converting it.
                        if (DateTime.TryParse(literal, CultureInfo.CurrentCulture, DateTimeStyles.None, out var d1)
                            || DateTime.TryParse(literal, CultureInfo.InvariantCulture, DateTimeStyles.None, out d1))
                            return dt.CompareTo(d1);
                        break;
                    case bool b:
                        var lb = literal == "1" || literal.Equals("true", StringComparison.OrdinalIgnoreCase);
                        return b.CompareTo(lb);
                    case Enum e:
                        if (double.TryParse(literal, NumberStyles.Any, CultureInfo.InvariantCulture, out var ed))
                            return Convert.ToDouble(e, CultureInfo.InvariantCulture).CompareTo(ed);
                        return string.Compare(e.ToString(), literal, StringComparison.OrdinalIgnoreCase);
                    case IConvertible c when !(value is string):
                        if (double.TryParse(literal, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
                            return Convert.ToDouble(c, CultureInfo.InvariantCulture).CompareTo(n);
                        break;
                }
                return string.Compare(Convert.ToString(value, CultureInfo.CurrentCulture), literal, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        private string Peek => _pos < _tokens.Count ? _tokens[_pos] : null;

        private bool TakeKeyword(string keyword)
        {
            if (Peek != null && Peek.Equals(keyword, StringComparison.OrdinalIgnoreCase))
            {
                _pos++;
                return true;
            }
            return false;
        }

        private Node ParseOr()
        {
            var left = ParseAnd();
            while (TakeKeyword("OR"))
                left = new OrNode { Left = left, Right = ParseAnd() };
            return left;
        }

        private Node ParseAnd()
        {
            var left = ParseFactor();
            while (TakeKeyword("AND"))
                left = new AndNode { Left = left, Right = ParseFactor() };
            return left;
        }

        private Node ParseFactor()
        {
            if (TakeKeyword("NOT"))
                return new NotNode { Inner = ParseFactor() };
            if (TakeKeyword("("))
            {
                var inner = ParseOr();
                if (!TakeKeyword(")")) throw new ArgumentException("Missing ')' in filter.");
                return inner;
            }
            var property = Next();
            if (TakeKeyword("IS"))
            {
                var not = TakeKeyword("NOT");
                if (!TakeKeyword("NULL")) throw new ArgumentException("Expected NULL in filter.");
                return new CompareNode { Property = property, Operator = not ? "IS NOT NULL" : "IS NULL" };
            }
            var op = Next().ToUpperInvariant();
            return new CompareNode { Property = property, Operator = op, Literal = Unquote(Next()) };
        }

        private string Next()
        {
            if (_pos >= _tokens.Count) throw new ArgumentException("Unexpected end of filter.");
            return _tokens[_pos++];
        }

        private static string Unquote(string token)
        {
            if (token.Length >= 2 && token[0] == '\'' && token[token.Length - 1] == '\'')
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            return token;
        }

        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(' || c == ')') { tokens.Add(c.ToString()); i++; continue; }
                if (c == '[')
                {
                    var end = text.IndexOf(']', i);
                    if (end < 0) end = text.Length - 1;
                    tokens.Add(text.Substring(i + 1, end - i - 1));
                    i = end + 1;
                    continue;
                }
                if (c == '"')
                {
                    var end = text.IndexOf('"', i + 1);
                    if (end < 0) end = text.Length;
                    tokens.Add(text.Substring(i + 1, end - i - 1));
                    i = end + 1;
                    continue;
                }
                if (c == '\'')
                {
                    var sb = new StringBuilder("'");
                    i++;
                    while (i < text.Length)
                    {
                        if (text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'') { sb.Append("''"); i += 2; continue; }
                        if (text[i] == '\'') { i++; break; }
                        sb.Append(text[i++]);
                    }
                    tokens.Add(sb.Append('\'').ToString());
                    continue;
                }
                if (c == '<' || c == '>' || c == '=')
                {
                    var op = c.ToString();
                    if (i + 1 < text.Length && (text[i + 1] == '=' || (c == '<' && text[i + 1] == '>')))
                        op += text[i + 1];
                    tokens.Add(op);
                    i += op.Length;
                    continue;
                }
                var start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')' && text[i] != '=' && text[i] != '<' && text[i] != '>')
                    i++;
                tokens.Add(text.Substring(start, i - start));
            }
            return tokens;
        }
    }
}
