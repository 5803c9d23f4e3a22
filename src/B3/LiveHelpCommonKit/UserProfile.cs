/*
 * Holds a reader's profile as name/value pairs, filled from the profile XML and written back to
 * the same shape. The controller reads notification switches and the e-mail address from it
 * through GetItem.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using B3.XmlKit;

namespace B3.LiveHelpCommonKit
{
    /// <summary>
    /// A reader's profile: named items, as &lt;UserProfile&gt;&lt;Item Name="..."&gt;value&lt;/Item&gt;...&lt;/UserProfile&gt;.
    /// </summary>
    public class UserProfile
    {
        public UserProfile(XmlDocument document)
        {
            Items = new Dictionary<string, string>();
            if (document != null)
            {
                Load(document);
            }
        }

        public Dictionary<string, string> Items { get; private set; }

        public string GetItem(string name)
        {
            string value;
            // A missing item gives null, which Value.GetBooleanValue turns into false, so an
            // absent notification switch means no mail.
            return Items.TryGetValue(name, out value) ? value : null;
        }

        public void Load(XmlDocument document)
        {
            foreach (XmlElement item in document.DocumentElement.SelectNodes("Item"))
            {
                // Assigning by index lets a later Item with the same Name replace an earlier one,
                // and calling Load again adds to the items already held.
                Items[item.GetAttribute("Name")] = item.InnerText;
            }
        }

        public XmlDocument ToXml()
        {
            XmlDocument document = new XmlDocument();
            XmlNode root = document.AddChild("UserProfile");
            foreach (KeyValuePair<string, string> item in Items)
            {
                XmlNode node = root.AddChild("Item");
                node.SetAttributeString("Name", item.Key);
                // A null value is written as empty text, so it reads back as "" rather than null.
                node.InnerText = item.Value ?? String.Empty;
            }
            return document;
        }
    }
}
