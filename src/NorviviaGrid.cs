/*
 * Serves AjaxPro calls from grid pages and builds those pages on the server. Client requests can
 * load XML page definitions as JSON, run DLL methods described by a descriptor string, or run SQL
 * looked up by flag through a DBAdapter taken from the manager registered for the current request.
 * Rows come back as arrays or objects. UserExecute, Execute, Executes and ExecutesEx clear the
 * per-session cache after their calls, so objects fetched through GetCache are rebuilt on next
 * use. LoadForDisplay loads a page file into a NorviviaDocument, adds its web controls under a
 * parent control and registers script that recreates the document and binds controls on the
 * client.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.SessionState;
using System.Text;
using System.Collections;
using DBAdapte;
using Linger.Device;
using AjaxPro;
using UserPrivilege;
using GardetorUsing;
using WebUsing;
using Linger.Common;
using NorviviaClassExt;

using System.Xml.Linq;
using System.Data.OleDb;

using FreeGrid;


public class NorviviaGrid
{
    #region Cache and Help
    /// <summary>
    /// Holds at most one instance per type, created on the first Get for that type and returned
    /// unchanged by every later Get for it.
    /// </summary>
    public class Caches
    {
        Dictionary<Type, object> data = new Dictionary<Type, object>();
        public T Get<T>()
        {
            Type type = typeof(T);
            if (!data.ContainsKey(type))
            {
                // Activator.CreateInstance needs a public parameterless constructor on T; for a
                // value type it yields the default value, which is then stored boxed.
                data[type] = Activator.CreateInstance(type);
            }
            return (T)data[type];
        }
    }

    /// <summary>
    /// Without a current request or without a session, a new empty Caches is returned on each
    /// access, so nothing persists. With a session, one Caches is stored under "YshGridCache" and
    /// reused for the life of that session or until ClearCache runs.
    /// </summary>
    protected static Caches CurrentCaches
    {
        get
        {
            HttpContext context = HttpContext.Current;
            if (context == null) return new Caches();
            HttpSessionState session = context.Session;
            if (session == null) return new Caches();
            Caches caches = session["YshGridCache"] as Caches;
            if (caches == null)
            {
                caches = new Caches();
                session["YshGridCache"] = caches;
            }
            return caches;
        }
    }

    /// <summary>
    /// Returns the session-wide instance of T, so callers in the same session share and can modify
    /// one object per type.
    /// </summary>
    public static T GetCache<T>()
    {
        return CurrentCaches.Get<T>();
    }

    /// <summary>
    /// Dropping the session entry makes the next CurrentCaches access create a fresh Caches, so
    /// every cached instance is rebuilt after a DLL call may have changed the data behind it.
    /// </summary>
    static void ClearCache()
    {
        HttpContext context = HttpContext.Current;
        if (context == null) return;
        HttpSessionState session = context.Session;
        if (session == null) return;
        session["YshGridCache"] = null;
    }
    #endregion

    #region Ajax and DB
    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public string LoadXml(string strId, string strFile, bool bDesign)
    {
        // Uses the default page folder conn/gridxml; LoadXml_path lets a caller choose another
        // folder.
        return LoadXml_path(strId, strFile, bDesign, "conn/gridxml");
    }

    /// <summary>
    /// Converter handed to InvokeEx, called once per client argument with the target parameter.
    /// Checks run in order: a wrapped earlier result, then ParamConverter text substitution, then
    /// DateTime and DateTime[] parsing, then JSON deserialization into the parameter type.
    /// </summary>
    public static object AjaxProConvert(object o, System.Reflection.ParameterInfo pi)
    {
        if (null == o) return null;
        if (o.GetType() == typeof(AjaxRealParameter))
        {
            AjaxRealParameter arp = o as AjaxRealParameter;
            // A wrapped value comes from ExecutesEx and already has a runtime type, so it is
            // converted directly instead of being parsed from text.
            return Convert.ChangeType(arp.Value, pi.ParameterType);
        }

        string strTemp = o.ToString();
        // A null result from GetParam means the text is not a known parameter form, so the raw
        // string goes to the method unchanged.
        object param = ParamConverter.GetParam(strTemp);
        if (param != null)
        {
            // Only a result whose text differs from the input counts as a substitution. A result
            // that prints the same as the input falls through to the type-based conversion below.
            if (strTemp != param.ToString()) return param;
        }
        else
        {
            return strTemp;
        }

        if (pi.ParameterType == typeof(DateTime))
        {
            // DateTime.Parse uses the current thread culture, so the accepted date formats depend
            // on the server settings.
            return DateTime.Parse(o.ToString());
        }
        if (pi.ParameterType == typeof(DateTime[]))
        {
            // A non-list value for a DateTime[] parameter yields null rather than an exception;
            // each element is parsed the same way as a single date.
            IList temp = o as IList;
            if (null == temp) return null;
            DateTime[] returnResult = new DateTime[temp.Count];
            for (int n = 0; n < temp.Count; n++)
            {
                returnResult[n] = DateTime.Parse(temp[n].ToString());
            }
            return returnResult;
        }

        // Plain text is read as JSON for the target type; any other value is cast to
        // IJavaScriptObject, and the cast yields null when the value is not one.
        if (o.GetType() == typeof(string))
        {
            return JavaScriptDeserializer.Deserialize(o.ToString(), pi.ParameterType);
        }

        IJavaScriptObject ijso = o as IJavaScriptObject;
        return JavaScriptDeserializer.Deserialize(ijso, pi.ParameterType);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public string LoadXml_path(string strId, string strFile, bool bDesign, string path)
    {
        // An empty or null file name returns an empty string before any document is created.
        if (string.IsNullOrEmpty(strFile)) return "";

        using (NorviviaDocument doc = new NorviviaDocument(strId))
        {
            // Text containing "<" goes to LoadFile as is, without path mapping. Any other name is
            // checked by CheckFileName and mapped under the site root; for example path
            // "conn/gridxml" and file "order" give the mapped path of "/conn/gridxml/order.xml".
            string fileName = strFile.Contains("<") ? strFile : HttpContext.Current.Server.MapPath("/" + CheckFileName(path + "/" + strFile) + ".xml");
            doc.LoadFile(fileName, bDesign, false, null);
            // The document is disposed by the using block only after its JSON has been produced.
            return doc.GetJSON(bDesign);
        }
    }

    /// <summary>
    /// Parses the descriptor string, then calls the target with no arguments when none are given;
    /// otherwise InvokeEx converts each argument through AjaxProConvert.
    /// </summary>
    object InnerCallDLL(string strDLL, JavaScriptArray arrArgs)
    {
        GardetorUsing.NorviviaDllUsing dll = new GardetorUsing.NorviviaDllUsing();
        dll.Parse(strDLL);
        if (arrArgs == null || arrArgs.Count == 0) return dll.Invoke();
        return dll.InvokeEx(arrArgs, AjaxProConvert);
    }

    /// <summary>
    /// 页面配置文件名不能离开其目录
    /// </summary>
    static string CheckFileName(string strFile)
    {
        // The check is only for the substring "..", and the name is returned unchanged when it
        // passes.
        if (strFile.Contains("..")) throw new CanSeeExcept("无效的文件名：" + strFile);
        return strFile;
    }

    /// <summary>
    /// Each SQL entry point passes its statement through this lookup first, so the text from the
    /// client is a flag resolved by XmlHelper.
    /// </summary>
    public static string GetSQLStatement(string strSQLFlag)
    {
        return XmlHelper.GetSQLStatement(strSQLFlag);
    }

    [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
    public JavaScriptArray UserExecute(string strDLL, JavaScriptArray arrArgs)
    {
        // The error callback writes the exception, and then the descriptor and comma-joined
        // arguments, so a failed call can be reproduced from the log.
        JavaScriptArray ret = AjaxHelper.UserExecute(
            delegate() { return InnerCallDLL(strDLL, arrArgs); },
            delegate(Exception err)
            {
                AjaxHelper.AddLog(err);

                Loger lger = new Loger();
                lger.AddLog(string.Format("错误参数：dll->{0}\r\n\targ->{1}", strDLL, StringHelper.LinkArray(arrArgs, ",")));
            },
            true);
        // Runs after AjaxHelper.UserExecute returns, whether the call succeeded or its error was
        // logged.
        ClearCache();
        return ret;
    }

    [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
    public JavaScriptArray Execute(string strDLL, JavaScriptArray arrArgs)
    {
        JavaScriptArray ret = AjaxHelper.UserExecute(
            delegate() { return InnerCallDLL(strDLL, arrArgs); },
            delegate(Exception err)
            {
                AjaxHelper.AddLog(err);

                Loger lger = new Loger();
                lger.AddLog(string.Format("错误参数：dll->{0}\r\n\targ->{1}", strDLL, StringHelper.LinkArray(arrArgs, ",")));
            },
            true);
        ClearCache();
        return ret;
    }


    [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
    public JavaScriptArray Executes(JavaScriptObject[] arrDLL, bool bCheckUser)
    {
        string strDLL = string.Empty;
        JavaScriptArray arrArgs = null;
        JavaScriptArray ret = AjaxHelper.Execute(true,
            delegate()
            {
                JavaScriptArray arrReturn = new JavaScriptArray();
                foreach (JavaScriptObject o in arrDLL)
                {
                    strDLL = o["dll"].ToString();
                    arrArgs = o["args"] as JavaScriptArray;
                    arrReturn.Add(InnerCallDLL(strDLL, arrArgs));
                }
                return arrReturn;
            },
            delegate(Exception err)
            {
                AjaxHelper.AddLog(err);

                Loger lger = new Loger();
                // An entry without an "args" array leaves arrArgs null, so it is replaced with an
                // empty array before it is joined for the log.
                if (null == arrArgs) arrArgs = new JavaScriptArray();

                lger.AddLog(string.Format("错误参数：dll->{0}\r\n\targ->{1}",
                    strDLL, StringHelper.LinkArray(arrArgs, ",")));
            }
            );
        ClearCache();
        return ret;
    }

    [AjaxMethod(HttpSessionStateRequirement.ReadWrite)]
    public JavaScriptArray ExecutesEx(JavaScriptObject[] arrDLL, bool bCheckUser)
    {
        string strDLL = string.Empty;
        JavaScriptArray arrArgs = null;
        JavaScriptArray ret = AjaxHelper.Execute(true,
            delegate()
            {
                JavaScriptArray arrReturn = new JavaScriptArray();
                foreach (JavaScriptObject o in arrDLL)
                {
                    strDLL = o["dll"].ToString();
                    arrArgs = o["args"] as JavaScriptArray;
                    for (int i = 0; null != arrArgs && i < arrArgs.Count; i++)
                    {
                        string s = arrArgs[i].ToStr();
                        if(s.StartsWith("@return")){
                            int nIndex = 0;
                            // A suffix that is not an integer, including a bare "@return", leaves
                            // the argument as its literal text.
                            if(!int.TryParse(s.Substring("@return".Length),out nIndex))continue;
                            // An index that has no result yet, such as "@return1" in the second
                            // entry, leaves the literal text in place, so an entry can only refer
                            // to calls that ran before it.
                            if (nIndex >= arrReturn.Count) continue;
                            // Wrapping the result makes AjaxProConvert use Convert.ChangeType on
                            // it instead of reparsing it as text.
                            arrArgs[i] = new AjaxRealParameter(arrReturn[nIndex]);
                        }
                        continue;
                    }
                    arrReturn.Add(InnerCallDLL(strDLL, arrArgs));
                }
                return arrReturn;
            },
            delegate(Exception err)
            {
                AjaxHelper.AddLog(err);

                Loger lger = new Loger();
                if (null == arrArgs) arrArgs = new JavaScriptArray();

                lger.AddLog(string.Format("错误参数：dll->{0}\r\n\targ->{1}",
                    strDLL, StringHelper.LinkArray(arrArgs, ",")));
            }
            );
        ClearCache();
        return ret;
    }

    /// <summary>
    /// Marks an argument whose value is already a runtime object, so AjaxProConvert bypasses its
    /// text and JSON paths.
    /// </summary>
    public class AjaxRealParameter
    {
        private object oValue = null;
        public AjaxRealParameter(object o) { oValue = o; }
        public object Value { get { return oValue; } }
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray ExecuteSQL(string strConn, string strSQL,params string[] arrArgs)
    {
        return AjaxHelper.UserExecute(
            delegate()
            {
                // strSQL is reassigned inside the delegate, so the error log shows the resolved
                // statement when the lookup succeeded and the original flag when the lookup itself
                // failed.
                strSQL = GetSQLStatement(strSQL);
                DBAdapte.DBAdapter da = GetCurrDBManager().GetDBAdapter(strConn);
                // Arguments pass through ParamConverter.Parse and are then formatted into the
                // statement by DBHelper.Format for this adapter. The count returned by
                // ExecuteCommand is the result.
                int ret = da.ExecuteCommand(DBAdapte.DBHelper.Format(da, strSQL, ParamConverter.Parse(arrArgs)));
                return ret;
            },
            delegate(Exception err)
            {
                AjaxHelper.AddLog(err);

                Loger lger = new Loger();
                lger.AddLog(string.Format("错误语句({1})：{0}", strSQL, strConn));
            },
            true);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray ExecuteSQLs(JavaScriptObject[] arrSQL)
    {
        string strSQL = string.Empty;
        string strConn = string.Empty;
        return AjaxHelper.UserExecute(
            delegate()
            {
                // Resetting the shared variable at the start means a failure before the first
                // statement leaves nothing to log, and the check below skips the SQL log line.
                strSQL = string.Empty;
                foreach (JavaScriptObject o in arrSQL)
                {
                    strSQL = o["sql"].ToString();
                    strConn = o.Contains("db") ? o["db"].ToString() : "";
                    string[] arr = null;
                    if (o.Contains("args"))
                    {
                        JavaScriptArray js = o["args"] as JavaScriptArray;
                        arr = new string[js.Count];
                        for (int n = 0; n < js.Count; n++)
                        {
                            arr[n] = js[n].ToString();
                        }
                    }
                    else
                    {
                        arr = new string[0];
                    }

                    strSQL = GetSQLStatement(strSQL);
                    DBAdapte.DBAdapter da = GetCurrDBManager().GetDBAdapter(strConn);
                    da.ExecuteCommand(DBAdapte.DBHelper.Format(da, strSQL, ParamConverter.Parse(arr)));
                }
                return true;
            },
            delegate(Exception err)
            {
                AjaxHelper.AddLog(err);
                if (!string.IsNullOrEmpty(strSQL))
                {
                    Loger lger = new Loger();
                    lger.AddLog(string.Format("错误语句({1})：{0}", strSQL, strConn));
                }
            },
            true);
    }

    /// <summary>
    /// Returns GetDataList rows for one query; errors log the statement and connection name.
    /// </summary>
    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray ExecuteReader(string strConn, string strSQL, params string[] arrArgs)
    {
        return AjaxHelper.UserExecute(
            delegate()
            {
                return GetDataList(strConn, strSQL, arrArgs);
            },
            delegate(Exception err)
            {
                AjaxHelper.AddLog(err);

                Loger lger = new Loger();
                lger.AddLog(string.Format("错误语句{1}：{0}", strSQL, strConn));
            }
            , false);
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray ExecuteReaders(JavaScriptObject[] arrSQL)
    {
        string strSQL = string.Empty;
        string strConn = string.Empty;
        return AjaxHelper.UserExecute(
            delegate()
            {
                strSQL = string.Empty;
                List<List<JavaScriptArray>> result = new List<List<JavaScriptArray>>();
                foreach (JavaScriptObject o in arrSQL)
                {
                    strSQL = o["sql"].ToString();
                    strConn = o.Contains("db") ? o["db"].ToString() : "";
                    string[] arr = null;
                    if (o.Contains("args"))
                    {
                        JavaScriptArray js = o["args"] as JavaScriptArray;
                        arr = new string[js.Count];
                        for (int n = 0; n < js.Count; n++)
                        {
                            arr[n] = js[n].ToString();
                        }
                    }
                    else
                    {
                        arr = new string[0];
                    }

                    strSQL = GetSQLStatement(strSQL);
                    DBAdapte.DBAdapter da = GetCurrDBManager().GetDBAdapter(strConn);

                    using (IDataReader reader = da.ExecuteReader(DBAdapte.DBHelper.Format(da, strSQL, ParamConverter.Parse(arr))))
                    {
                        result.Add(ReaderHelper.ReadList<JavaScriptArray>(reader,
                            delegate
                            {
                                JavaScriptArray javaScriptArray = new JavaScriptArray();
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    object value = reader[i];
                                    // Decimal values are sent as their string form; every other
                                    // value, including DBNull, is added unchanged.
                                    if (value.GetType() == typeof(Decimal)) javaScriptArray.Add(value.ToString());
                                    else javaScriptArray.Add(value);
                                }
                                return javaScriptArray;
                            }
                        ));
                    }
                }
                return result;
            },
            delegate(Exception err)
            {
                AjaxHelper.AddLog(err);
                if (!string.IsNullOrEmpty(strSQL))
                {
                    Loger lger = new Loger();
                    lger.AddLog(string.Format("错误语句({1})：{0}", strSQL, strConn));
                }
            },
            false);
    }

    /// <summary>
    /// Resolves the flag, runs the reader and turns each row into a list of column values in column
    /// order, with decimals turned into strings.
    /// </summary>
    public List<List<object>> GetDataList(string strConn, string strSQL, params string[] arrArgs)
    {
        strSQL = GetSQLStatement(strSQL);
        DBAdapte.DBAdapter da = GetCurrDBManager().GetDBAdapter(strConn);
        IDataReader reader = da.ExecuteReader(DBAdapte.DBHelper.Format(da, strSQL, ParamConverter.Parse(arrArgs)));

        try
        {
            List<List<object>> result = ReaderHelper.ReadList<List<object>>(reader,
                delegate
                {
                    List<object> list = new List<object>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        object o = reader[i];
                        if (o.GetType() == typeof(Decimal)) list.Add(o.ToString());
                        else list.Add(o);
                    }

                    return list;
                }
            );

            return result;
        }
        finally
        {
            // The reader is disposed in finally, so it is closed even when reading a row throws.
            if (reader != null) reader.Dispose();
        }
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray GetSQLSelectOptions(string strDB, string strSQL, JavaScriptArray arrArgs, bool bXml)
    {
        return AjaxHelper.UserExecute(
            delegate()
            {
                DBAdapte.DBAdapter da = GetDBAdapter(strDB);
                // The connection stays open through parsing and reading, and it is closed when the
                // using block ends.
                using (IDbConnection cnn = da.Open())
                {
                    if (bXml) strSQL = GetSQLStatement(strSQL);

                    strSQL = NorviviaScriptParser.ParseSQL(da, new AjaxJsArray(arrArgs), strSQL);

                    using (IDataReader reader = da.ExecuteReader(strSQL))
                    {
                        return ReaderHelper.ReadDictionary<string, string>(reader,
                            delegate
                            {
                                return reader[0].ToString();
                            },
                            delegate
                            {
                                return reader[1].ToString();
                            });
                    }
                }
            },
            null, 
            false
        );
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public JavaScriptArray GetDLLSelectOptions(string strDLL, JavaScriptArray arrArgs)
    {
        return AjaxHelper.UserExecute(
            delegate()
            {
                GardetorUsing.NorviviaDllUsing dll = new GardetorUsing.NorviviaDllUsing();
                dll.Parse(strDLL);
                dll.strArg = NorviviaScriptParser.ParseValue(new AjaxJsArray(arrArgs), dll.strArg);

                NorviviaDocument doc = new NorviviaDocument("temp");
                using(doc)
                {
                    object result = dll.Invoke(new object[] { doc });
                    // A result that is not a Dictionary<string, string> becomes null here.
                    return result as Dictionary<string, string>;
                }
            },
            null,
            false
        );
    }

    /// <summary>
    /// Connection configuration used when a caller passes a null or empty name.
    /// </summary>
    internal static string DefaultConnCfg { get { return "ConnMain"; } }

    /// <summary>
    /// Name of the logging connection; adapters for it are not given a log DB.
    /// </summary>
    static string LogConnCfg { get { return "ConnLog"; } }

    public static DBAdapte.DBAdapter GetDBAdapter(string strConnCfg)
    {
        // An empty name falls back to ConnMain, so "" and null both reach the main connection.
        if (string.IsNullOrEmpty(strConnCfg)) strConnCfg = DefaultConnCfg;
        DBAdapte.DBAdapter da = DBAdapte.DBAdapter.FromConnCfg(strConnCfg);
        // Every adapter except the log adapter gets the log DB attached. When no manager exists
        // for the current identity, GetLogDB returns null and that null is what gets attached.
        if (strConnCfg != LogConnCfg) da.SetLogDB(GetLogDB());
        return da;
    }

    public static DBAdapte.DBAdapter GetUserDB()
    {
        return GetCurrDBManager().GetDBAdapter("APPUSER");
    }

    /// <summary>
    /// Uses the first entry of X-Forwarded-For when that header is present and non-empty, otherwise
    /// REMOTE_ADDR; for example "a, b" gives "a".
    /// </summary>
    public static string GetClientIP(HttpRequest request)
    {
        string realip = request.ServerVariables["HTTP_X_FORWARDED_FOR"];
        if (!string.IsNullOrEmpty(realip))
            return realip.Split(',')[0];
        return request.ServerVariables["REMOTE_ADDR"];
    }

    public static DBAdapte.DBAdapter GetLogDB()
    {
        DBAdapterManager manager = GetCurrDBManager();
        if (manager == null) return null;
        DBAdapte.DBAdapter db = manager.GetDBAdapter(LogConnCfg);
        // The log adapter has automatic transactions turned off.
        db.NeedAutoTransaction = false;
        return db;
    }

    public static UserCtrlClass GetUserPrivilege()
    {
        // Builds the privilege object over the APPUSER connection taken from the current manager.
        UserCtrlClass user = new UserCtrlClass(GetUserDB());
        return user;
    }

    public static DBAdapte.DBAdapter GetDeviceParamDB()
    {
        return GetCurrDBManager().GetDBAdapter("DeviceParam");
    }

    public static DeviceParamOperate GetDeviceParamOperate()
    {
        // Wraps the DeviceParam connection from the current manager.
        return new DeviceParamOperate(GetDeviceParamDB());
    }

    /// <summary>
    /// Registers a manager for the current identity with GetDBAdapter as its adapter factory. The
    /// identity is the request handler when there is one, otherwise the HttpContext, or the
    /// AppDomain outside a request. GetCurrDBManager computes the identity the same way, and the
    /// two must stay in step for lookups to find the manager.
    /// </summary>
    public static DBAdapterManager CreateDBManager()
    {
        HttpContext context = HttpContext.Current;
        object identify = context;
        if (identify == null) identify = AppDomain.CurrentDomain;
        else
        {
            // Handler is null early in the request pipeline, so the context itself is the identity
            // then; a manager registered at that point is keyed differently from one registered
            // after a handler is set.
            if (null != context.Handler) identify = context.Handler;
        }

        return DBAdapterManager.StartUseDB(identify, GetDBAdapter);
    }

    public static DBAdapterManager GetCurrDBManager()
    {
        HttpContext context = HttpContext.Current;
        object identify = context;
        if (identify == null) identify = AppDomain.CurrentDomain;
        else
        {
            if (null != context.Handler) identify = context.Handler;
        }

        // Looks up the manager registered by CreateDBManager for the same identity.
        return DBAdapterManager.GetManager(identify);
    }
    #endregion

    #region Fun
    public JavaScriptArray GetSQLTree(object parent, string strConn, string strSQL)
    {
        JavaScriptArray arr = new JavaScriptArray();
        // The resolved statement must have a {0} placeholder for the parent test. A parent whose
        // text is "null" gives " IS NULL"; parent 5 gives "=5".
        strSQL = GetSQLStatement(strSQL);
        DBAdapte.DBAdapter da = GetCurrDBManager().GetDBAdapter(strConn);
        if (parent.ToString() == "null") strSQL = string.Format(strSQL, " IS NULL");
        else strSQL = string.Format(strSQL, "=" + parent.ToString());

        using (IDataReader reader = da.ExecuteReader(strSQL))
        {
            while (reader.Read())
            {
                // Column 0 is the node id and column 1 its text. Every node is marked as having
                // children and expanded, and the client loads deeper levels by calling again with
                // that id.
                var node = new
                {
                    text = reader[1].ToString(),
                    hasChildren = true,
                    id = reader[0].ToString(),
                    isexpand = true,
                    complete = true
                };
                arr.Add(node);
            }
        }

        return arr;
    }

    static string QuoteSqlValue(string strValue)
    {
        // Doubles single quotes for use inside a quoted SQL literal, so "it's" becomes "it''s";
        // null stays null.
        return null == strValue ? null : strValue.Replace("'", "''");
    }

    [AjaxMethod(HttpSessionStateRequirement.Read)]
    public string Save(JavaScriptArray arrRequest, JavaScriptArray arrData)
    {
        try
        {
            var requestList = arrRequest.GetList();
            var dataList = arrData.GetList();
            string docid = requestList.GetKeyValue("f");
            // The file is read from conn\gridxml under the application base directory after the
            // ".." check, and not through MapPath.
            string path = string.Format("{0}conn\\gridxml\\{1}.xml", AppDomain.CurrentDomain.BaseDirectory, CheckFileName(docid));
            List<XElement> lstElement = GetXmlElements(path);
            // Positions are fixed: the second child of the root holds relations and the fourth
            // holds nodes. A file with fewer than four children throws, and the caught exception
            // text is returned.
            List<XElement> lstRelation = lstElement[1].GetAllElements();

            List<XElement> listServerToClient = lstRelation
                .GetChildElements(XmlType.Name, "d");
            List<XElement> lstNode = lstElement[3].GetAllElements();

            foreach (XElement serverToClient in listServerToClient) //关系列表
            {
                JSDataKey key = new JSDataKey(serverToClient);
                // Each relation names a connection, a table and a key parameter. The request value
                // for that key decides between updating existing rows and inserting a new one.
                string p_value = requestList.GetKeyValue(key.Param);
                DBAdapter db = GetDBAdapter(key.Db);
                using (IDbConnection cnn = db.Open())
                {
                    List<string[]> lstSqlSet = new List<string[]>();
                    foreach (Hashtable ht in dataList) //明细数据列表
                    {
                        JSData cellData = new JSData(ht);
                        List<XElement> filterd = lstNode.GetChildElements(XmlType.Attribute, "id", cellData.Id);
                        // A cell id with no matching node, or a node without a "d" child, throws
                        // here and ends the whole save with the exception text.
                        XElement cell = filterd[0];
                        XElement clientToServer = cell.GetChildElements(XmlType.Name, "d")[0];
                        DataSource src = new DataSource(clientToServer);
                        // Only cells bound to the same connection and table as the current
                        // relation are written under it.
                        if (key.Db == src.Db && key.Src == src.Src)
                        {
                            if (p_value != "" && p_value != null)
                            {
                                // With key id=7, table tbA and cell column name with value x, this
                                // gives update tbA set name='x' where id='7'. One statement is
                                // issued per cell.
                                string strSQL = string.Format("update {0} set {1}='{2}' where {3}='{4}'",
                                                        src.Src, src.Col, QuoteSqlValue(cellData.Value), key.Param, QuoteSqlValue(p_value));
                                db.ExecuteCommand(strSQL);
                            }
                            else
                            {
                                // Without a key value, the column and value pairs are gathered so
                                // that one insert covers every matching cell.
                                string[] sqlSet = { src.Col, cellData.Value };
                                lstSqlSet.Add(sqlSet);
                            }
                        }
                    }

                    if (lstSqlSet.Count > 0)
                    {
                        StringBuilder colNames = new StringBuilder("");
                        StringBuilder colValues = new StringBuilder("");
                        foreach (var item in lstSqlSet)
                        {
                            colNames.AppendFormat("{0},", item[0]);
                            colValues.AppendFormat("'{0}',", QuoteSqlValue(item[1]));
                        }
                        // Cells name=x and age=3 give insert into tbA (name,age) values ('x','3');
                        // Substring drops the trailing comma from each list.
                        string strSQL = string.Format("insert into {0} ({1}) values ({2})",
                                                key.Src, colNames.ToString().Substring(0, colNames.ToString().Length - 1), colValues.ToString().Substring(0, colValues.ToString().Length - 1));

                        db.ExecuteCommand(strSQL);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            return ex.ToString();
        }

        return "true";
    }

    //加载配置文件，读取配置文件的列表
    public List<XElement> GetXmlElements(string path)
    {
        List<XElement> lstElement = new List<XElement>();
        XElement xElement = XElement.Load(path);
        foreach (XElement item in xElement.Elements())
        {
            lstElement.Add(item);
        }
        return lstElement;
    }

    //excel文件路径
    public static DataSet GetExcelDataSet(string filePath, string sheetName, string selectCols)
    {
        try
        {
            // The Jet 4.0 provider reads the file from UploadFiles under the base directory.
            // HDR=NO treats the first row as data, and IMEX=1 reads mixed-type columns as text.
            string path = string.Format("Provider=Microsoft.Jet.OLEDB.4.0;Extended Properties=\"Excel 8.0;HDR=NO;IMEX=1\";data source={0}UploadFiles\\{1}", AppDomain.CurrentDomain.BaseDirectory, filePath);
            // The sheet name is bracketed with "$" appended; sheet "Sheet1" and "*" give select *
            // from [Sheet1$].
            string strExcel = string.Format("select {0} from [{1}$]", selectCols, sheetName);
            OleDbDataAdapter cmd = new OleDbDataAdapter(strExcel, path);
            DataSet ds = new DataSet();
            // Fill opens and closes the connection itself. Any failure is logged and null
            // returned, so callers must check for null.
            cmd.Fill(ds);
            return ds;
        }
        catch (Exception ex)
        {
            ExceptHelper.Log(ex);
            return null;
        }
    }

    /// <summary>
    /// Selects every column of the sheet.
    /// </summary>
    public static DataSet GetExcelDataSet(string filePath, string sheetName)
    {
        return GetExcelDataSet(filePath, sheetName, "*");
    }

    //根据Excel的FileId, Excel工作表的sheetName和需加载列selectCols获取
    public static DataSet GetExcelDataSet(int fileId, string sheetName, string selectCols)
    {
        try
        {
            DBAdapte.DBAdapter da = GetDBAdapter("");
            string filePath = "";
            using (IDbConnection cnn = da.Open())
            {
                // The stored path is looked up on the default connection, and only the part after
                // the last '/' is kept; "files/a.xls" becomes "a.xls", which is then read from
                // UploadFiles.
                string strSQL = string.Format("SELECT filepath FROM tbUploadFiles WHERE fileid={0}", fileId);
                filePath = da.GetSingleValue(strSQL).ToString();
                string[] array = filePath.Split('/');
                filePath = array[array.Length - 1];
            }

            return GetExcelDataSet(filePath, sheetName, selectCols);
        }
        catch (Exception ex)
        {
            // Failures in the lookup or in reading the file are logged, and null is returned.
            ExceptHelper.Log(ex);
            return null;
        }
    }

    public static DataSet GetExcelDataSet(int fileId, string sheetName)
    {
        // Looks up the file by id and selects every column.
        return GetExcelDataSet(fileId, sheetName, "*");
    }
    #endregion


    /// <summary>
    /// Reads the column names first, then maps each row into an object keyed by column name. Values
    /// stay raw; unlike GetDataList, decimals are not turned into strings.
    /// </summary>
    public List<MyAjaxObject> GetObjectList(string strConn, string strSQL, params string[] arrArgs)
    {
        strSQL = GetSQLStatement(strSQL);
        DBAdapte.DBAdapter da = GetCurrDBManager().GetDBAdapter(strConn);
        IDataReader reader = da.ExecuteReader(DBAdapte.DBHelper.Format(da, strSQL, ParamConverter.Parse(arrArgs)));

        List<string> lstField;
        using (reader)
        {
            lstField = new List<string>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                lstField.Add(reader.GetName(i));
            }

            return ReaderHelper.ReadList<MyAjaxObject>(reader, delegate
            {
                MyAjaxObject l = new MyAjaxObject();
                for (int i = 0; i < lstField.Count; i++)
                {
                    object o = reader[i];
                    l[lstField[i]] = o;
                }

                return l;
            });
        }
    }

    /// <summary>
    /// Copies each compared column into the object under the column name plus a suffix, so column
    /// "price" with suffix "1" is stored as "price1".
    /// </summary>
    void AddObjectField(MyAjaxObject o, IDataReader reader, List<string> lstCompare, string strName)
    {
        for (int nn = 0; nn < lstCompare.Count; nn++)
        {
            string strFieldName = lstCompare[nn];
            o[strFieldName + strName] = reader[strFieldName];
        }
    }

    /// <summary>
    /// Merge-compares two results that must both be sorted ascending by strKeyField, since one pass
    /// walks them together. Only differences are returned: "diff" for a key in both with a
    /// differing field, "only1" and "only2" for a key in one result only. An empty arrCompField
    /// compares every column of the first query.
    /// </summary>
    public List<MyAjaxObject> GetCompareResult(string strConn1, string strSQL1, string[] arrArgs1, string strConn2, string strSQL2, string[] arrArgs2,
        string strKeyField, params string[] arrCompField)
    {
        strSQL1 = GetSQLStatement(strSQL1);
        DBAdapte.DBAdapter da = GetCurrDBManager().GetDBAdapter(strConn1);


        List<string> lstCompare = new List<string>();
        lstCompare.AddRange(arrCompField);

        List<MyAjaxObject> lst1 = new List<MyAjaxObject>();
        using (IDataReader reader = da.ExecuteReader(DBAdapte.DBHelper.Format(da, strSQL1, ParamConverter.Parse(arrArgs1))))
        {
            // The column list is taken from the first query, so the second query must return
            // columns with the same names.
            if (lstCompare.Count == 0)
            {
                for (int n = 0; n < reader.FieldCount; n++)
                {
                    lstCompare.Add(reader.GetName(n));
                }
            }

            lst1 = ReaderHelper.ReadList<MyAjaxObject>(reader,
                delegate
                {
                    MyAjaxObject o = new MyAjaxObject();
                    o[strKeyField] = reader[strKeyField];

                    AddObjectField(o, reader, lstCompare, "1");
                    return o;
                }
            );
        }

        strSQL2 = GetSQLStatement(strSQL2);
        da = GetCurrDBManager().GetDBAdapter(strConn2);

        List<MyAjaxObject> faults = new List<MyAjaxObject>();

        using (IDataReader reader = da.ExecuteReader(DBAdapte.DBHelper.Format(da, strSQL2, ParamConverter.Parse(arrArgs2))))
        {
            int nIndexLst1 = 0;
            while (reader.Read())
            {
                object o2 = reader[strKeyField];
                bool bMatched = false;

                // Trace with first keys [1,3,4] and second keys [1,2,4]: 1 matches. For 2, 3 is
                // greater, so 2 is "only2". For 4, 3 is smaller and becomes "only1", and then 4
                // matches.
                while (nIndexLst1 < lst1.Count)
                {
                    MyAjaxObject my = lst1[nIndexLst1];
                    object o1 = my[strKeyField];
                    // Both key values must be IComparable and of types CompareTo accepts together,
                    // because a key from one query is compared with a key from the other.
                    int iRet = (o1 as IComparable).CompareTo(o2);
                    if (iRet == 0)
                    {
                        AddObjectField(my, reader, lstCompare, "2");

                        bool bSame = true;
                        foreach (string strField in lstCompare)
                        {
                            // Object Equals is used, so DBNull equals DBNull, while equal numbers
                            // of different boxed types count as different.
                            if (!my[strField + "1"].Equals(my[strField + "2"]))
                            {
                                bSame = false;
                                break;
                            }
                        }

                        // Matching rows get "same" as well, but only "diff" rows are added to the
                        // result.
                        my["CompareResult"] = bSame ? "same" : "diff";
                        if (!bSame) faults.Add(my);
                        nIndexLst1++;
                        bMatched = true;
                        break;
                    }
                    else if (iRet < 0) // o1 < o2
                    {
                        my["CompareResult"] = "only1";
                        faults.Add(my);
                        nIndexLst1++;
                    }
                    else //o1 > o2
                    {
                        break;
                    }
                }

                if (!bMatched)
                {
                    //将先于当前的 加入失败列表
                    MyAjaxObject ff = new MyAjaxObject();
                    ff[strKeyField] = reader[strKeyField];
                    ff["CompareResult"] = "only2";
                    AddObjectField(ff, reader, lstCompare, "2");
                    faults.Add(ff);
                }
            }

            // Rows of the first query left after the second is exhausted have no partner and are
            // all "only1".
            for (; nIndexLst1 < lst1.Count; nIndexLst1++)
            {
                MyAjaxObject my = lst1[nIndexLst1];
                my["CompareResult"] = "only1";
                faults.Add(my);
            }
        }

        return faults;
    }

    /// <summary>
    /// Walks the tree depth-first and adds to both lists only for controls with an Id, so entries
    /// at the same position belong to the same control. Children are still visited when their
    /// parent has no Id.
    /// </summary>
    private static void GetControlJs(NorviviaControl c, List<string> lstYsh, List<string> lstDom)
    {
        if (!c.Id.Equals(string.Empty))
        {
            lstYsh.Add("\"" + c.ClientID + "\"");
            lstDom.Add("\"" + c.GetDomCtrlScript() + "\"");
        }

        foreach (NorviviaControl c1 in c.Children)
        {
            GetControlJs(c1, lstYsh, lstDom);
        }
    }

    /// <summary>
    /// 加载YSH控件编辑器
    /// </summary>
    /// <param name="tYshGrid">使用XYshGrid径的Type</param>
    /// <param name="p">控件所在的控件</param>
    /// <param name="strFile">页面配置</param>
    /// <param name="doc">页面对象</param>
    /// <param name="fDo">当权限验证通过时执行</param>
    /// <param name="fGetRoot">获取用于显示的根元素，为Null时，取NorviviaDocument.GetMainControl()</param>
    /// <param name="fInit">页面元素加载前的对象属性初始化</param>
    /// <param name="bCheckRepeat">是否需要检查是否重复提交</param>
    public static bool LoadForDisplay(Type tYshGrid, Control p, string strFile,
        NorviviaDocument doc, DoFunc1<NorviviaControl> fDo, GetFunc1<NorviviaControl, NorviviaDocument> fGetRoot, DoFunc1<NorviviaDocument> fInit,
        bool bCheckRepeat)
    {
        Page page = System.Web.HttpContext.Current.Handler as Page;

        AjaxPro.Utility.RegisterTypeForAjax(tYshGrid);

        doc.SetPage(page);

        object oPrev = page.Session["usernum"];
        // The session value "usernum" must be an int when present; without it the user is -1.
        doc.SetCurrentUser(null == oPrev ? -1 : (int)oPrev);

        ClientHelper.RegisterFileScript(page, "/conn/jsfile/pdp.core.js");
        ClientHelper.RegisterFileScript(page, "/conn/jsfile/XMLHelper.js");
        ClientHelper.RegisterFileScript(page, "/conn/jsfile/grid_js/yshobject.js");
        ClientHelper.RegisterFileScript(page, "/conn/jsfile/grid_js/yshdocument.js");

        string strDir = "/conn/gridxml/";
        // Files whose names start with "uc" come from complexxml, so "ucOrder" maps to
        // /conn/complexxml/ucOrder.xml.
        if (strFile.IndexOf("uc") == 0) strDir = "/conn/complexxml/";
        doc.LoadFile(page.Server.MapPath(strDir + CheckFileName(strFile) + ".xml"), false, true, null);
        // fInit runs after loading and before fDo, so property setup is in place when fDo visits
        // the controls.
        if (null != fInit) fInit.Invoke(doc);

        NorviviaControl yMain = doc.GetMainControl();
        if (null != fDo)
        {
            // fDo is called for every control, since the filter always returns true. It runs
            // before the privilege check, so it runs even when the method returns false.
            yMain.DoSomething(delegate(NorviviaControl c) { fDo.Invoke(c); },
                delegate(NorviviaControl c) { return true; });
        }

        // Without page privilege, no web controls are created and nothing is added to p.
        if (!doc.IsHasPagePriv) return false;


        doc.CreateWebControls();

        NorviviaControl yRoot = yMain;
        if (null != fGetRoot) yRoot = fGetRoot.Invoke(doc);

        // Only the chosen root's web control is added to p; script below still covers every
        // control under the main control.
        Control ctlRoot = yRoot.GetWebControl();
        p.Controls.Add(ctlRoot);

        StringBuilder sbJs = new StringBuilder();
        string strJsEnd = "";

        yMain.DoSomething(
            delegate(NorviviaControl c)
            {
                c.ShowWebControl();

                if (!string.IsNullOrEmpty(c.Id))
                {
                    sbJs.Append("$Y(\"" + c.ClientID + "\").IsEditable=" + (c.Editable? "true": "false") + ";");

                    // For page-saved read-only time controls, a DateTime value is written as its
                    // formatted string and a null or DBNull value clears the field. Any other
                    // value type adds no value script.
                    if (c.GetSaveType() == SaveType.ePage && !c.Editable)
                    {
                        if (c.GetTag() == "time")
                        {
                            object oData = c.GetData();
                            if (null != oData && oData != DBNull.Value)
                            {
                                if (oData.GetType().Equals(typeof(DateTime)))
                                {
                                    DateTime dtTime = (DateTime)oData;
                                    sbJs.Append("$Y(\"" + c.ClientID + "\").value=\"" +
                                        Time.Format.GetDateTimeStr(dtTime, false) +
                                        "\";");
                                }
                            }
                            else
                            {
                                sbJs.Append("$Y(\"" + c.ClientID + "\").value=\"\";");
                            }
                            
                        }
                    }

                    // Show scripts are collected here and run at startup, after the Attach
                    // function has bound the controls.
                    strJsEnd += c.GetShowScript();
                }
            },
           delegate(NorviviaControl c) { return true; }
        );

        List<string> lstYsh = new List<string>();
        List<string> lstDom = new List<string>();
        GetControlJs(yRoot, lstYsh, lstDom);

        StringBuilder sb = new StringBuilder();
        sb.Append(doc.ScriptBlock);
        string strJson = doc.GetJSON(false);
        // With doc.ID "d1", this declares var d1 from CreateYshDocument, parses the JSON with its
        // single quotes escaped, and opens function Attachd1Controls with the collected property
        // scripts.
        sb.Append("\r\nvar " + doc.ID + "=CreateYshDocument(\"" + doc.ID + "\"," + (bCheckRepeat ? "true" : "false") + ");" +
            doc.ID + ".Parse('" + ClientHelper.ReplaceSingleQuote(strJson) +
            "',true);" +
            "function Attach" + doc.ID + "Controls() { " +
            sbJs.ToString());
        sb.Append("YshObject.bindControls([" + StringHelper.LinkArray(lstYsh, ",") +
        "],[" + StringHelper.LinkArray(lstDom, ",") + "]);};");

        page.ClientScript.RegisterClientScriptBlock(
            page.GetType(), "YSH" + doc.ID + "DisplayStart", sb.ToString(), true);

        // The startup script runs after the page elements exist, and it calls the Attach function
        // first and then the show scripts.
        page.ClientScript.RegisterStartupScript(page.GetType(),
            "YSH" + doc.ID + "DisplayEnd", "Attach" + doc.ID + "Controls();" + strJsEnd, true);

        if (bCheckRepeat)
        {
            System.Web.UI.HtmlControls.HtmlGenericControl g = new System.Web.UI.HtmlControls.HtmlGenericControl();
            // Hidden fields carry the server time with milliseconds, plus empty t_span and t_code
            // fields, for the client-side repeat check that the document was created with.
            g.InnerHtml = "<input type=hidden id=t_start name=t_start value=\"" +
                        string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.Now) +
                        "\"><input type=hidden id=t_span name=t_span><input type=hidden id=t_code name=t_code>";

            ctlRoot.Controls.Add(g);
        }

        return true;
    }

    /// <summary>
    /// 取得格式化的网页请求参数
    /// </summary>
    /// <param name="hr">网页请求对象</param>
    public static string GetRequest(HttpRequest hr)
    {
        // Produces script such as var arrRequest=[{key:'a',value:'1'}]; each key and value passes
        // through ClientHelper.GetClientScript, and its single quotes are then escaped with a
        // backslash.
        string[] keys = hr.QueryString.AllKeys;
        StringBuilder sb = new StringBuilder();
        sb.Append("\r\nvar arrRequest=[");
        sb.Append(
            StringHelper.LinkArray(
                keys, ","
                , delegate(string key)
                {
                    return "{key:'" + ClientHelper.GetClientScript(key).Replace("'", "\\'") + "',value:'"
                        + ClientHelper.GetClientScript(hr.QueryString[key]).Replace("'", "\\'") + "'}";
                }
            )
        );
        sb.Append("];");

        return sb.ToString();
    }
}
