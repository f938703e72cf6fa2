// Stand-in for Syncfusion.Calculate (CalcQuickBase): the calculation engine behind "$CALCULATE:…$".
// It computes a formula of numbers, text in quotes, + - * / ^ & % and comparisons, parentheses and
// the functions SUM, AVERAGE, MIN, MAX, ABS, ROUND, INT, SQRT, MOD and IF; a leading "=" is allowed.
// A formula it can't read raises an exception.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Syncfusion.Calculate
{
    public partial class CalcQuickBase
    {
        public CalcQuickBase() { }

        public string ParseAndCompute(string formula)
        {
            if (formula == null)
                throw new ArgumentNullException(nameof(formula));
            var parser = new Parser(formula.Trim().TrimStart('='));
            object value = parser.Parse();
            return Format(value);
        }

        private static string Format(object value)
        {
            if (value is double d)
                return d.ToString(CultureInfo.InvariantCulture);
            if (value is bool b)
                return b ? "TRUE" : "FALSE";
            return (string)value;
        }

        private sealed class Parser
        {
            private readonly string text;
            private int pos;

            public Parser(string text) { this.text = text; }

            public object Parse()
            {
                object value = Comparison();
                Skip();
                if (pos < text.Length)
                    throw new FormatException("Unexpected '" + text[pos] + "' in formula at " + pos);
                return value;
            }

            private void Skip()
            {
                while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            }

            private bool Take(string op)
            {
                Skip();
                if (string.CompareOrdinal(text, pos, op, 0, op.Length) == 0)
                {
                    pos += op.Length;
                    return true;
                }
                return false;
            }

            private object Comparison()
            {
                object left = Concat();
                foreach (string op in new[] { "<=", ">=", "<>", "=", "<", ">" })
                {
                    if (Take(op))
                    {
                        object right = Concat();
                        int c = (left is string || right is string)
                            ? string.Compare(Format(left), Format(right), StringComparison.OrdinalIgnoreCase)
                            : Number(left).CompareTo(Number(right));
                        switch (op)
                        {
                            case "<=": return c <= 0;
                            case ">=": return c >= 0;
                            case "<>": return c != 0;
                            case "=": return c == 0;
                            case "<": return c < 0;
                            default: return c > 0;
                        }
                    }
                }
                return left;
            }

            private object Concat()
            {
                object left = Sum();
                while (Take("&"))
                    left = Format(left) + Format(Sum());
                return left;
            }

            private object Sum()
            {
                object left = Product();
                while (true)
                {
                    if (Take("+")) left = Number(left) + Number(Product());
                    else if (Take("-")) left = Number(left) - Number(Product());
                    else return left;
                }
            }

            private object Product()
            {
                object left = Power();
                while (true)
                {
                    if (Take("*")) left = Number(left) * Number(Power());
                    else if (Take("/"))
                    {
                        double divisor = Number(Power());
                        if (divisor == 0)
                            throw new DivideByZeroException("#DIV/0!");
                        left = Number(left) / divisor;
                    }
                    else return left;
                }
            }

            private object Power()
            {
                object left = Unary();
                if (Take("^"))
                    return Math.Pow(Number(left), Number(Power()));
                return left;
            }

            private object Unary()
            {
                if (Take("-")) return -Number(Unary());
                if (Take("+")) return Number(Unary());
                object value = Primary();
                if (Take("%")) return Number(value) / 100.0;
                return value;
            }

            private object Primary()
            {
                Skip();
                if (pos >= text.Length)
                    throw new FormatException("Formula ends too soon");
                char c = text[pos];
                if (c == '(')
                {
                    pos++;
                    object value = Comparison();
                    if (!Take(")"))
                        throw new FormatException("Missing ')' in formula");
                    return value;
                }
                if (c == '"')
                {
                    int end = text.IndexOf('"', pos + 1);
                    if (end < 0)
                        throw new FormatException("Missing closing quote in formula");
                    string s = text.Substring(pos + 1, end - pos - 1);
                    pos = end + 1;
                    return s;
                }
                if (char.IsDigit(c) || c == '.')
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
                    if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E'))
                    {
                        pos++;
                        if (pos < text.Length && (text[pos] == '+' || text[pos] == '-')) pos++;
                        while (pos < text.Length && char.IsDigit(text[pos])) pos++;
                    }
                    return double.Parse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                if (char.IsLetter(c))
                {
                    int start = pos;
                    while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
                    string name = text.Substring(start, pos - start).ToUpperInvariant();
                    if (name == "TRUE") return true;
                    if (name == "FALSE") return false;
                    if (!Take("("))
                        throw new FormatException("Unknown name '" + name + "' in formula");
                    var args = new List<object>();
                    if (!Take(")"))
                    {
                        do args.Add(Comparison()); while (Take(","));
                        if (!Take(")"))
                            throw new FormatException("Missing ')' after the arguments of " + name);
                    }
                    return Call(name, args);
                }
                // Apart from TRUE and FALSE, a name must be a function call here, because this
                // stub holds no named values that a formula could refer to.
                throw new FormatException("Unexpected '" + c + "' in formula at " + pos);
            }

            private static object Call(string name, List<object> args)
            {
                switch (name)
                {
                    case "SUM":
                    {
                        double total = 0;
                        foreach (object a in args) total += Number(a);
                        return total;
                    }
                    case "AVERAGE":
                    {
                        Arity(name, args, 1, int.MaxValue);
                        double total = 0;
                        foreach (object a in args) total += Number(a);
                        return total / args.Count;
                    }
                    case "MIN":
                    case "MAX":
                    {
                        Arity(name, args, 1, int.MaxValue);
                        double best = Number(args[0]);
                        foreach (object a in args)
                            best = name == "MIN" ? Math.Min(best, Number(a)) : Math.Max(best, Number(a));
                        return best;
                    }
                    case "ABS": Arity(name, args, 1, 1); return Math.Abs(Number(args[0]));
                    case "INT": Arity(name, args, 1, 1); return Math.Floor(Number(args[0]));
                    case "SQRT": Arity(name, args, 1, 1); return Math.Sqrt(Number(args[0]));
                    case "ROUND":
                    {
                        Arity(name, args, 1, 2);
                        int digits = args.Count > 1 ? (int)Number(args[1]) : 0;
                        double factor = Math.Pow(10, digits);
                        return Math.Round(Number(args[0]) * factor, MidpointRounding.AwayFromZero) / factor;
                    }
                    case "MOD":
                    {
                        Arity(name, args, 2, 2);
                        double n = Number(args[0]), d = Number(args[1]);
                        if (d == 0)
                            throw new DivideByZeroException("#DIV/0!");
                        return n - d * Math.Floor(n / d);
                    }
                    case "IF":
                        Arity(name, args, 2, 3);
                        return Truth(args[0]) ? args[1] : (args.Count > 2 ? args[2] : false);
                    // Only the ten functions above exist in this stub, whereas the Syncfusion
                    // engine knows many more, such as COUNT and CONCATENATE.
                    default:
                        throw new FormatException("Unknown function " + name);
                }
            }

            private static void Arity(string name, List<object> args, int min, int max)
            {
                if (args.Count < min || args.Count > max)
                    throw new FormatException("Wrong number of arguments to " + name);
            }

            private static bool Truth(object value)
            {
                if (value is bool b) return b;
                return Number(value) != 0;
            }

            private static double Number(object value)
            {
                if (value is double d) return d;
                if (value is bool b) return b ? 1 : 0;
                string s = ((string)value).Trim();
                if (s.Length == 0) return 0;
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double n)) return n;
                throw new FormatException("#VALUE! '" + s + "' is not a number");
            }
        }
    }
}
