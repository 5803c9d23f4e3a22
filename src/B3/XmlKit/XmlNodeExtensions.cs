/*
 * Builds XML: AddChild appends elements, and SetAttribute formats a value in the invariant culture
 * and passes it to SetAttributeString, which writes null as an empty attribute on an element.
 */
using System;
using System.Globalization;
using System.Xml;

namespace B3.XmlKit
{
    public static class XmlNodeExtensions
    {
        public static XmlNode AddChild(this XmlNode node, string name)
        {
            // The node may be the document itself, whose OwnerDocument is null, so the document is
            // taken from the node in that case.
            XmlDocument document = node as XmlDocument ?? node.OwnerDocument;
            return node.AppendChild(document.CreateElement(name));
        }

        public static void SetAttributeString(this XmlNode node, string name, string value)
        {
            ((XmlElement)node).SetAttribute(name, value ?? String.Empty);
        }

        /// <summary>
        /// Writes a value in the invariant culture (dates as ISO 8601).
        /// </summary>
        public static void SetAttribute(this XmlNode node, string name, object value)
        {
            // The Unspecified mode writes the date without a time zone offset. A null value
            // becomes an empty string through Convert.ToString.
            string text = value is DateTime ? XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.Unspecified)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
            // SetAttributeString casts to XmlElement, so the node must be an element.
            node.SetAttributeString(name, text);
        }
    }
}
