/*
 * Turns an exception chain into text for the user. GetNextMessage is the shared step: it skips
 * wrapper exceptions, takes one message, and moves the reference on to the inner exception.
 * GetMessage joins every message, GetMainMessage takes only the first, and GetDetailMessage takes
 * all but the first, each dropping a message equal to the one just before it. Socket errors get
 * the localized lost-connection text put in front.
 */
using System;
using System.Reflection;
using Lanlavo.Locale;

namespace Common
{
    public static class ExceptionExtensions
    {
        public static string GetMessage(this Exception ex)
        {
            string message = "";
            string next = "";
            string previous = "";
            while (ex != null)
            {
                previous = next;
                next = GetNextMessage(ref ex);
                // Only the message immediately before is compared, so "A","A","B" gives "A\r\nB"
                // while "A","B","A" keeps all three.
                if (next != null && !next.Equals(previous))
                {
                    if (message.Length > 0) message += "\r\n";
                    message += next;
                }
            }
            // An empty result, for example from a null exception, is replaced by a fixed fallback
            // text.
            if (string.IsNullOrEmpty(message)) message = "Unknown exception";
            return message;
        }

        public static string GetMainMessage(this Exception ex)
        {
            string message = GetNextMessage(ref ex);
            if (string.IsNullOrEmpty(message)) message = "Unknown exception";
            return message;
        }

        public static string GetDetailMessage(this Exception ex)
        {
            string message = "";
            // Skips the first message so that only the detail below the main message is joined.
            GetNextMessage(ref ex);
            string next = "";
            string previous = "";
            while (ex != null)
            {
                previous = next;
                next = GetNextMessage(ref ex);
                if (next != null && !next.Equals(previous))
                {
                    if (message.Length > 0) message += "\r\n";
                    message += next;
                }
            }
            return message;
        }

        /// <summary>
        /// Advances ex by reference, so repeated calls walk down the chain.
        /// TargetInvocationException and AggregateException are skipped; for an aggregate,
        /// InnerException is its first inner exception. Returns null once the chain is exhausted.
        /// </summary>
        public static string GetNextMessage(ref Exception ex)
        {
            string message = null;
            while (ex != null && (ex is TargetInvocationException || ex is AggregateException)) ex = ex.InnerException;
            if (ex != null)
            {
                if (ex is System.Net.Sockets.SocketException) message = Res.LostConnectionToServer + "\r\n" + ex.Message;
                else message = ex.Message;
                ex = ex.InnerException;
            }
            return message;
        }
    }
}
