namespace Lanlavo.Locale
{
    public static class ResStringExtensions
    {
        /// <summary>
        /// Fills a format string's {0}, {1}, ... with the arguments, e.g.
        /// Res.MsgConnectTo0.Fmt(server).
        /// </summary>
        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
