using System;
using System.Collections.Generic;
using System.Text;

namespace B3.CoreKit
{
    /// <summary>
    /// A list of fields written as one delimited line; a field is quoted when it holds
    /// the delimiter, a quote or a line break, and its quotes are doubled.
    /// </summary>
    public class StringList : List<string>
    {
        private readonly char mDelimiter;

        public StringList(char delimiter)
        {
            mDelimiter = delimiter;
        }

        public override string ToString()
        {
            StringBuilder line = new StringBuilder();
            for (int i = 0; i < Count; i++)
            {
                if (i > 0)
                {
                    line.Append(mDelimiter);
                }
                string field = this[i] ?? String.Empty;
                if (field.IndexOf(mDelimiter) >= 0 || field.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                {
                    field = "\"" + field.Replace("\"", "\"\"") + "\"";
                }
                line.Append(field);
            }
            return line.ToString();
        }
    }
}
