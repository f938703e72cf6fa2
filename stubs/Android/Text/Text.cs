// Stand-in for Mono.Android's Android.Text: input types, text-change event arguments, ellipsizing and input filters.
using System;
using System.Collections.Generic;

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 0x01,
        ClassNumber = 0x02,
        ClassPhone = 0x03,
        TextVariationUri = 0x10,
        TextVariationEmailAddress = 0x20,
        TextVariationPassword = 0x80,
        TextVariationFilter = 0xb0,
        TextFlagAutoCorrect = 0x8000,
        TextFlagMultiLine = 0x20000,
        TextFlagNoSuggestions = 0x80000,
        NumberFlagSigned = 0x1000,
        NumberFlagDecimal = 0x2000,
        NumberVariationPassword = 0x10,
    }

    public static partial class TextUtils
    {
        public enum TruncateAt { Start = 0, Middle = 1, End = 2, Marquee = 3 }
    }

    // Raised after the text changed: Start is where, BeforeCount the characters replaced, AfterCount the new ones.
    public partial class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after)
        {
            Text = text;
            Start = start;
            BeforeCount = before;
            AfterCount = after;
        }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }

    public partial class AfterTextChangedEventArgs : EventArgs
    {
        public AfterTextChangedEventArgs() { }
    }

    public partial interface IInputFilter
    {
        // The part of the replacement that may stand when `source` replaces dest[dstart..dend); null keeps it all.
        string Filter(string source, string dest, int dstart, int dend);
    }

    public partial class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
    {
        private readonly int Max;
        public InputFilterLengthFilter(int max) { Max = max; }

        public string Filter(string source, string dest, int dstart, int dend)
        {
            int keep = Max - (dest.Length - (dend - dstart));
            if (keep <= 0) return "";
            if (keep >= source.Length) return null;
            return source.Substring(0, keep);
        }
    }
}

namespace Android.Text.Method
{
    // Stand-in for Android.Text.Method: the app names only the namespace; the base of key listeners keeps it in being.
    public abstract partial class BaseKeyListener : Java.Lang.Object { }
}

namespace Android.Text.Style
{
    // Stand-in for Android.Text.Style: the app names only the namespace; the base of character spans keeps it in being.
    public abstract partial class CharacterStyle : Java.Lang.Object { }
}
