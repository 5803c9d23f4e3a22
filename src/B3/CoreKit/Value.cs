/*
 * Turns setting text, such as profile items and target attributes, into a bool, falling back to a
 * default for null or unknown text.
 */
namespace B3.CoreKit
{
    public static class Value
    {
        /// <summary>
        /// Reads "true"/"false" (any case), "1"/"0", "yes"/"no"; anything else gives the default.
        /// </summary>
        public static bool GetBooleanValue(string value, bool defaultValue = false)
        {
            if (value == null)
            {
                return defaultValue;
            }
            // Trimming and lower-casing first means " YES " gives true, while "2" or "on" reach
            // the default.
            switch (value.Trim().ToLowerInvariant())
            {
                case "true":
                case "1":
                case "yes":
                    return true;
                case "false":
                case "0":
                case "no":
                    return false;
                default:
                    return defaultValue;
            }
        }
    }
}
