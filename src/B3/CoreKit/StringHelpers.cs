/*
 * Copies a string while keeping only the characters that XML 1.0 allows. It walks the text once,
 * keeps valid surrogate pairs whole, and passes null straight through.
 */
using System.Text;
using System.Xml;

namespace B3.CoreKit
{
    public static class StringHelpers
    {
        /// <summary>
        /// Drops the characters that XML 1.0 cannot hold (control characters, lone surrogates).
        /// </summary>
        public static string ToValidXmlCharacters(string text)
        {
            if (text == null)
            {
                return null;
            }
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                // IsXmlSurrogatePair takes the low surrogate first, so text[i] must be the high
                // half. The pair is copied together and i++ skips its low half, while a lone
                // surrogate fails IsXmlChar and is dropped.
                if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                {
                    result.Append(text, i++, 2);
                }
                else if (XmlConvert.IsXmlChar(text[i]))
                {
                    result.Append(text[i]);
                }
            }
            return result.ToString();
        }
    }
}
