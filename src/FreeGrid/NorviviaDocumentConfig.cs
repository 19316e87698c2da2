/*
 * Holds parsed page configuration: page-init sources keyed by id, the data key and relation lists,
 * and a script block. ParseInits builds one NorviviaPageInit from each child node's type and arg
 * attributes and stores it under that node's id.
 */
using System.Collections.Generic;
using System.Xml;
using FreeGrid;

namespace FreeGrid
{
    class NorviviaDocumentConfig
    {
        //same as client.
        private Dictionary<string, NorviviaPageInit> dictPageInit = new Dictionary<string, NorviviaPageInit>();
        private List<NorviviaInfo> lstDataKey = new List<NorviviaInfo>();
        //end of same as client.
        private List<NorviviaInfo> lstDataRel = new List<NorviviaInfo>();
        private string strScript = string.Empty;

        public string ScriptBlock
        {
            get { return strScript; }
        }
        public Dictionary<string, NorviviaPageInit> PageInits
        {
            get { return dictPageInit; }
        }
        public List<NorviviaInfo> GetDataRelation()
        {
            return lstDataRel;
        }
        public List<NorviviaInfo> GetDataKey()
        {
            return lstDataKey;
        }
        public void ParseInits(XmlNode nd, bool bGetInit)
        {
            //pageinits全部采取增量方式加入，这样可以使共享document的内部有自身所有需要的init数据。
            NorviviaPageInit pageInit = null;
            foreach (XmlNode initNode in nd.ChildNodes)
            {
                pageInit = NorviviaPageInit.Create(XmlUsing.XMLHelper.GetAttribute(initNode, "type"), XmlUsing.XMLHelper.GetAttribute(initNode,"arg"));
                // A repeated id replaces the earlier entry, and an unrecognised type stores null
                // under its id.
                dictPageInit[XmlUsing.XMLHelper.GetAttribute(initNode, "id")] = pageInit;
            }
        }
    }
}
