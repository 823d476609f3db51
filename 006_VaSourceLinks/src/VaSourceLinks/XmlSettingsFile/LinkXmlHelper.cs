using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DradaVia.SourceLinks
{
	sealed class LinkXmlHelper
	{
		public static IEnumerable<XElement> EnumerateLinks(XElement xElement)
		{
			IEnumerable<XElement> xLinks = xElement?.Elements("Link");
			if (xLinks == null)
				yield break;

			foreach (XElement xLink in xLinks)
				yield return xLink;
		}

		public static XElement GetOrUpdateLink(XElement xParentElement, Guid linkGuid, bool createIfNotFound)
		{
			if (xParentElement == null)
				return null;

			XElement xRetVal = null;

			foreach (XElement xLink in xParentElement.Elements("Link"))
			{
				Guid? attribVal = SourceLinkUtil.ParseGuid(GetLinkSetting(xLink, LinkSettings.Id));
				if (attribVal != null && attribVal == linkGuid)
				{
					xRetVal = xLink;
					break;
				}
			}

			if (createIfNotFound)
			{
				XElement newElement = new XElement("Link");
				SetLinkSetting(newElement, LinkSettings.Id, linkGuid.ToString());

				if (xRetVal != null)
					xRetVal.ReplaceWith(newElement);
				else
					xParentElement.Add(newElement);

				xRetVal = newElement;
			}

			return xRetVal;
		}

		/// <summary>
		/// Gets an element/attribute value from the XElement
		/// </summary>
		/// <param name="elemName"> The default value is the linksetting string (ie. "Pattern")
		/// This is an optional override (added because of a degenerate case where I
		/// wanted to load and save the PluginName in either the link, or the plugin)</param>
		static string GetSettingValue(XElement xElement, LinkSettings linkSetting, string elemName = null)
		{
			if (xElement == null)
			{
				return null;
			}

			elemName = elemName ?? linkSetting.ToString();

			XElement child = xElement.Element(elemName);
			if (child != null)
				return child.Value;

			XAttribute xAttrib = xElement.Attribute(elemName);

			return xAttrib?.Value;
		}

		static bool IsCommonSetting(LinkSettings linkSetting)
		{
			return true;
		}

		static bool SetCommonSettingValue(XElement xElement, LinkSettings linkSetting, string s, string elemName = null)
		{
			if (xElement == null)
			{
				return false;
			}

			elemName = elemName ?? linkSetting.ToString();

			if (IsCommonSetting(linkSetting))
			{
				xElement.SetAttributeValue(elemName, s);
			}
			else
			{
				xElement.SetElementValue(elemName, s);
			}

			return true;
		}

		static bool TryGetPluginSetting(XElement xParentElement, LinkSettings linkSetting, out string value)
		{
			value = null;

			if (xParentElement == null)
				return false;

			String settingStr = linkSetting.ToString();

			if (settingStr.StartsWith(SourceLinkPaths.PluginElementName))
			{
				settingStr = settingStr.Substring(SourceLinkPaths.PluginElementName.Length);
				XElement xPlugin = xParentElement.Element(SourceLinkPaths.PluginElementName);
				value = GetSettingValue(xPlugin, linkSetting, settingStr);
				return true;
			}

			return false;
		}

		static bool TrySetPluginSetting(XElement xParentElement, LinkSettings linkSetting, string s)
		{
			if (xParentElement == null)
				return false;

			String settingStr = linkSetting.ToString();

			if (settingStr.StartsWith(SourceLinkPaths.PluginElementName))
			{
				settingStr = settingStr.Substring(SourceLinkPaths.PluginElementName.Length);
				XElement xPlugin = xParentElement.Element(SourceLinkPaths.PluginElementName);
				if (xPlugin == null)
				{
					xPlugin = new XElement(SourceLinkPaths.PluginElementName);
					xParentElement.Add(xPlugin);
				}

				SetCommonSettingValue(xPlugin, linkSetting, s, settingStr);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Gets the selected LinkSetting value from the linkSettingNode
		/// </summary>
		public static String GetLinkSetting(XElement xParentElement, LinkSettings linkSetting)
		{
			if (xParentElement == null)
			{
				return null;
			}

			// Handle Plugin LinkSettings
			String value;
			if (TryGetPluginSetting(xParentElement, linkSetting, out value))
			{
				return value;
			}

			// It wasn't a plugin setting; process it normally
			return GetSettingValue(xParentElement, linkSetting);
		}

		/// <summary>
		/// Sets the selected LinkSetting value in the linkSettingNode
		/// </summary>
		public static bool SetLinkSetting(XElement xParentElement, LinkSettings linkSetting, string s)
		{
			if (xParentElement == null)
			{
				return false;
			}

			// Handle Plugin LinkSettings
			if (TrySetPluginSetting(xParentElement, linkSetting, s))
			{
				return true;
			}

			// It wasn't a plugin setting; process it normally
			return SetCommonSettingValue(xParentElement, linkSetting, s);
		}
	}
}
