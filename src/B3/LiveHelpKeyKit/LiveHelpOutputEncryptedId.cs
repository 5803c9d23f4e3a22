using System;
using System.Text;

namespace B3.LiveHelpKeyKit
{
    /// <summary>
    /// The id that help output carries: a help system's pid (no topic path) or a topic's tid.
    /// Encoded is the URL-safe base64 of "key" or "key\npath" in UTF-8.
    /// </summary>
    public class LiveHelpOutputEncryptedId
    {
        public LiveHelpOutputEncryptedId(string liveHelpKey, string topicPath)
        {
            LiveHelpKey = liveHelpKey;
            TopicPath = topicPath;
        }

        public string LiveHelpKey { get; private set; }

        public string TopicPath { get; private set; }

        public string Encoded
        {
            get
            {
                string text = TopicPath == null ? LiveHelpKey : LiveHelpKey + "\n" + TopicPath;
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        /// <summary>
        /// Reads an encoded id back; null when it is not one.
        /// </summary>
        public static LiveHelpOutputEncryptedId Decode(string encoded)
        {
            try
            {
                string base64 = encoded.Replace('-', '+').Replace('_', '/');
                string text = Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
                int separator = text.IndexOf('\n');
                return separator < 0 ? new LiveHelpOutputEncryptedId(text, null)
                    : new LiveHelpOutputEncryptedId(text.Substring(0, separator), text.Substring(separator + 1));
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
