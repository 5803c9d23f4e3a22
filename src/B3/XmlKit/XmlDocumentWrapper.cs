/*
 * Serializes an XmlDocument to a byte array in memory.
 */
using System.IO;
using System.Text;
using System.Xml;

namespace B3.XmlKit
{
    public static class XmlDocumentWrapper
    {
        /// <summary>
        /// The document as indented UTF-8 bytes, with its XML declaration.
        /// </summary>
        public static byte[] SaveToMemory(XmlDocument document)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // UTF8Encoding(false) writes no byte order mark. The writer is disposed before
                // ToArray so that its buffered output reaches the stream.
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                {
                    document.Save(writer);
                }
                return stream.ToArray();
            }
        }
    }
}
