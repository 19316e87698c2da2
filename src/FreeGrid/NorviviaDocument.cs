/*
 * Loads a page description from XML into a control tree, named init values, data sources with
 * their tables and columns, and script hooks, then drives loading, saving and deleting that page.
 * LoadFile takes either literal XML (any text containing '<') or a file path, and outside debug
 * mode file contents come from a process-wide cache. CreateWebControls builds the controls and
 * then runs the load sequence: the load-start hook, document-ready callbacks, a Select on each
 * data source, each control's load, the load-finish callbacks, and the load-end hook. Save and
 * Delete can first check for repeated submissions, then run their start hook, each data source,
 * and their end hook, and write an audit log entry when a main request ID was configured. LoadFile
 * must run first, because the other steps use the main control and the tables it builds.
 */
using System;
using System.IO;
using System.Collections.Generic;  
using System.Xml;
using System.Data;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using GardetorUsing;

namespace FreeGrid
{/// <summary>
 /// 引用 NorviviaDog
 /// </summary>
    public class NorviviaDocument : IDisposable,IDataGetter
    {
        /// <summary>
        /// Used only by CheckDog, which runs at the start of every LoadFile.
        /// </summary>
        private NorviviaDogInfo.PDPTimeDog dog = new NorviviaDogInfo.PDPTimeDog();
        /// <summary>
        /// Keeps this default unless the constructor receives a non-empty id.
        /// </summary>
        private string strID = "docNorvivia";
        private Dictionary<string, NorviviaPageInit> dictPageInit = new Dictionary<string, NorviviaPageInit>();
        /// <summary>
        /// Raw attribute sets from the datakey, colrel and selectsource sections, kept so GetJSON
        /// can return them in design mode.
        /// </summary>
        private List<NorviviaInfo> lstDataKey = new List<NorviviaInfo>();
        private List<NorviviaInfo> lstDataRel = new List<NorviviaInfo>();
        private List<NorviviaInfo> lstSelectSource = new List<NorviviaInfo>();
        private string strScript = string.Empty;
        private string strIncludeFiles = string.Empty;
        /// <summary>
        /// Root control parsed from the "show" section; it stays null until LoadFile meets that
        /// section.
        /// </summary>
        private NorviviaControl cMain = null;
        private Page p = null;
        /// <summary>
        /// One data source per connection config name, created on demand by GetTable; load, save
        /// and delete visit them in the order they were created.
        /// </summary>
        private List<NorviviaDataSource> lstSrc = new List<NorviviaDataSource>();
        private string strCheckScript = "";   /// 检查修改(已经修改的没有保存)的脚本(通用JS脚本,调用DLL方法用@{})
        /// <summary>
        /// Set only while parsing datakey, from an eAuto column whose init is a request init.
        /// </summary>
        private string strMainRequestID = string.Empty; /// 主要的Request，在保存时应记录，在删除时使用
        private string strLoadStart = string.Empty;     /// 开始装入数据时执行的代码
        private string strLoadEnd = string.Empty;       /// 装入完毕后执行的代码
        private string strSaveStart = string.Empty;     /// 开始保存前执行的代码
        private string strSaveEnd = string.Empty;       /// 保存完毕后执行的代码
        private string strDeleteStart = string.Empty;   /// 删除前执行的代码
        private string strDeleteEnd = string.Empty;     /// 删除后执行的代码
        private string strShowDesc = string.Empty;      /// 页面的描述，用在工作流日志中
        private object oCacheData = null;                   /// 缓存数据，用于各种数据使用
        /// <summary>
        /// Path of the last file loaded; it stays empty for inline XML and serves as the file key
        /// in the repeat-submission check.
        /// </summary>
        private string file = string.Empty;
        /// <summary>
        /// Holds the "pagepriv" rule; it has no helper until SetCurrentUser is called.
        /// </summary>
        private PrivInfo pi = new PrivInfo();
        public NorviviaDocument(string id)
        {
            if (!string.IsNullOrEmpty(id)) strID = id;
        }
        /// <summary>
        /// Each adapter held here is closed by Dispose.
        /// </summary>
        private Dictionary<string, DBAdapte.DBAdapter> dictDB = new Dictionary<string, DBAdapte.DBAdapter>();
        public void Dispose()
        {
            foreach (KeyValuePair<string, DBAdapte.DBAdapter> kv in dictDB)
            {
                kv.Value.Close();
            }
        }
        /// <summary>
        /// Until this is called, IsHasPagePriv and JudgePriv both return true because the privilege
        /// helper is null.
        /// </summary>
        public void SetCurrentUser(int nUserNum)
        {
            pi.SetDocument(this, nUserNum);
        }
        public bool IsHasPagePriv
        {
            get { return pi.IsHasPriv(); }
        }
        public bool JudgePriv(string strPriv)
        {
            if (pi.Helper == null) return true;
            return pi.Helper.Judge(strPriv);
        }
        public string ShowDesc
        {
            get { return strShowDesc; }
        }
        /// <summary>
        /// Looks for a control with this id first and falls back to an init entry with the same id;
        /// returns null when neither exists. Requires LoadFile to have set the main control.
        /// </summary>
        public object GetDataById(string strId)
        {
            NorviviaControl cCtrl = GetMainControl().GetControlById(strId);
            if (cCtrl == null)
            {
                if (PageInits.ContainsKey(strId))
                {
                    return PageInits[strId].GetData();
                }
            }
            else
            {
                return cCtrl.GetData();
            }
            return null;
        }
        public string ID
        {
            get { return strID; }
        }
        public object CacheData
        {
            get { return oCacheData; }
            set { oCacheData = value; }
        }
        public string ScriptBlock
        {
            get { return strScript; }
            set { strScript = value; }
        }
        public DBAdapte.DBAdapter GetDBAdapter(string strConnCfg)
        {
            return DBAdapte.DBAdapterManager.GetManager(HttpContext.Current.Handler).GetDBAdapter(GetRealValue(strConnCfg));
        }
        public void SetPage(Page page)
        {
            p = page;
        }
        public Page GetPage()
        {
            return p;
        }
        public Dictionary<string, NorviviaPageInit> PageInits
        {
            get { return dictPageInit; }
        }
        public string GetRealValue(string strArg)
        {
            if (!strArg.StartsWith("@")) return strArg;
            strArg = strArg.Substring(1);
            if (!dictPageInit.ContainsKey(strArg)) return strArg;
            NorviviaPageInit pInit = dictPageInit[strArg];
            object o = pInit.GetData();
            // Session inits are read fresh from the page rather than from their stored data.
            if (pInit is NorviviaSessionInit) o = pInit.GetValue(GetPage());
            if (null != o)
            {
                return o.ToString();
            }
            return string.Empty;
        }
        /// <summary>
        /// Finds or creates the data source for the connection name (empty means
        /// NorviviaGrid.DefaultConnCfg) and then the table inside it. A new table takes its select
        /// statement from the first selectsource entry whose id equals the table name, so that
        /// section must be parsed before any datakey or colrel that creates the table.
        /// </summary>
        public NorviviaDBTable GetTable(string strDB, string strName)
        {
            if (string.IsNullOrEmpty(strDB)) strDB = NorviviaGrid.DefaultConnCfg;
            NorviviaDataSource ds = lstSrc.Find(d => d.Name == strDB);
            if (ds == null)
            {
                ds = new NorviviaDataSource(strDB);
                lstSrc.Add(ds);
            }
            NorviviaDBTable dt = ds.Tables.Find(t => t.Name == strName);
            if (null == dt)
            {
                dt = new NorviviaDBTable(strName);
                foreach (NorviviaInfo info in lstSelectSource)
                {
                    if (info["id"] == strName)
                    {
                        dt.SetSelectSource(NorviviaGrid.GetSQLStatement(info["value"]));
                        break;
                    }
                }
                ds.Tables.Add(dt);
            }
            return dt;
        }
        /// <summary>
        /// Static, so the cached XML is shared by every document in the process; it is replaced
        /// when it reports IsUseful as false.
        /// </summary>
        private static XmlContents xmls = null;
        /// <summary>
        /// Builds one init per child from its type and arg attributes. When bGetInit is true,
        /// GetValue runs at once against the page, so SetPage must be called before LoadFile.
        /// </summary>
        private void ParseInits(XmlNode nd, bool bGetInit)
        {
            foreach (XmlNode child in nd.ChildNodes)
            {
                NorviviaPageInit pInit = NorviviaPageInit.Create(XmlUsing.XMLHelper.GetAttribute(child,"type"), XmlUsing.XMLHelper.GetAttribute(child, "arg"));
                if (bGetInit) pInit.GetValue(p);
                dictPageInit[XmlUsing.XMLHelper.GetAttribute(child, "id")] = pInit;
            }
        }
        private void CheckDog()
        {
            if (ConfigHelper.GetConfig("NeedOtherDogSvr") == "1")
            {
                // The port config must parse as an int, otherwise int.Parse throws before any
                // check runs.
                dog.CheckRemote(ConfigHelper.GetConfig("OtherDogSvrIP"), int.Parse(ConfigHelper.GetConfig("OtherDogSvrPort")));
            }
            else
            {
                dog.CheckLocal();
            }
        }
        /// <summary>
        /// Children of the root are handled in document order, and later sections depend on earlier
        /// ones: datakey only adds a column when the init it names already exists. cRoot, if given,
        /// receives the main control as a child.
        /// </summary>
        public void LoadFile(string strXmlFile, bool bDesign, bool bGetInit, NorviviaControl cRoot)
        {
            CheckDog();
            XmlDocument xDoc = new XmlDocument();
            // Text containing '<' is treated as XML; anything else is treated as a file path.
            if (strXmlFile.Contains("<")) xDoc.LoadXml(strXmlFile);
            else
            {
                if (NorviviaCommon.BaseInformation.DEBUG_MODE)
                {
                    xDoc.Load(strXmlFile);
                }
                else
                {
                    // In non-debug mode the file is fetched through the shared cache rather than
                    // read directly.
                    if (xmls == null || !xmls.IsUseful)
                    {
                        xmls = new XmlContents();
                        xmls.IsUseful = true;
                    }
                    xDoc = xmls.Get(strXmlFile);
                }
                file = strXmlFile;
            }
            XmlElement xRoot = xDoc.DocumentElement;
            // Reset here so each load starts with no script; the "script" case then builds on it.
            strScript = "";
            foreach (XmlNode child in xRoot.ChildNodes)
            {
                switch (child.Name)
                {
                    case "show":
                        // Only the first child of "show" is parsed as the main control.
                        cMain = NorviviaControl.ParseXml(this, child.FirstChild, bDesign);
                        strShowDesc = child.Attributes["desc"] == null ? "" : child.Attributes["desc"].Value;
                        if (null != cRoot) cRoot.Children.Add(cMain);
                        break;
                    case "init":
                        ParseInits(child, bGetInit);
                        break;
                    case "selectsource":
                        foreach (XmlNode data in child)
                        {
                            NorviviaInfo info = new NorviviaInfo();
                            info.ReadFromXml(data.Attributes);
                            lstSelectSource.Add(info);
                        }
                        break;
                    case "datakey":
                        foreach (XmlNode data in child)
                        {
                            NorviviaInfo info = new NorviviaInfo();
                            info.ReadFromXml(data.Attributes);
                            lstDataKey.Add(info);
                            // The "type" attribute is cast to the column type enum. A missing
                            // "save" attribute reads as empty, which counts as "not 0", so the
                            // column is saved.
                            NorviviaDBColumn ydbCol = new NorviviaDBColumn((NorviviaDBColType)int.Parse(info["type"]), info["db"], info["src"], info["col"], info["save"] != "0", false);
                            // Columns whose "i" init is unknown are recorded in lstDataKey but
                            // never added to a table.
                            if (dictPageInit.ContainsKey(info["i"]))
                            {
                                NorviviaPageInit pi = dictPageInit[info["i"]];
                                ydbCol.Data = pi;
                                if (ydbCol.ColType == NorviviaDBColType.eAuto)
                                {
                                    NorviviaRequestInit ydbArg = pi as NorviviaRequestInit;
                                    if (null != ydbArg) strMainRequestID = ydbArg.GetArg();
                                }
                                NorviviaDBTable ydbTable = GetTable(ydbCol.DB, ydbCol.Table);
                                ydbTable.AddColumn(ydbCol);
                            }
                        }
                        break;
                    case "colrel":
                        foreach (XmlNode data in child)
                        {
                            NorviviaInfo info = new NorviviaInfo();
                            info.ReadFromXml(data.Attributes);
                            lstDataRel.Add(info);
                            // A colrel ties a general column in one table to a key column in
                            // another through one shared data unit, so the value held by the first
                            // column is the value written through the second. The first column
                            // passes false for the flag that the datakey "save" attribute
                            // controls, and the second passes true.
                            NorviviaDBColumn ydb0 = new NorviviaDBColumn(NorviviaDBColType.eGeneral, info["db0"], info["src0"], info["col0"], false, false);
                            NorviviaDataUnit unit = new NorviviaBaseDataUnit();
                            ydb0.Data = unit;
                            GetTable(ydb0.DB, ydb0.Table).AddColumn(ydb0);
                            NorviviaDBColumn ydb1 = new NorviviaDBColumn(NorviviaDBColType.eKey, info["db1"], info["src1"], info["col1"], true, false);
                            ydb1.Data = unit;
                            GetTable(ydb1.DB, ydb1.Table).AddColumn(ydb1);
                        }
                        break;
                    case "script":
                        // In design mode the last script section replaces the text. Otherwise each
                        // section is appended and the whole accumulated text is parsed again.
                        if (bDesign) strScript = XmlUsing.XMLHelper.GetValue(child);
                        else
                        {
                            strScript += XmlUsing.XMLHelper.GetValue(child);
                            strScript = NorviviaScriptParser.Parse(this, strScript);
                        }
                        break;
                    case "check":
                        strCheckScript = XmlUsing.XMLHelper.GetValue(child);
                        // The check script is kept raw in design mode and parsed otherwise.
                        if (!bDesign) strCheckScript = NorviviaScriptParser.Parse(this, strCheckScript);
                        break;
                    case "loadstart":
                        strLoadStart = XmlUsing.XMLHelper.GetValue(child); break;
                    case "loadend":
                        strLoadEnd = XmlUsing.XMLHelper.GetValue(child); break;
                    case "savestart":
                        strSaveStart = XmlUsing.XMLHelper.GetValue(child); break;
                    case "saveend":
                        strSaveEnd = XmlUsing.XMLHelper.GetValue(child); break;
                    case "deletestart":
                        strDeleteStart = XmlUsing.XMLHelper.GetValue(child); break;
                    case "deleteend":
                        strDeleteEnd = XmlUsing.XMLHelper.GetValue(child); break;
                    case "pagepriv":
                        pi.PrivStr = XmlUsing.XMLHelper.GetValue(child); break;
                    case "includes":
                        strIncludeFiles = XmlUsing.XMLHelper.GetValue(child).Trim();
                        break;
                }
            }
        }
        /// <summary>
        /// Tracks the last use time of each code. A code reused less than 60 seconds after its
        /// stored time is rejected, and a rejection does not refresh the time. For example, a code
        /// used at t is refused at t+30s but accepted and restamped at t+65s.
        /// </summary>
        internal class CodeList
        {
            private Dictionary<string, DateTime> dictCode = new Dictionary<string, DateTime>();
            public bool UseCode(string code, DateTime now)
            {
                if (dictCode.ContainsKey(code))
                {
                    DateTime lastUse = dictCode[code];
                    if ((now - lastUse).TotalSeconds < 60) return false;
                }
                dictCode[code] = now;
                return true;
            }
        }
        /// <summary>
        /// Holds one CodeList per loaded file, so the same code can be used on different pages.
        /// </summary>
        internal class FileCodeList
        {
            private Dictionary<string, CodeList> dictCodeList = new Dictionary<string, CodeList>();
            public bool UseCode(string file, string code, DateTime now)
            {
                if (!dictCodeList.ContainsKey(file)) dictCodeList[file] = new CodeList();
                return dictCodeList[file].UseCode(code, now);
            }
        }
        /// <summary>
        /// Reads t_start (start time), t_span ("milliseconds,field1,field2,...") and t_code
        /// ("code,md5") from the request. Example of the timeout test: a start 70 seconds ago with
        /// a span of 5000 gives 65000 - 5000 = 60000, which is not over 60000, so the request
        /// passes.
        /// </summary>
        private void CheckRepeat()
        {
            if (ConfigHelper.GetConfig("NoCheckRepeat") == "1") return;
            DateTime sTime = DateTime.Parse(p.Request["t_start"].ToString());
            string strSpan = p.Request["t_span"].ToString();
            string[] sSpan = strSpan.Split(',');
            int nMillSecond = int.Parse(sSpan[0]);
            DateTime now = DateTime.Now;
            TimeSpan span = now - sTime;
            if (span.TotalMilliseconds - nMillSecond > 60000)
            {//超过这么长时间报错
                throw new GardetorUsing.CanSeeExcept("请求已超时，请重新发送");
            }
            string strCode = p.Request["t_code"].ToString();
            string[] codes = strCode.Split(',');
            string code = codes[0];
            // The per-file code lists live in session, so repeat detection applies per user
            // session.
            FileCodeList fl = p.Session["filecodes"] as FileCodeList;
            if (null == fl)
            {
                fl = new FileCodeList();
                p.Session["filecodes"] = fl;
            }
            if (!fl.UseCode(this.file, code, now)) throw new GardetorUsing.CanSeeExcept("多次的提交请求");
            string md5 = codes[1];
            string s = "";
            // For t_span "120,a,b" with a=1 and b=2, s becomes "1,2," and the trailing comma is
            // removed before hashing "1,2". For "120," nothing is appended, so the MD5 of an empty
            // string is expected.
            if (sSpan.Length > 2 || sSpan[1] != "")
            {
                for (int i = 1; i < sSpan.Length; i++)
                {
                    s += p.Request[sSpan[i]].ToString();
                    s += ",";
                }
            }
            // The hash comparison ignores letter case on both sides.
            if (NorviviaSM.MD5Helper.GetMd5(s.Length > 1 ? s.Substring(0, s.Length - 1) : "").ToLower() != md5.ToLower()) throw new GardetorUsing.CanSeeExcept("不完整的数据请求");
        }
        public void CreateWebControls()
        {
            /// 先加入所有需要连接的文件
            #region 需要连接的文件
            if (!string.IsNullOrEmpty(strIncludeFiles))
            {
                // Entries are separated by ';'. Names ending in .css, in any letter case, are
                // registered as stylesheets and all others as script files.
                string[] sFiles = strIncludeFiles.Split(';');
                foreach (string file in sFiles)
                {
                    if (file.ToLower().EndsWith(".css")) WebUsing.ClientHelper.RegisterCssFile(p, file);
                    else WebUsing.ClientHelper.RegisterFileScript(p, file);
                }
            }
            #endregion
            // The web controls must exist before GenerateColumns adds page-saved controls'
            // columns, and those columns must be in the tables before the data sources Select.
            cMain.CreateWebControl(p);
            GenerateColumns(cMain);
            CallDllMethod(strLoadStart);
            cMain.DoSomething(delegate(NorviviaControl c) { c.DoDocumentReadyLoad(this); }, null);
            foreach (NorviviaDataSource data in lstSrc)
            {
                data.Select(this);
            }
            cMain.DoSomething(delegate(NorviviaControl c) { c.DoLoad(this); }, null);
            cMain.DoSomething(delegate(NorviviaControl c) { c.DoDocumentLoadFinish(this); }, null);
            CallDllMethod(strLoadEnd);
        }
        /// <summary>
        /// Walks the whole control tree from ctl. Only controls whose save type is ePage and that
        /// have a value source add that column to its table.
        /// </summary>
        public void GenerateColumns(NorviviaControl ctl)
        {
            if (ctl.GetSaveType() == SaveType.ePage)
            {
                NorviviaDBColumn col = ctl.GetValueSource();
                if (col != null)
                {
                    NorviviaDBTable table = GetTable(col.DB, col.Table);
                    table.AddColumn(col);
                }
            }
            foreach (NorviviaControl child in ctl.Children) GenerateColumns(child);
        }
        public string GetJSON(bool bDesign)
        {
            // At run time the client gets only the controls and the check script. Design mode
            // below also sends every setting LoadFile read.
            if (!bDesign)
            {
                return "{ ctrls:" + cMain.GetJSON(bDesign) + ",checkscript : \"" + WebUsing.ClientHelper.GetClientScript(strCheckScript) + "\"}";
            }
            string str = StringHelper.LinkArray<KeyValuePair<string, NorviviaPageInit>>(dictPageInit, ",", kv => kv.Value.ToJSON(kv.Key));
            string strKeys = StringHelper.LinkArray<NorviviaInfo>(lstDataKey, ",", info => info.ToJSON());
            string strRels = StringHelper.LinkArray<NorviviaInfo>(lstDataRel, ",", info => info.ToJSON());
            string strSources = StringHelper.LinkArray<NorviviaInfo>(lstSelectSource, ",", info => info.ToJSON());
            return "{ init : [" + str + "],datakey : [" + strKeys + "],selectsource:[" + strSources + "],colrelations : [" + strRels
                + "],ctrls:" + cMain.GetJSON(bDesign) + ",checkscript : \"" + WebUsing.ClientHelper.GetClientScript(strCheckScript) + "\""
                + ",loadstart : \"" + WebUsing.ClientHelper.GetClientScript(strLoadStart) + "\""
                + ",loadend : \"" + WebUsing.ClientHelper.GetClientScript(strLoadEnd) + "\""
                + ",savestart : \"" + WebUsing.ClientHelper.GetClientScript(strSaveStart) + "\""
                + ",saveend : \"" + WebUsing.ClientHelper.GetClientScript(strSaveEnd) + "\""
                + ",deletestart : \"" + WebUsing.ClientHelper.GetClientScript(strDeleteStart) + "\""
                + ",deleteend : \"" + WebUsing.ClientHelper.GetClientScript(strDeleteEnd) + "\""
                + ",pagepriv : \"" + WebUsing.ClientHelper.GetClientScript(pi.PrivStr) + "\""
                + ",includes : \"" + WebUsing.ClientHelper.GetClientScript(strIncludeFiles) + "\""
                + ",script : \"" + WebUsing.ClientHelper.GetClientScript(strScript) + "\"}";
        }
        public NorviviaControl GetMainControl()
        {
            return cMain;
        }
        /// <summary>
        /// Returns all descendants of pCtrl in depth-first pre-order, not including pCtrl itself.
        /// </summary>
        public List<NorviviaControl> GetAllControls(NorviviaControl pCtrl)
        {
            List<NorviviaControl> lstCtrl = new List<NorviviaControl>();
            foreach (NorviviaControl child in pCtrl.Children)
            {
                lstCtrl.Add(child);
                lstCtrl.AddRange(GetAllControls(child));
            }
            return lstCtrl;
        }
        private object CallDllMethod(string strDll)
        {
            // An empty or missing hook does nothing and returns null.
            if (string.IsNullOrEmpty(strDll)) return null;
            NorviviaDllUsing dll = new NorviviaDllUsing();
            dll.Parse(strDll);
            return dll.Invoke(this);
        }
        /// <param name="bCheckRepeat">是否检查重复提交</param>
        public void Save(bool bCheckRepeat)
        {
            // Runs before any hook or data source is touched, so a rejected request saves nothing.
            if (bCheckRepeat) CheckRepeat();
            CallDllMethod(strSaveStart);
            cMain.DoSomething(delegate(NorviviaControl c) { c.DoDocumentReadySave(this); }, null);
            object oLastRequestKey = null;
            foreach (NorviviaDataSource s in lstSrc)
            {
                // When several data sources return a key, the last non-null one is kept.
                object oKey = s.Save(this);
                if (oKey != null) oLastRequestKey = oKey;
            }
            /// 记录保存日志:
            string strID = GetMainRequestID();
            // With a main request ID configured, the logged key is the last key returned by a save
            // (for example 17 after an insert) or, when none was returned, the current value of
            // that request init.
            string strKey = string.Empty;
            if (!string.IsNullOrEmpty(strID)) strKey = oLastRequestKey == null ? GetRequestInit()[GetMainRequestID()] : oLastRequestKey.ToString();
            // Only controls whose save type is eSelf save themselves here; ePage controls were
            // saved through the data sources above.
            cMain.DoSomething(delegate(NorviviaControl c) { c.DoSave(this); }, delegate(NorviviaControl c) { return c.GetSaveType() == SaveType.eSelf; });
            cMain.DoSomething(delegate(NorviviaControl c) { c.DoDocumentSaveFinish(this); }, null);
            CallDllMethod(strSaveEnd);
            // The audit entry is written to the "ConnMain" adapter only when a key was found.
            if (!string.IsNullOrEmpty(strKey)) NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain").AddAuditLog(DBAdapte.AuditLog.NewBusiness("数据修改", string.Format("【数据修改】页面:{0},ID:{1}", ShowDesc, strKey)));
        }
        public void Delete(bool bCheckRepeat)
        {
            if (bCheckRepeat) CheckRepeat();
            CallDllMethod(strDeleteStart);
            foreach (NorviviaDataSource s in lstSrc)
            {
                // Data sources are deleted in creation order; there are no control callbacks here,
                // unlike Save.
                s.Delete(this);
            }
            CallDllMethod(strDeleteEnd);
            // Logs the request init value, since no data source returns a key on delete.
            if (!string.IsNullOrEmpty(GetMainRequestID())) NorviviaGrid.GetCurrDBManager().GetDBAdapter("ConnMain").AddAuditLog(DBAdapte.AuditLog.NewBusiness("数据删除", string.Format("【数据删除】页面:{0},ID:{1}", ShowDesc, GetRequestInit()[GetMainRequestID()])));
        }
        public string GetMainRequestID()
        {
            return strMainRequestID;
        }
        /// <summary>
        /// Maps each request init's argument name to its current value, with null stored as an
        /// empty string. When two inits share an argument, the one enumerated last wins.
        /// </summary>
        public Dictionary<string, string> GetRequestInit()
        {
            Dictionary<string, string> dictArg = new Dictionary<string, string>();
            foreach (KeyValuePair<string, NorviviaPageInit> kv in dictPageInit)
            {
                NorviviaRequestInit pInit = kv.Value as NorviviaRequestInit;
                if (pInit != null)
                {
                    object o = pInit.GetData();
                    if (null != o) dictArg[pInit.GetArg()] = o.ToString();
                    else dictArg[pInit.GetArg()] = "";
                }
            }
            return dictArg;
        }
        /// <summary>
        /// 用于在FirstLast中重设导航Request值
        /// </summary>
        /// <param name="strId"></param>
        /// <param name="oValue"></param>
        public void SetRequestInit(string strId, object oValue)
        {
            // Updates every request init whose argument name matches strId, not its init id.
            foreach (KeyValuePair<string, NorviviaPageInit> kv in dictPageInit)
            {
                NorviviaRequestInit pInit = kv.Value as NorviviaRequestInit;
                if (pInit != null && pInit.GetArg() == strId)
                {
                    pInit.SetData(oValue);
                }
            }
        }

        /// <summary>
        /// Matches by init id; unknown ids and inits that are not input inits are ignored.
        /// </summary>
        public void SetInputInit(string strId,object oValue)
        {
            if (!dictPageInit.ContainsKey(strId)) return;
            NorviviaInputInit pInit = dictPageInit[strId] as NorviviaInputInit;
            if (null != pInit) pInit.SetData(oValue);
        }
        public List<NorviviaDataSource> GetDataSources()
        {
            return lstSrc;
        }
        /// <summary>
        /// 获取列关系设置
        /// </summary>
        /// <returns></returns>
        public List<NorviviaInfo> GetDataRelation()
        {
            return lstDataRel;
        }
        /// <summary>
        /// 获取数据主键设置
        /// </summary>
        /// <returns></returns>
        public List<NorviviaInfo> GetDataKey()
        {
            return lstDataKey;
        }

        /// <summary>
        /// The key passed to Get is used as the file path to load.
        /// </summary>
        class XmlContents : NorviviaCommon.CacheData<XmlDocument>
        {
            protected override XmlDocument LoadContent(string key)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(key);
                return doc;
            }
        }
    }
}
