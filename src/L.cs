using System;
using System.Globalization;

namespace ValheimAnno
{
    /// <summary>
    /// Text lookup for what the player reads. The texts are written in English in the code;
    /// T fills in the arguments, N only marks a text (for static tables) and returns it.
    /// </summary>
    public static class L
    {
        /// <summary>
        /// The text with {0}, {1}, ... filled in from args, numbers in invariant format. A text
        /// whose placeholders do not fit the arguments is returned as written rather than
        /// throwing, so a bad text never breaks the caller.
        /// </summary>
        public static string T(string fmt, params object[] args)
        {
            if (fmt == null) return "";
            if (args == null || args.Length == 0) return fmt;
            try { return string.Format(CultureInfo.InvariantCulture, fmt, args); }
            catch (FormatException) { return fmt; }
        }

        /// <summary>Marks a text for translation where T cannot run yet; returns it unchanged.</summary>
        public static string N(string text) => text;
    }
}
