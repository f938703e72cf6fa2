// Stand-in for Mono.Android's Android.Net.Uri: an immutable URI reference, kept as the text given and split into its parts on demand.
using System;

namespace Android.Net
{
    public abstract partial class Uri
    {
        public static Uri Parse(string uriString)
        {
            // A null string throws ArgumentNullException in this stub, where Android's Uri.parse
            // throws NullPointerException.
            if (uriString == null) throw new ArgumentNullException(nameof(uriString));
            return new StringUri(uriString);
        }

        public static Uri FromFile(Java.IO.File file)
        {
            // As in Parse, null gives ArgumentNullException here rather than Android's
            // NullPointerException.
            if (file == null) throw new ArgumentNullException(nameof(file));
            return new StringUri("file://" + Encode(file.AbsolutePath));
        }

        private static string Encode(string path)
        {
            var parts = path.Split('/');
            for (int i = 0; i < parts.Length; i++) parts[i] = System.Uri.EscapeDataString(parts[i]);
            return string.Join("/", parts);
        }

        /// <summary>The host of a hierarchical URI ("host" in "scheme://user@host:port/path"), or null.</summary>
        public abstract string Host { get; }
        /// <summary>The decoded query (after '?', before '#'), or null.</summary>
        public abstract string Query { get; }
        /// <summary>The decoded last segment of the path, or null.</summary>
        public abstract string LastPathSegment { get; }

        public override bool Equals(object obj) { return obj is Uri u && u.ToString() == ToString(); }
        public override int GetHashCode() { return ToString().GetHashCode(); }

        /// <summary>A URI parsed from its string form, split as RFC 3986 does.</summary>
        private sealed class StringUri : Uri
        {
            private readonly string text;
            private readonly string authority, path, query;

            public StringUri(string text)
            {
                this.text = text;
                string rest = text;
                int hash = rest.IndexOf('#');
                if (hash >= 0) rest = rest.Substring(0, hash);
                int colon = rest.IndexOf(':');
                int firstSep = rest.IndexOfAny(new[] { '/', '?' });
                if (colon > 0 && (firstSep < 0 || colon < firstSep))
                {
                    rest = rest.Substring(colon + 1);
                    // An opaque URI ("mailto:a@b", "tel:123") has no authority, path or query.
                    if (!rest.StartsWith("/", StringComparison.Ordinal)) return;
                }
                int q = rest.IndexOf('?');
                if (q >= 0)
                {
                    query = rest.Substring(q + 1);
                    rest = rest.Substring(0, q);
                }
                if (rest.StartsWith("//", StringComparison.Ordinal))
                {
                    int end = rest.IndexOf('/', 2);
                    authority = end < 0 ? rest.Substring(2) : rest.Substring(2, end - 2);
                    rest = end < 0 ? "" : rest.Substring(end);
                }
                path = rest;
            }

            public override string Host
            {
                get
                {
                    if (authority == null) return null;
                    string host = authority;
                    int at = host.LastIndexOf('@');
                    if (at >= 0) host = host.Substring(at + 1);
                    int port = host.LastIndexOf(':');
                    if (port >= 0 && !host.EndsWith("]", StringComparison.Ordinal)) host = host.Substring(0, port);
                    return Decode(host);
                }
            }

            public override string Query { get { return query == null ? null : Decode(query); } }

            public override string LastPathSegment
            {
                get
                {
                    if (string.IsNullOrEmpty(path)) return null;
                    var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    return segments.Length == 0 ? null : Decode(segments[segments.Length - 1]);
                }
            }

            private static string Decode(string s) { return System.Uri.UnescapeDataString(s); }

            public override string ToString() { return text; }
        }
    }
}
