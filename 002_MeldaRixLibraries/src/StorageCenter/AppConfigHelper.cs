/*
 * Reads named values from an XML document embedded in the executing assembly. It loads and parses
 * the resource again on every lookup. It throws AppConfigNotFoundException when no element carries
 * the requested name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace MeldaRix.Libraries.StorageCenter
{
    public class AppConfigHelper : IAppConfigHelper
    {
        private const string CONFIG_XML_RES_NAME = "MeldaRix.Libraries.AppConfig.xml";

        private XmlDocument GetXmlResource()
        {
            Stream xmlConfigStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(CONFIG_XML_RES_NAME);

            XmlDocument doc = new XmlDocument();

            if (xmlConfigStream == null) throw new FileNotFoundException("Could not find embedded XML resource.", CONFIG_XML_RES_NAME);

            doc.Load(xmlConfigStream);

            return doc;
        }

        public string GetValueByName(string paramName)
        {
            if (string.IsNullOrWhiteSpace(paramName)) throw new System.ArgumentException("ParamName");

            // The element name is matched anywhere in the document. When several elements share
            // the name, only the first is used.
            XmlNodeList matchingElements = GetXmlResource().GetElementsByTagName(paramName);

            if (matchingElements == null || matchingElements.Count == 0) throw new AppConfigNotFoundException(paramName);

            // InnerXml keeps markup and entity escapes, so a value stored as a&amp;b comes back as
            // a&amp;b, not a&b.
            return matchingElements[0].InnerXml;
        }
    }

    /// <summary>
    /// Thrown when unable to access the respective element in AppConfig.xml
    /// </summary>
    public class AppConfigNotFoundException : Exception
    {
        /// <summary>
        /// The message holds only the name of the missing element.
        /// </summary>
        public AppConfigNotFoundException(string message) : base(message)
        {
        }
    }
}
