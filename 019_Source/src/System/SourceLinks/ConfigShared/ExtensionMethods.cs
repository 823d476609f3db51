#region

using System;
using System.Collections.Generic;
using System.Xml.Linq;

#endregion

namespace DradaVia.SourceLinks
{
    /// <summary>
    ///     Contains commonly used methods.
    /// </summary>
    internal sealed class LinkXmlHelper
    {
        /// <summary>
        ///     Safely enumerates all child links in the specified <paramref name="element" />.
        /// </summary>
        /// <param name="element">The element to enumerate.</param>
        /// <returns>The enumerable list of child link elements.</returns>
        public static IEnumerable<XElement> EnumerateLinks(XElement element)
        {
            IEnumerable<XElement> links = element?.Elements((XName)"Link");
            if (links == null)
                yield break;
            foreach (XElement link in links)
                yield return link;
        }

        /// <summary>
        ///     Gets the element with the specified Id <paramref name="theId" />.
        /// </summary>
        /// <param name="element">The document to search.</param>
        /// <param name="theId">The id to find.</param>
        /// <param name="createNew">
        ///     Whether to create a new blank element, replacing any existing one.
        /// </param>
        /// <returns>
        ///     If <paramref name="createNew" /> is true, a new blank element with the
        ///     specified Id. Otherwise the element with the specified Id if found, or null.
        /// </returns>
        public static XElement GetLinkById(XElement element, Guid theId, bool createNew)
        {
            if (element == null)
                return null;
            XElement xelement1 = null;
            foreach (XElement xelement2 in element.Elements((XName)"Link"))
            {
                Guid? nullable = LinkUtilities.ParseGuid(LinkXmlHelper.GetSetting(xelement2, LinkSettings.Id));
                Guid guid = theId;
                if (nullable.HasValue && nullable.Value == guid)
                {
                    xelement1 = xelement2;
                    break;
                }
            }
            if (createNew)
            {
                XElement xelement2 = new XElement((XName)"Link");
                LinkXmlHelper.SetSetting(xelement2, LinkSettings.Id, theId.ToString());
                if (xelement1 != null)
                    xelement1.ReplaceWith(xelement2);
                else
                    element.Add(xelement2);
                xelement1 = xelement2;
            }
            return xelement1;
        }

        private static string ReadValue(XElement element, LinkSettings setting, string name = null)
        {
            if (element == null)
                return null;
            name = name ?? setting.ToString();
            XElement xelement = element.Element((XName)name);
            if (xelement != null)
                return xelement.Value;
            return element.Attribute((XName)name)?.Value;
        }

        /// <summary>
        ///     Whether to use attributes or elements for the given <paramref name="key" />.
        /// </summary>
        /// <param name="key">Global key.</param>
        /// <returns>True if attributes should be used, false for elements.</returns>
        private static bool UseAttributes(LinkSettings key)
        {
            return true;
        }

        private static bool WriteValue(XElement element, LinkSettings setting, string value, string name = null)
        {
            if (element == null)
                return false;
            name = name ?? setting.ToString();
            if (UseAttributes(setting))
                element.SetAttributeValue((XName)name, value);
            else
                element.SetElementValue((XName)name, value);
            return true;
        }

        private static bool TryReadPluginSetting(XElement element, LinkSettings setting, out string value)
        {
            value = null;
            if (element == null)
                return false;
            string str = setting.ToString();
            if (str.StartsWith("Plugin"))
            {
                str = str.Substring("Plugin".Length);
                XElement pluginElement = element.Element((XName)"Plugin");
                value = LinkXmlHelper.ReadValue(pluginElement, setting, str);
                return true;
            }
            return false;
        }

        private static bool TryWritePluginSetting(XElement element, LinkSettings setting, string value)
        {
            if (element == null)
                return false;
            string str = setting.ToString();
            if (str.StartsWith("Plugin"))
            {
                str = str.Substring("Plugin".Length);
                XElement xelement = element.Element((XName)"Plugin");
                if (xelement == null)
                {
                    xelement = new XElement((XName)"Plugin");
                    element.Add(xelement);
                }
                LinkXmlHelper.WriteValue(xelement, setting, value, str);
                return true;
            }
            return false;
        }

        /// <summary>
        ///     Gets the value of the global key <paramref name="setting" /> in
        ///     the specified element <paramref name="element" />.
        /// </summary>
        /// <param name="element">The element to parse.</param>
        /// <param name="setting">The global key denoting which entry to receive.</param>
        /// <returns>
        ///     The value associated with the global key if found, otherwise;
        ///     null.
        /// </returns>
        public static string GetSetting(XElement element, LinkSettings setting)
        {
            if (element == null)
                return null;
            string value;
            if (LinkXmlHelper.TryReadPluginSetting(element, setting, out value))
                return value;
            return LinkXmlHelper.ReadValue(element, setting, null);
        }

        /// <summary>
        ///     Sets the attribute or element in the specified <paramref name="element" />
        ///     denoted by <paramref name="key" /> to <paramref name="value" />.
        /// </summary>
        /// <param name="element">The element to set value on.</param>
        /// <param name="key">The key to set which identifies which setting is changing.</param>
        /// <param name="value">The value to store for the setting.</param>
        /// <returns>True if the setting is handled, otherwise false.</returns>
        public static bool SetSetting(XElement element, LinkSettings key, string value)
        {
            if (element == null)
                return false;
            if (LinkXmlHelper.TryWritePluginSetting(element, key, value))
                return true;
            return LinkXmlHelper.WriteValue(element, key, value, null);
        }
    }
}
