/*
 * Builds a tree of page controls from XML and turns it into ASP.NET server controls and
 * client-side object literals. ParseXml picks a registered factory by element name and sets the
 * document and design flag. Parse then reads the base attributes and sends each child section into
 * dictionaries for attributes, styles, events, checks, privileges and nested controls.
 * CreateWebControl walks the tree depth first, creating each server control, applying those
 * dictionaries and attaching children, while GetJSON serializes the same tree. Visibility and
 * editability are worked out on each read through the owning document's privilege checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using GardetorUsing;
using System.Web.UI;
using NorviviaClassExt;
using XmlUsing;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using WebUsing;
using System.Reflection;

namespace FreeGrid
{
    /// <summary>
    /// Subclasses supply the tag, the server control and any extra parsing; the tree structure, XML
    /// sections, web attachment and serialization live here.
    /// </summary>
    public abstract class NorviviaControl : NorviviaDataUnit
    {
        /// <summary>
        /// ParseXml sets this before Parse runs, so nested controls parsed from the c section get
        /// the same design flag as their parent.
        /// </summary>
        private bool bDesignState = false;
        public bool IsDesignState
        {
            get { return bDesignState; }
            set { bDesignState = value; }
        }
        public abstract string GetTag();
        /// <summary>
        /// Returns the control for this node alone; CreateWebControl applies the ID, attributes,
        /// styles and events to it and attaches children. If it returns null, children are still
        /// created but AddWebChild attaches none of them.
        /// </summary>
        protected abstract Control CreateWebSelf(Page p);
        private bool bEditable = true;
        /// <summary>
        /// False only when a privilege entry named "enabled" exists and the document's JudgePriv
        /// rejects its value; without that entry the control counts as enabled.
        /// </summary>
        private bool IsEnable
        {
            get
            {
                if (dictPriv.ContainsKey("enabled"))
                {
                    if (!doc.JudgePriv(dictPriv["enabled"])) return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Checked in order: AlwaysEnable wins outright, then the document's page privilege, then
        /// the "enabled" privilege, and only then the local flag. Setting true therefore cannot
        /// override a denied privilege, while setting false can still lock the control.
        /// </summary>
        public bool Editable
        {
            get
            {
                if (AlwaysEnable) return true;
                if (!doc.IsHasPagePriv) return false;
                if (!IsEnable) return false;
                return bEditable;
            }
            set
            {
                bEditable = value;
            }
        }
        /// <summary>
        /// Same rule as IsEnable but for the "visible" privilege; CreateWebControl uses it to hide
        /// the control and GetJSON reports it.
        /// </summary>
        public bool Visible
        {
            get
            {
                if (dictPriv.ContainsKey("visible"))
                {
                    if (!doc.JudgePriv(dictPriv["visible"])) return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Server control from CreateWebSelf; once set, later CreateWebControl calls return at
        /// once.
        /// </summary>
        private Control c = null;

        private string strId = "";
        public string Id
        {
            get { return strId; }
            set { strId = value; }
        }
        /// <summary>
        /// Document ID and Id joined by an underscore, e.g. document "f1" and Id "name" give
        /// "f1_name"; used as the server control ID and as the id in non-design JSON.
        /// </summary>
        public string ClientID
        {
            get { return Document.ID + "_" + strId; }
        }
        private string strName = "";
        public string Name
        {
            // Falls back to Id when no name was given.
            get { return string.IsNullOrEmpty(strName) ? strId : strName; }
            set { strName = value; }
        }
        private NorviviaDocument doc = null;

        public NorviviaDocument Document
        {
            get { return doc; }
            set { doc = value; }
        }
        private string strDesc = "";
        private string strDescr = "";
        public string Description
        {
            get { return strDesc; }
            set { strDesc = value; }
        }
        public string Descr
        {
            get { return strDescr; }
            set { strDescr = value; }
        }
        private bool bAlwaysEditable = false;

        private NorviviaControl cParent = null;
        private List<NorviviaControl> lstChildren = new List<NorviviaControl>();
        /// <summary>
        /// Filled from the XML sections sa, a, s, e, dc, ce and p in the order these fields are
        /// declared.
        /// </summary>
        protected Dictionary<string, string> dictSelfAttr = new Dictionary<string, string>();
        protected Dictionary<string, string> dictAttribute = new Dictionary<string, string>();
        /// <summary>
        /// Sorted, so styles are applied and serialized in sorted key order rather than XML order.
        /// </summary>
        protected SortedDictionary<string, string> dictStyle = new SortedDictionary<string, string>();
        protected Dictionary<string, string> dictEvent = new Dictionary<string, string>();
        protected Dictionary<string, string> dictCheck = new Dictionary<string, string>();
        protected Dictionary<string, string> dictCommonEvent = new Dictionary<string, string>();
        protected Dictionary<string, string> dictPriv = new Dictionary<string, string>();
        public NorviviaControl Parent
        {
            get { return cParent; }
            set { cParent = value; }
        }
        public List<NorviviaControl> Children
        {
            get { return lstChildren; }
        }
        public Dictionary<string, string> DictSelfAttr
        {
            get { return dictSelfAttr; }
        }
        public bool AlwaysEnable
        {
            get { return bAlwaysEditable; }
            set { bAlwaysEditable = value; }
        }
        /// <summary>
        /// Pre-order depth-first search: the node is tested before its children, children in list
        /// order, and the first match ends the walk; null if nothing matches.
        /// </summary>
        public NorviviaControl Find(Predicate<NorviviaControl> f)
        {
            if (f(this)) return this;
            NorviviaControl yct = null;
            foreach (NorviviaControl child in lstChildren)
            {
                yct = child.Find(f);
                if (null != yct) return yct;
            }
            return null;
        }
        /// <summary>
        /// Adds every match to the shared list, in the same pre-order as Find.
        /// </summary>
        private void FindAdd(List<NorviviaControl> lstMeet, Predicate<NorviviaControl> f)
        {
            if (f(this)) lstMeet.Add(this);
            foreach (NorviviaControl child in lstChildren)
            {
                child.FindAdd(lstMeet, f);
            }
        }
        public List<NorviviaControl> FindAll(Predicate<NorviviaControl> f)
        {
            List<NorviviaControl> lstMeet = new List<NorviviaControl>();
            FindAdd(lstMeet, f);
            return lstMeet;
        }
        /// <summary>
        /// Compares Id, not ClientID; with duplicate ids the first one in pre-order wins.
        /// </summary>
        public NorviviaControl GetControlById(string id)
        {
            return Find(c =>
            {
                return c.Id == id;
            });
        }
        /// <summary>
        /// Calls fDo on each node that passes fMeet, or on every node when fMeet is null. Children
        /// are visited whether or not their parent matched.
        /// </summary>
        public void DoSomething(DoFunc1<NorviviaControl> fDo, Predicate<NorviviaControl> fMeet)
        {
            if (fMeet == null || fMeet(this))
                fDo(this);
            foreach (NorviviaControl child in lstChildren)
            {
                child.DoSomething(fDo, fMeet);
            }
        }
        /// <summary>
        /// Base attributes are read first, so Id, Name and AlwaysEnable are set before any section
        /// is handled; sections are then processed in document order.
        /// </summary>
        public virtual void Parse(XmlNode nd)
        {

            ParseBaseInfo(nd);
            // This local holds XML child nodes and shadows the field of the same name.
            XmlNodeList lstChildren = nd.ChildNodes;
            foreach (XmlNode chd in lstChildren)
            {
                ParseSubInfo(chd.Name, chd);
            }
        }
        protected virtual void ParseBaseInfo(XmlNode nd)
        {
            Id = XMLHelper.GetAttribute(nd, "id");
            Name = XMLHelper.GetAttribute(nd, "name");
            Description = XMLHelper.GetAttribute(nd, "desc");
            Descr = XMLHelper.GetAttribute(nd, "descr");
            AlwaysEnable = IsCfgTrue(XMLHelper.GetAttribute(nd, "alwaysenable"));
        }
        protected virtual void ParseSubInfo(string strSubName, XmlNode nd)
        {
            // Section names match case-insensitively; an unknown name is ignored.
            switch (strSubName.ToLower())
            {
                case "sa": ParseInfo(nd, dictSelfAttr); break;//self attribute
                case "a": ParseInfo(nd, dictAttribute); break;
                case "s": ParseInfo(nd, dictStyle); break;
                // Each element under c is built with this control's document and design flag.
                // Elements with no registered factory, or whose factory fails, come back null and
                // are dropped; the rest get this control as parent and are appended in document
                // order.
                case "c":
                    foreach (XmlNode childNode in nd.ChildNodes)
                    {
                        NorviviaControl norvivia = ParseXml(Document, childNode, IsDesignState);
                        if (norvivia == null) continue;
                        norvivia.cParent = this;
                        Children.Add(norvivia);
                    }
                    break;
                case "e": ParseEvent(nd); break;
                case "ce": ParseCommonEvent(nd); break;
                case "d": ParseData(nd); break;
                case "dc": ParseCheck(nd); break;
                case "p": ParseInfo(nd, dictPriv); break;
            }
        }
        /// <summary>
        /// Attributes are read before child elements, so a child element overwrites an attribute of
        /// the same name, e.g. s with width="10" and a child width of 20 leaves width = 20. Later
        /// duplicates also replace earlier ones.
        /// </summary>
        protected void ParseInfo(XmlNode nd, IDictionary<string, string> dictInfo)
        {
            foreach (XmlAttribute attr in nd.Attributes)
            {
                dictInfo[attr.Name] = attr.Value;
            }
            foreach (XmlNode childNode in nd.ChildNodes)
            {
                dictInfo[childNode.Name] = XMLHelper.GetValue(childNode);
            }
        }
        /// <summary>
        /// Only child elements count; each element name becomes the client attribute name when
        /// AttachEvents runs, so an onclick child becomes the onclick attribute.
        /// </summary>
        protected virtual void ParseEvent(XmlNode nd)
        {
            foreach (XmlNode childNode in nd.ChildNodes)
            {
                dictEvent[childNode.Name] = XMLHelper.GetValue(childNode);
            }
        }
        protected virtual void ParseCommonEvent(XmlNode nd)
        {
            foreach (XmlNode childNode in nd.ChildNodes)
            {
                dictCommonEvent[childNode.Name] = XMLHelper.GetValue(childNode);
            }
        }
        protected virtual void ParseData(XmlNode nd)
        {
        }
        /// <summary>
        /// Keyed by each child's type attribute; two checks of the same type keep only the last.
        /// </summary>
        protected virtual void ParseCheck(XmlNode nd)
        {
            foreach (XmlNode childNode in nd.ChildNodes)
            {
                dictCheck[XMLHelper.GetAttribute(childNode, "type")] = XMLHelper.GetValue(childNode);
            }
        }

        public Control GetWebControl()
        {
            return c;
        }
        /// <summary>
        /// Reads the server control, so it only has a value after CreateWebControl has run.
        /// </summary>
        public virtual string GetDomCtrlScript()
        {
            return GetWebControl().ClientID;
        }
        /// <summary>
        /// Order matters: the ID and the hidden style are set before the styles are attached.
        /// Children are built after this control exists, so AddWebChild has a parent. CreateWebEnd
        /// runs last, after every child is attached.
        /// </summary>
        public void CreateWebControl(Page p)
        {
            if (null != this.c) return;
            Control c = CreateWebSelf(p);
            if (null != c)
            {
                this.c = c;
                if (!Id.Equals(string.Empty)) this.c.ID = ClientID;//需要确认内部控件，这个值不能为空
                // This writes into dictStyle itself, so a later GetJSON also reports display none.
                if (!Visible) dictStyle["display"] = "none";//这里设定为none
                AttachAttributes(c);
                AttachSytles(c);
                AttachEvents(c);
            }
            foreach (NorviviaControl child in Children)
            {
                child.CreateWebControl(p);
                AddWebChild(child.GetWebControl());
            }
            CreateWebEnd();
        }
        /// <summary>
        /// Applies this node's attributes, styles and events to any other control the caller
        /// supplies.
        /// </summary>
        public void AttachAppendSomthing(Control contorl)
        {
            AttachAttributes(contorl);
            AttachSytles(contorl);
            AttachEvents(contorl);
        }
        public virtual void ShowWebControl()
        {
        }
        public virtual string GetShowScript()
        {
            return string.Empty;
        }
        /// <summary>
        /// Control.FindControl searches only the current naming container, so this also descends
        /// into every child depth first and returns the first hit.
        /// </summary>
        private Control FindControl(Control ctrl, string strCtrlId)
        {
            Control ret = ctrl.FindControl(strCtrlId);
            if (ret != null) return ret;

            foreach (Control child in ctrl.Controls)
            {
                ret = FindControl(child, strCtrlId);
                if (ret != null) return ret;
            }
            return null;
        }
        /// <summary>
        /// If selfattr displayctrl names a control found anywhere on the page, the child goes there
        /// instead. If no control has that name, the child goes under this control. A null child,
        /// or no server control of its own, adds nothing.
        /// </summary>
        protected virtual void AddWebChild(Control cChild)
        {
            if (cChild == null || null == c) return;
            if (!string.IsNullOrEmpty(dictSelfAttr.GetValue("displayctrl", string.Empty)))
            {
                Control ctrl = FindControl(Document.GetPage(), dictSelfAttr.GetValue("displayctrl", ""));
                if (ctrl != null)
                {
                    ctrl.Controls.Add(cChild);
                    return;
                }
            }
            c.Controls.Add(cChild);
        }
        /// <summary>
        /// Only WebControl, HtmlGenericControl and NorviviaUserControl receive attributes; any
        /// other type ignores them silently.
        /// </summary>
        protected void AttachAttributes(Control c, Dictionary<string, string> dictAttr)
        {
            AttributeCollection attrs = null;
            WebControl web = c as WebControl;
            if (web != null)
            {
                attrs = web.Attributes;
            }
            else
            {
                HtmlGenericControl html = c as HtmlGenericControl;
                if (null != html)
                {
                    attrs = html.Attributes;
                }
                else
                {
                    NorviviaUserControl yuc = c as NorviviaUserControl;
                    if (null != yuc) attrs = yuc.Attributes;
                }
            }
            if (null == attrs) return;
            // Entries overwrite any existing attribute of the same name.
            foreach (KeyValuePair<string, string> item in dictAttr)
            {
                attrs[item.Key] = item.Value;
            }
        }
        protected virtual void AttachAttributes(Control c)
        {
            AttachAttributes(c, dictAttribute);
        }
        /// <summary>
        /// Only WebControl and HtmlContainerControl expose styles here; for other types this
        /// returns null and AttachSytles applies nothing.
        /// </summary>
        protected CssStyleCollection GetControlStyle(Control c)
        {
            WebControl web = c as WebControl;
            if (web != null) return web.Style;
            HtmlContainerControl html = c as HtmlContainerControl;
            if (null != html) return html.Style;
            return null;
        }
        protected virtual void AttachSytles(Control c)
        {
            CssStyleCollection styles = GetControlStyle(c);
            if (null == styles) return;
            foreach (KeyValuePair<string, string> item in dictStyle)
            {
                styles[item.Key] = item.Value;
            }
        }
        protected virtual void CreateWebEnd()
        { }
        /// <summary>
        /// Builds a new map, leaving dictEvent unchanged; GetJSON serializes dictEvent unconverted.
        /// Each value goes through NorviviaScriptParser with the document before it becomes a
        /// client attribute.
        /// </summary>
        private Dictionary<string, string> EventToClient()
        {
            Dictionary<string, string> dictEvt = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> item in dictEvent)
            {
                dictEvt[item.Key] = NorviviaScriptParser.Parse(Document, item.Value);
            }
            return dictEvt;
        }
        protected virtual void AttachEvents(Control c)
        {
            Dictionary<string, string> dictEvt = EventToClient();
            AttachAttributes(c, dictEvt);
        }

        /// <summary>
        /// Base controls return eNone; NorviviaSingleDataControl returns ePage.
        /// </summary>
        public virtual SaveType GetSaveType()
        {
            return SaveType.eNone;
        }
        /// <summary>
        /// The load and save hooks below are empty here; subclasses override those they need, as
        /// NorviviaSingleDataControl does with DoLoad.
        /// </summary>
        public virtual void DoDocumentReadyLoad(NorviviaDocument doc)
        {

        }
        public virtual void DoLoad(NorviviaDocument doc)
        {
        }
        public virtual void DoDocumentLoadFinish(NorviviaDocument doc)
        {
        }
        public virtual void DoDocumentReadySave(NorviviaDocument doc)
        {
        }
        public virtual void DoSave(NorviviaDocument doc)
        {
        }
        public virtual void DoDocumentSaveFinish(NorviviaDocument doc)
        {
        }

        public virtual NorviviaDBColumn GetValueSource()
        {
            return null;
        }

        public override object GetData()
        {
            return null;
        }
        public override void SetData(object o)
        {
        }
        public virtual object GetDataContent()
        {
            return GetData();
        }

        //make sure element are same type of data :object or array.
        private void AppendJson(StringBuilder sb, string key, string value, bool bArray)
        {
            // Empty or whitespace-only content adds nothing; otherwise a leading comma is added,
            // e.g. key attrs and value "w":"1" append ,attrs:{"w":"1"}.
            if (string.IsNullOrEmpty(value.Trim())) return;
            if (bArray) sb.Append(",").Append(key).Append(":[").Append(value).Append("]");
            else sb.Append(",").Append(key).Append(":{").Append(value).Append("}");
        }

        /// <summary>
        /// Builds an object literal with unquoted top-level keys: the fixed fields, then each
        /// non-empty section, then the privilege flags, then subclass pairs. Design mode uses the
        /// raw Id and keeps empty values; otherwise it uses ClientID and skips entries with empty
        /// values. Children use the same flag.
        /// </summary>
        public virtual string GetJSON(bool bDesign)
        {
            StringBuilder sb = new StringBuilder();

            string strId = "";
            if (bDesign) strId = "id:\"" + Id + "\",";
            else strId = "id:\"" + ClientID + "\",";
            // Placeholder {5} is Descr and {4} is AlwaysEnable, written as "1" or an empty string.
            sb.Append(string.Format("tag:\"{0}\",{1}name:\"{2}\",desc:\"{3}\",descr:\"{5}\",alwaysenable:\"{4}\"",
                 GetTag(), strId, ClientHelper.GetClientScript(Name), ClientHelper.GetClientScript(Description), bAlwaysEditable ? "1" : "", ClientHelper.GetClientScript(Descr)));//url encode
            string strAttrs = StringHelper.LinkArray<KeyValuePair<string, string>>(dictAttribute, ",", kv =>
            {
                return "\"" + kv.Key + "\":\"" + ClientHelper.GetClientScript(kv.Value) + "\"";
            }, kv =>
            {
                // Returns true to drop an entry, which happens only outside design mode and only
                // for empty values.
                return !bDesign && kv.Value.Length == 0;
            });
            AppendJson(sb, "attrs", strAttrs, false);
            AppendJson(sb, "selfattr", StringHelper.LinkArray<KeyValuePair<string, string>>(dictSelfAttr, ",", kv =>
            {
                return "\"" + kv.Key + "\":\"" + ClientHelper.GetClientScript(kv.Value) + "\"";
            }, kv =>
            {
                return !bDesign && kv.Value.Length == 0;
            }), false);
            // Styles go through the local LinkArray, which accepts any IDictionary, including this
            // SortedDictionary.
            AppendJson(sb, "styles", LinkArray<string, string>(dictStyle, ",", kv =>
            {
                return "\"" + kv.Key + "\":\"" + ClientHelper.GetClientScript(kv.Value) + "\"";
            }, kv =>
            {
                return !bDesign && kv.Value.ToStr().Length == 0;
            }), false);
            // Children are never filtered; a control with no children writes no children key,
            // because AppendJson skips empty content.
            AppendJson(sb, "children", StringHelper.LinkArray<NorviviaControl>(lstChildren, ",", norvivia => norvivia.GetJSON(bDesign)), true);
            AppendJson(sb, "events", StringHelper.LinkArray<KeyValuePair<string, string>>(dictEvent, ",", kv =>
            {
                // Unlike attrs, selfattr and styles, the keys in events, privs, checks and
                // commonevents are written unquoted.
                return kv.Key + ":\"" + ClientHelper.GetClientScript(kv.Value) + "\"";
            }, kv =>
            {
                return !bDesign && kv.Value.Length == 0;
            }), false);
            AppendJson(sb, "privs", StringHelper.LinkArray<KeyValuePair<string, string>>(dictPriv, ",", kv =>
            {
                return kv.Key + ":\"" + ClientHelper.GetClientScript(kv.Value) + "\"";
            }, kv =>
            {
                return !bDesign && kv.Value.Length == 0;
            }), false);
            AppendJson(sb, "checks", StringHelper.LinkArray<KeyValuePair<string, string>>(dictCheck, ",", kv =>
            {
                return kv.Key + ":\"" + ClientHelper.GetClientScript(kv.Value) + "\"";
            }, kv =>
            {
                return !bDesign && kv.Value.Length == 0;
            }), false);
            AppendJson(sb, "commonevents", StringHelper.LinkArray<KeyValuePair<string, string>>(dictCommonEvent, ",", kv =>
            {
                return kv.Key + ":\"" + ClientHelper.GetClientScript(kv.Value) + "\"";
            }, kv =>
            {
                return !bDesign && kv.Value.Length == 0;
            }), false);
            // Written only when false; without these keys the control passed the enabled and
            // visible checks.
            if (!bDesign)
            {
                if (!IsEnable) sb.Append(",isEnable:false");
            }
            if (!bDesign)
            {
                if (!Visible) sb.Append(",isVisible:false");
            }
            sb.Append(" ");

            Dictionary<string, string> dictMap = new Dictionary<string, string>();
            // Subclass values are appended raw, so each must already be valid literal text;
            // NorviviaSingleDataControl adds datasource this way.
            GetExtraJsonMap(dictMap);
            foreach (KeyValuePair<string, string> pair in dictMap)
            {
                sb.Append("," + pair.Key + ":" + pair.Value);
            }
            string strJson = "{" + sb.ToString() + "}";
            return strJson;
        }
        /// <summary>
        /// Joins the pairs that are not skipped and then removes the trailing separator, e.g. "a,"
        /// + "b," becomes "a,b"; if every pair is skipped the result is empty.
        /// </summary>
        static string LinkArray<TKey, TValue>(IDictionary<TKey, TValue> array, string strLink, ToStringFunc<TKey, TValue> fToString, SkipFunc<TKey, TValue> fSkip)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<TKey, TValue> pair in array)
            {
                if (fSkip(pair)) continue;
                sb.Append(fToString(pair));
                sb.Append(strLink);
            }
            string str = sb.ToString();

            return str.Length == 0 ? str : str.Substring(0, str.Length - strLink.Length);
        }

        protected virtual void GetExtraJsonMap(Dictionary<string, string> dictMap)
        {
        }

        /// <summary>
        /// The element name selects the factory case-sensitively; an unknown name or a null from
        /// the factory gives null. The document and design flag are set before Parse so that nested
        /// sections can use them.
        /// </summary>
        public static NorviviaControl ParseXml(NorviviaDocument doc, XmlNode ndRoot, bool bDesign)
        {
            string strType = ndRoot.Name;
            //未知
            if (string.IsNullOrEmpty(strType)) return null;
            //未知
            if (!dictCreateFunc.ContainsKey(strType)) return null;
            NorviviaControl ctrl = dictCreateFunc[strType]();
            if (null == ctrl) return null;
            ctrl.Document = doc;
            ctrl.IsDesignState = bDesign;
            ctrl.Parse(ndRoot);
            return ctrl;
        }

        /// <summary>
        /// A static registry shared by every document in the process.
        /// </summary>
        private static Dictionary<string, GetFunc<NorviviaControl>> dictCreateFunc = new Dictionary<string, GetFunc<NorviviaControl>>();
        /// <summary>
        /// A null factory removes the type; registering the same type again replaces the earlier
        /// factory.
        /// </summary>
        public static void Register(string strType, GetFunc<NorviviaControl> fCreate)
        {
            if (null == fCreate) dictCreateFunc.Remove(strType);
            else dictCreateFunc[strType] = fCreate;
        }
        public static void Register(string strType, Assembly ass, string strClass)
        {
            // Type lookup ignores case and must succeed; any failure during lookup or construction
            // makes the factory return null, and ParseXml then returns null for that node.
            NorviviaControl Factory()
            {
                try
                {
                    // Creates a new instance on every call, so each node gets its own control; a
                    // type not derived from NorviviaControl also gives null through the as cast.
                    return Activator.CreateInstance(ass.GetType(strClass, true, true)) as NorviviaControl;
                }
                catch
                {
                    return null;
                }
            }
            Register(strType, Factory);
        }
        /// <summary>
        /// Accepts "1" or "true" in any case; null and any other text are false.
        /// </summary>
        public static bool IsCfgTrue(string cfg)
        {
            if (null == cfg) return false;
            if (cfg == "1") return true;
            return cfg.ToLower() == "true";
        }
        /// <summary>
        /// Accepts "0" or "false" in any case; null returns false here too, so a missing value is
        /// neither true nor false.
        /// </summary>
        public static bool IsCfgFalse(string cfg)
        {
            if (null == cfg) return false;
            if (cfg == "0") return true;
            return cfg.ToLower() == "false";
        }

        /// <summary>
        /// Callbacks for LinkArray: one decides whether a pair is skipped, the other renders it.
        /// </summary>
        private delegate bool SkipFunc<TKey, TValue>(KeyValuePair<TKey, TValue> t);
        private delegate string ToStringFunc<TKey, TValue>(KeyValuePair<TKey, TValue> t);
    }
}
