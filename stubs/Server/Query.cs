// The replacement of the back-end server: the evaluator of the queries that clients send in
// `option` (a WHERE clause over a form's fields).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BackEnd
{
    /// <summary>
    /// Runs a query as a WHERE clause over a form's records. The language is what the client builds
    /// for a generic dispatch module with the quotes the LOGIN reply gives (names in double quotes,
    /// values in single quotes, a quote doubled inside a value): comparisons = == != &lt;&gt; &lt; &lt;= &gt; &gt;=,
    /// <c>is [not] null</c>, <c>[not] like</c> with % and _, <c>[not] in (…)</c>, joined by
    /// <c>and</c>, <c>or</c>, <c>not</c> and parentheses. As in SQLite, a double-quoted name that
    /// names no field is a string. The Remedy forms <c>'Label' = "value"</c>, <c>=null</c> and a
    /// leading <c>not</c> are read too. Fields are found by name, then label. String comparisons
    /// ignore case; a numeric field compares numbers; a pick-list option's text stands for its value;
    /// an empty value counts as null. An empty query matches every record.
    /// </summary>
    public class Query
    {
        private readonly Form Form;
        private readonly List<Token> Tokens = new List<Token>();
        private int Pos;
        private readonly Func<Record, bool> Test;

        public Query(string text, Form form)
        {
            Form = form;
            Tokenize(text ?? "");
            if (Tokens.Count == 1)
            {
                Test = r => true;
                return;
            }
            Test = ParseOr();
            if (Peek.Kind != Kind.End)
                throw Error("unexpected '" + Peek.Text + "'");
        }

        public bool Matches(Record rec) => Test(rec);

        // Tokens

        private enum Kind { Word, Quoted, Op, Open, Close, Comma, End }

        private class Token
        {
            public Kind Kind;
            public string Text;
            public char Quote;
        }

        private Token Peek => Tokens[Pos];

        private Token Next() => Tokens[Pos++];

        private bool IsWord(string word) => Peek.Kind == Kind.Word && string.Equals(Peek.Text, word, StringComparison.OrdinalIgnoreCase);

        private FormatException Error(string msg) => new FormatException("Invalid query: " + msg);

        private void Tokenize(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                    i++;
                else if (c == '(' || c == ')' || c == ',')
                {
                    Tokens.Add(new Token { Kind = c == '(' ? Kind.Open : c == ')' ? Kind.Close : Kind.Comma, Text = c.ToString() });
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length)
                            throw Error("unterminated quote");
                        if (s[i] == c)
                        {
                            if (i + 1 < s.Length && s[i + 1] == c)
                            {
                                sb.Append(c);
                                i += 2;
                                continue;
                            }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    Tokens.Add(new Token { Kind = Kind.Quoted, Text = sb.ToString(), Quote = c });
                }
                else if (c == '=' || c == '!' || c == '<' || c == '>')
                {
                    int start = i++;
                    if (i < s.Length && (s[i] == '=' || (c == '<' && s[i] == '>')))
                        i++;
                    string op = s.Substring(start, i - start);
                    if (op == "!")
                        throw Error("'!' without '='");
                    Tokens.Add(new Token { Kind = Kind.Op, Text = op });
                }
                else
                {
                    int start = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && "()',\"=!<>".IndexOf(s[i]) < 0)
                        i++;
                    Tokens.Add(new Token { Kind = Kind.Word, Text = s.Substring(start, i - start) });
                }
            }
            Tokens.Add(new Token { Kind = Kind.End, Text = "end of query" });
        }

        // Conditions

        private Func<Record, bool> ParseOr()
        {
            Func<Record, bool> left = ParseAnd();
            while (IsWord("or"))
            {
                Next();
                Func<Record, bool> a = left, b = ParseAnd();
                left = r => a(r) || b(r);
            }
            return left;
        }

        private Func<Record, bool> ParseAnd()
        {
            Func<Record, bool> left = ParseNot();
            while (IsWord("and"))
            {
                Next();
                Func<Record, bool> a = left, b = ParseNot();
                left = r => a(r) && b(r);
            }
            return left;
        }

        private Func<Record, bool> ParseNot()
        {
            if (IsWord("not"))
            {
                Next();
                Func<Record, bool> inner = ParseNot();
                return r => !inner(r);
            }
            if (Peek.Kind == Kind.Open)
            {
                Next();
                Func<Record, bool> inner = ParseOr();
                if (Next().Kind != Kind.Close)
                    throw Error("')' expected");
                return inner;
            }
            return ParsePredicate();
        }

        private Func<Record, bool> ParsePredicate()
        {
            Operand left = ParseOperand(true);
            if (IsWord("is"))
            {
                Next();
                bool not = IsWord("not");
                if (not)
                    Next();
                if (!IsWord("null"))
                    throw Error("'null' expected after 'is'");
                Next();
                return r => Empty(left.Get(r)) != not;
            }
            bool negate = IsWord("not");
            if (negate)
                Next();
            if (IsWord("like"))
            {
                Next();
                Operand pattern = ParseOperand(false);
                return r => Like(left.Get(r), pattern.Get(r)) != negate;
            }
            if (IsWord("in"))
            {
                Next();
                if (Next().Kind != Kind.Open)
                    throw Error("'(' expected after 'in'");
                var items = new List<Operand>();
                do
                    items.Add(ParseOperand(false));
                while (Peek.Kind == Kind.Comma && Next() != null);
                if (Next().Kind != Kind.Close)
                    throw Error("')' expected");
                return r => items.Exists(item => Compare(left, item, r) == 0) != negate;
            }
            if (negate || Peek.Kind != Kind.Op)
                throw Error("operator expected after '" + left.Text + "'");
            string op = Next().Text;
            Operand right = ParseOperand(false);
            if (right.IsNull)
            {
                bool wantNull = op == "=" || op == "==";
                if (!wantNull && op != "!=" && op != "<>")
                    throw Error("null compared with " + op);
                return r => Empty(left.Get(r)) == wantNull;
            }
            switch (op)
            {
                case "=": case "==": return r => Compare(left, right, r) == 0;
                case "!=": case "<>": return r => { int? c = Compare(left, right, r); return c != 0; };
                case "<": return r => Compare(left, right, r) < 0;
                case "<=": return r => Compare(left, right, r) <= 0;
                case ">": return r => Compare(left, right, r) > 0;
                case ">=": return r => Compare(left, right, r) >= 0;
            }
            throw Error("unknown operator " + op);
        }

        // Operands

        private class Operand
        {
            public FieldDef Field;
            public string Text;
            public bool IsNull;

            public string Get(Record r) => IsNull ? null : Field != null ? r.Get(Field.Id) : Text;
        }

        private Operand ParseOperand(bool left)
        {
            Token t = Next();
            switch (t.Kind)
            {
                case Kind.Quoted:
                    // Double quotes name a field (a string when no field has that name); single
                    // quotes hold a value, except a Remedy name on the left of a comparison.
                    FieldDef f = t.Quote == '"' || left ? Resolve(t.Text) : null;
                    return f != null ? new Operand { Field = f, Text = t.Text } : new Operand { Text = t.Text };
                case Kind.Word:
                    if (string.Equals(t.Text, "null", StringComparison.OrdinalIgnoreCase) || t.Text == "$NULL$")
                        return new Operand { IsNull = true, Text = t.Text };
                    if (double.TryParse(t.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        return new Operand { Text = t.Text };
                    FieldDef field = Resolve(t.Text);
                    if (field == null)
                        throw Error("no field '" + t.Text + "' in form " + Form.Name);
                    return new Operand { Field = field, Text = t.Text };
            }
            throw Error("value expected, found '" + t.Text + "'");
        }

        private FieldDef Resolve(string name)
        {
            FieldDef f = Form.Find(name);
            if (f == null && int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int id))
                f = Form.Field(id);
            return f;
        }

        // Comparison

        private static bool Empty(string v) => string.IsNullOrEmpty(v);

        /// <summary>The order of two operands for one record, or null when a side is null (no order).</summary>
        private static int? Compare(Operand a, Operand b, Record r)
        {
            string x = a.Get(r), y = b.Get(r);
            // A value compared with a pick-list field may be given by its display text.
            if (a.Field == null && b.Field != null)
                x = b.Field.OptionValue(x);
            if (b.Field == null && a.Field != null)
                y = a.Field.OptionValue(y);
            if (Empty(x) || Empty(y))
                return Empty(x) && Empty(y) ? 0 : null;
            bool numeric = (a.Field?.IsNumeric ?? false) || (b.Field?.IsNumeric ?? false) || (a.Field == null && b.Field == null);
            if (numeric && Number(x, out double dx) && Number(y, out double dy))
                return dx.CompareTo(dy);
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A number written with a decimal point, or with a decimal comma and no point.</summary>
        public static bool Number(string s, out double d)
        {
            if (s == null)
            {
                d = 0;
                return false;
            }
            if (s.IndexOf(',') >= 0 && s.IndexOf('.') < 0)
                s = s.Replace(',', '.');
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        private static bool Like(string value, string pattern)
        {
            if (value == null || pattern == null)
                return false;
            var sb = new StringBuilder("^");
            foreach (char c in pattern)
                sb.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
            sb.Append('$');
            return Regex.IsMatch(value, sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }
    }
}
