// Stand-in for the maker's XmlUsing library.
using System.Xml;

namespace XmlUsing
{
    public static class XMLHelper
    {
        public static string GetAttribute(XmlNode nd, string strName)
        {
            XmlAttribute attr = null == nd.Attributes ? null : nd.Attributes[strName];
            return null == attr ? "" : attr.Value;
        }

        public static string GetValue(XmlNode nd)
        {
            return nd.InnerText;
        }
    }
}
