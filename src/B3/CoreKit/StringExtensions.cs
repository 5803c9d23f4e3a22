using System;
using System.Text;

namespace B3.CoreKit
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string text, string other)
        {
            return String.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "ViewCount" becomes "View Count": a space before each capital that follows a
        /// lower-case letter or digit, or that starts a word after a run of capitals ("CSHCalls" → "CSH Calls").
        /// </summary>
        public static string ToSplitCasing(this string text)
        {
            StringBuilder result = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (i > 0 && Char.IsUpper(c) &&
                    (!Char.IsUpper(text[i - 1]) || (i + 1 < text.Length && Char.IsLower(text[i + 1]))) &&
                    text[i - 1] != ' ')
                {
                    result.Append(' ');
                }
                result.Append(c);
            }
            return result.ToString();
        }

        public static string Capitalize(this string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return text;
            }
            return Char.ToUpperInvariant(text[0]) + text.Substring(1);
        }
    }
}
