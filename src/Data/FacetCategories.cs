/*
 * Reads a filter-category XML document, either parsed from a string or taken as given, and lists
 * each Category element under the FilterCategories root as a "Type:MappedProperty" string. The
 * constructors only set the document, and getFacetTypes walks it again through a new XPath
 * navigator on every call.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.ServiceModel.Channels;
using Microsoft.SharePoint.Administration;
using System.Xml.XPath;
using System.Xml;
using System.Linq;
using System.Security.Cryptography;
using Calmebex.ServiceLibrary.Tools;


namespace Calmebex.ServiceLibrary.Data
{
    public class FacetCategories
    {
        XmlDocument mDoc;

        public FacetCategories(string xml)
        {
            mDoc = new XmlDocument();
            mDoc.LoadXml(xml);
        }

        public FacetCategories(XmlDocument xml)
        {
            mDoc = xml;
        }

        public List<string> getFacetTypes()
        {
            XPathNavigator navigator = mDoc.CreateNavigator();
            return getTypeIdentification(navigator, "/FilterCategories/Category");
        }

        private static List<string> getTypeIdentification(XPathNavigator navigator, string xpath)
        {
            List<String> result = new List<string>();
                
            var selection = navigator.Select(xpath);
            while (selection.MoveNext())
            {
              string name = selection.Current.GetAttribute("Type", "");
              string mappedProperty = selection.Current.GetAttribute("MappedProperty", "");
              // A missing attribute yields an empty string, so a Category carrying neither
              // attribute is listed as ":".
              result.Add(name + ":" + mappedProperty);
            }

            return result;
        }
    }
}
