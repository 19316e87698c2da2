/*
 * Stores an XML element's attributes as a string map, returning an empty string for absent keys,
 * and writes the map as a JSON-like object literal.
 */
using System.Collections.Generic;
using System.Xml;
using GardetorUsing;


namespace FreeGrid
{
    public class NorviviaInfo
    {
        private Dictionary<string, string> dictInfo = new Dictionary<string, string>();
        /// <summary>
        /// Because absent keys return an empty string, callers cannot tell a missing attribute from
        /// an empty one.
        /// </summary>
        public string this[string key]
        {
            get
            {
                if (dictInfo.ContainsKey(key)) return dictInfo[key];
                return string.Empty;
            }
            set
            {
                dictInfo[key] = value;
            }
        }
        public void ReadFromXml(XmlAttributeCollection cAttr)
        {
            foreach (XmlAttribute attr in cAttr)
            {
                this[attr.Name] = attr.Value;
            }
        }
        public string ToJSON()
        {
            // For example, id="a" and value="b" become {id:"a",value:"b"}: keys are unquoted and
            // values are inserted as they are.
            return "{" + StringHelper.LinkArray<KeyValuePair<string, string>>(dictInfo, ",", kv => kv.Key + ":\"" + kv.Value + "\"") + "}";
        }
    }
}
