/*
 * Small XmlDocument helpers: one builds an element wrapping a single text node, the other reads
 * the value under the first node an XPath selects.
 */
using System.Xml;

namespace ClientUpdater.Common
{
    public static class XmlHelper
    {
        public static XmlElement CreateXmlElement(XmlDocument xmlDocument, string tagName, string tagValue)
        {
            var element = xmlDocument.CreateElement(tagName);
            // A null value becomes an empty text node.
            var value = xmlDocument.CreateTextNode(tagValue ?? string.Empty);
            element.AppendChild(value);

            return element;
        }

        public static string GetValue(XmlDocument xmlDocument, string xPath)
        {
            var xmlNode = xmlDocument.SelectSingleNode(xPath);
            string value = null;
            // The result is null when nothing matches or the node has no children.
            if (xmlNode != null && xmlNode.FirstChild != null)
            {
                value = xmlNode.FirstChild.Value;
            }

            return value;
        }
    }
}
