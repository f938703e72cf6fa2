// Stand-in for Mono.Android's Java.Text: date formatting with Java's pattern letters.
using System;
using System.Globalization;
using System.Text;

namespace Java.Text
{
    public abstract partial class DateFormat : Java.Lang.Object
    {
        public abstract string Format(Java.Util.Date date);
    }

    public partial class SimpleDateFormat : DateFormat
    {
        private readonly string pattern;

        public SimpleDateFormat(string pattern) { this.pattern = pattern; }

        public override string Format(Java.Util.Date date)
        {
            return date.ToLocalDateTime().ToString(ToNetPattern(pattern), CultureInfo.InvariantCulture);
        }

        // Java pattern letters as .NET custom format letters; quoted text stays literal.
        private static string ToNetPattern(string p)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < p.Length; i++)
            {
                var c = p[i];
                var n = 1;
                while (i + n < p.Length && p[i + n] == c) n++;
                switch (c)
                {
                    case 'E': sb.Append(n >= 4 ? "dddd" : "ddd"); break;
                    case 'a': sb.Append("tt"); break;
                    case 'y': case 'M': case 'd': case 'H': case 'h': case 'm': case 's':
                        sb.Append(c, n); break;
                    case 'S': sb.Append('f', System.Math.Min(n, 7)); break;
                    // Java's k runs from 1 to 24, so midnight prints as 24 there but as 0 here.
                    case 'k': sb.Append('H', n); break;
                    // Java prints z as a zone name and Z as -0800; here both give an offset such
                    // as -08:00.
                    case 'z': case 'Z': sb.Append("zzz"); break;
                    case '\'':
                        var end = p.IndexOf('\'', i + 1);
                        if (end < 0) end = p.Length;
                        var literal = p.Substring(i + 1, end - i - 1);
                        sb.Append(literal.Length == 0 ? "\\'" : "'" + literal + "'");
                        n = end - i + 1;
                        break;
                    default:
                        if (char.IsLetter(c)) sb.Append(c, n);
                        else for (var k = 0; k < n; k++) sb.Append('\\').Append(c);
                        break;
                }
                i += n - 1;
            }
            return sb.ToString();
        }
    }
}
