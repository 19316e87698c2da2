/*
 * Base for controls bound to a single data column. ParseData reads db, src and col plus save and
 * key flags from the d section into a NorviviaDBColumn that points back at this control, along
 * with an optional default value. At web creation, editability chooses between the edit and
 * readonly controls and can turn off saving. DoLoad then pushes the stored or default value into
 * the chosen control. On postback GetData reads the value back from the edit control.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Web.UI;

namespace FreeGrid
{
    public abstract class NorviviaSingleDataControl : NorviviaControl
    {
        protected object oData = null;
        protected object oDefault = null;
        private NorviviaDBColumn col = null;
        public NorviviaDBColumn DBColumn
        {
            get { return col; }
        }
        protected string strDef = "";
        protected string strDefType = "";
        /// <summary>
        /// Copied from XML and echoed into the datasource literal; "1" and "0" apply only until
        /// ParseData assigns them.
        /// </summary>
        private string strSave = "1";
        private string strKey = "0";

        public override SaveType GetSaveType()
        {
            return SaveType.ePage;
        }
        protected override void ParseData(XmlNode nd)
        {
            base.ParseData(nd);
            string strDB = XmlUsing.XMLHelper.GetAttribute(nd, "db");
            string strSrc = XmlUsing.XMLHelper.GetAttribute(nd, "src");
            string strCol = XmlUsing.XMLHelper.GetAttribute(nd, "col");
            strSave = XmlUsing.XMLHelper.GetAttribute(nd, "save");
            strKey = XmlUsing.XMLHelper.GetAttribute(nd, "key");
            // A column is created only when both src and col are given; db may be empty.
            if (!string.IsNullOrEmpty(strSrc) && !string.IsNullOrEmpty(strCol))
            {
                bool bNeedSave = true;
                // Only the exact text "0" turns saving off, while key uses IsCfgTrue and accepts
                // "1" or "true".
                if (strSave == "0") bNeedSave = false;
                bool bIsKey = false;
                if (NorviviaControl.IsCfgTrue(strKey)) bIsKey = true;
                col = new NorviviaDBColumn(NorviviaDBColType.eGeneral, strDB, strSrc, strCol, bNeedSave, NorviviaControl.IsCfgTrue(XmlUsing.XMLHelper.GetAttribute(nd, "encode")));
                col.IsDataKey = bIsKey;
                col.Data = this;
            }
            //属性页可能包含默认值
            strDef = XmlUsing.XMLHelper.GetAttribute(nd, "def");           
            strDefType = XmlUsing.XMLHelper.GetAttribute(nd, "deftype");
            // The default is computed once, at parse time, through NorviviaValueGetter; an empty
            // def leaves oDefault null.
            if (!string.IsNullOrEmpty(strDef))
                oDefault = NorviviaValueGetter.GetData(Document, strDefType, strDef);
        }
        protected override void GetExtraJsonMap(Dictionary<string, string> dictMap)
        {
            base.GetExtraJsonMap(dictMap);
            string strInnerData = GetInnerDataJson();
            // The leading comma slots any inner data between col and def in the literal.
            if (!string.IsNullOrEmpty(strInnerData)) strInnerData = "," + strInnerData;
            string strDB = "";
            string strSrc = "";
            string strCol = "";
            if (col != null)
            {
                strDB = col.DB;
                strSrc = col.Table;
                strCol = col.Name;
            }
            // For example, db empty, src "t", col "c", save "1" and key "0" give { db:"",
            // src:"t",col:"c",def:"",deftype:"",save:"1",key:"0"}.
            dictMap["datasource"] = "{ db:\"" + strDB + "\", src:\"" + strSrc +
                "\",col:\"" + strCol + "\"" + strInnerData + ",def:\"" + strDef + "\",deftype:\"" + strDefType + "\",save:\"" +
                strSave + "\",key:\"" + strKey + "\"}";
        }
        protected virtual string GetInnerDataJson()
        {
            return "";
        }
        public override NorviviaDBColumn GetValueSource()
        {
            return col;
        }
        protected override Control CreateWebSelf(Page p)
        {
            // This can only switch saving off: a column parsed with save "0" stays off even when
            // editable.
            if (col != null)
                if (col.IsNeedSave)
                    col.IsNeedSave = Editable;//如果不可编辑（包括继承与自身），则不在保存
            if (Editable)
                return CreateEditWebCtrl(p);
            return CreateReadonlyWebCtrl(p);
        }
        public override void SetData(Object o)
        {
            // Any value whose ToString is empty becomes null, including DBNull.Value, so the
            // default can apply on load.
            if (o != null && o.ToString() == string.Empty)
            {
                oData = null;
            }
            else
                oData = o;
        }
        protected virtual void AttachData(NorviviaDocument doc)
        {
            if (Editable)
            {
                // Editable controls fall back to the default when the data is null or DBNull;
                // readonly controls show the data as it is, with no default.
                SetEditWebCtrlData(doc, (oData != null && oData != DBNull.Value) ? oData : oDefault);
            }
            else
                SetReadonlyWebCtrlData(doc, oData);
        }
        public override void DoLoad(NorviviaDocument doc)
        {
            base.DoLoad(doc);
            AttachData(doc);        
        }
        public override object GetData()
        {
            // On postback an editable control returns the posted value from its edit control.
            // Otherwise the stored value is returned, and the default stands in for null only when
            // the control is editable.
            if (Document.GetPage().IsPostBack)
            {
                if (Editable) return GetEditWebCtrlData();
            }
            return !Editable ?
                oData : (oData != null && oData != DBNull.Value) ? oData : oDefault;
        }  
        protected virtual void SetEditWebCtrlData(NorviviaDocument doc, Object o)
        { }
        protected virtual void SetReadonlyWebCtrlData(NorviviaDocument doc, Object o)
        {
            ITextControl itc = GetWebControl() as ITextControl;
            // Text is HTML-encoded and newlines then become <BR> tags, e.g. "a<b" plus a newline
            // and "c" shows as a&lt;b<BR>c. Controls that are not ITextControl receive nothing.
            if (null != itc) itc.Text = System.Web.HttpUtility.HtmlEncode(GetDataText(o)).Replace("\n", "<BR>");
        }
        protected abstract Object GetEditWebCtrlData();
        protected virtual string GetDataText(object o)
        {
            return o == null ? string.Empty : o.ToString();
        }
        protected abstract Control CreateEditWebCtrl(Page p);
        /// <summary>
        /// Label implements ITextControl, so SetReadonlyWebCtrlData can fill it.
        /// </summary>
        protected virtual Control CreateReadonlyWebCtrl(Page p)
        {
            return new System.Web.UI.WebControls.Label();
        }
    }
}
