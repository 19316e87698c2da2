/*
 * Wraps server-side Ajax calls so every result reaches the browser as an array: [true, value] on
 * success, [false, code, message] on failure. Execute opens a database manager for the call, sets
 * its auto-transaction flag, runs the delegate, then commits, or rolls back and logs if anything
 * throws. UserExecute first checks the session for "userid" and returns the session-expired error
 * without touching the database. RegisterCheckScript puts a client function on the page that wraps
 * client calls in the same shape. MyAjaxObject is a key/value bag that its own converter
 * serializes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AjaxPro;
using DBAdapte;
using System.Web;
using System.Data.Common;
using NorviviaClassExt;
using FreeGrid;

public class AjaxHelper
{
    public AjaxHelper()
    {

    }

    /// <summary>
    /// Appended to the relative path given to RegisterCheckScript to locate the client script file.
    /// </summary>
    private static string strBackJsFile = @"/conn/jsfile/BackData.js";

    public static string BackJsFile
    {
        get { return strBackJsFile; }
        set
        {
            lock (strBackJsFile)
            {
                strBackJsFile = value;
            }
        }
    }
    
    /// <summary>
    /// Failure shape shared by this class: code 1 means an expired session and code 2 means a
    /// caught exception.
    /// </summary>
    public static JavaScriptArray GetGeneralError(int nCode, String strMsg)
    {
        return new JavaScriptArray { false, nCode, strMsg };
    }

    public static JavaScriptArray GetSessionOutError()
    {
        return GetGeneralError(1, "登录信息已过期");
    }

    /// <summary>
    /// Element 0 being true is what lets the client tell a success array from an error array.
    /// </summary>
    public static JavaScriptArray Output(object o)
    {
        return new JavaScriptArray { true, o };
    }

    /// <summary>
    /// The script file is registered on every call; only the inline block is guarded by the
    /// "BackData" key, so it is added once per page.
    /// </summary>
    public static void RegisterCheckScript(System.Web.UI.Page page, string strRelativePath)
    {
        WebUsing.ClientHelper.RegisterFileScript(page, strRelativePath + strBackJsFile);
        if (page.ClientScript.IsClientScriptBlockRegistered("BackData"))
            return;

        // ExecuteBack runs f and passes its result to GetBkData. A client-side throw is turned
        // into { value: [false, number, message] }, the same shape as GetGeneralError. The server
        // time at render is baked into the script text as data.time.
        string strScript = "function ExecuteBack(f) { var data; try { data = GetBkData(f()); } catch (E) { data = GetBkData({ value: [false, E.number, E.message] }); }; data.time = \"" + Time.Format.GetDateTimeStr(DateTime.Now, false) + "\"; return data; }";
        page.ClientScript.RegisterClientScriptBlock(page.GetType(), "BackData", strScript, true);
    }

    public static string GetNowString()
    {
        return Time.Format.GetDateTimeStr(DateTime.Now, true, true, true, true, true, true, false);
    }

    /// <summary>
    /// Unwraps one level only, so the inner exception is logged rather than its wrapper.
    /// </summary>
    public static void AddLog(Exception ex)
    {
        if (ex.InnerException != null)
            ex = ex.InnerException;
        GardetorUsing.ExceptHelper.Log(ex);
    }
    /// <summary>
    /// Uses AddLog when the caller passes no logger, then always reports code 2 with the text from
    /// ExceptHelper.GetErrMsg.
    /// </summary>
    private static JavaScriptArray OutputGeneralError(Exception e, DoFunc1<Exception> fLog)
    {
        if (null == fLog)
            fLog = AddLog;
        fLog(e);
        return GetGeneralError(2, "错误：" + GardetorUsing.ExceptHelper.GetErrMsg(e));
    }

    /// <summary>
    /// The manager is created and disposed per call. NeedAutoTransaction is set before func runs so
    /// the delegate's database work falls under that setting. Commit happens only after func
    /// returned and its result was wrapped. Exceptions from func or CommitTransaction come back as
    /// an error array, but a failure in CreateDBManager happens outside the try and propagates.
    /// </summary>
    public static JavaScriptArray Execute(GetFunc<object> func, DoFunc1<Exception> fLog, bool bAutoTransaction)
    {
        using (DBAdapterManager db = NorviviaGrid.CreateDBManager())
        {
            try
            {
                db.NeedAutoTransaction = bAutoTransaction;
                JavaScriptArray jsa = Output(func());
                db.CommitTransaction();
                return jsa;
            }
            catch (DbException e)
            {
                db.RollbackTransaction();
                return OutputGeneralError(e, fLog);
            }
            catch (Exception e)
            {
                db.RollbackTransaction();
                return OutputGeneralError(e, fLog);
            }
        }
    }

    /// <summary>
    /// Requires HttpContext.Current. A missing "userid" gives [false, 1, message] and func is never
    /// run.
    /// </summary>
    public static JavaScriptArray UserExecute(GetFunc<object> func, DoFunc1<Exception> fLog, bool bAutoTransaction)
    {
        if (null == HttpContext.Current.Session["userid"])
            return GetSessionOutError();
        else
            return Execute(func, fLog, bAutoTransaction);
    }

    /// <summary>
    /// The name goes first only when it is non-empty, followed by dc[0] to dc[Size-1]. Example:
    /// name "T" and Size 3 give ["T", dc[0], dc[1], dc[2]]; an empty name gives just the three
    /// values.
    /// </summary>
    public static JavaScriptArray OutputCurve(string strName, PartDataCurve dc)
    {
        JavaScriptArray jsa = new JavaScriptArray();
        if (strName.Length > 0) jsa.Add(strName);
        for (int i = 0; i < dc.Size; i++) jsa.Add(dc[i]);
        return jsa;
    }

    /// <summary>
    /// Both branches always run with auto transaction turned on.
    /// </summary>
    public static JavaScriptArray Execute(bool bCheckUser, GetFunc<object> func, DoFunc1<Exception> fLog)
    {
        if (bCheckUser)
            return UserExecute(func, fLog, true);
        else
            return Execute(func, fLog, true);
    }
}

/// <summary>
/// The attribute ties this type to MyAjaxObjectConvert, so AjaxPro emits ToJson's text for it.
/// </summary>
[JavaScriptConverter(typeof(MyAjaxObjectConvert))]
public class MyAjaxObject
{
    private Dictionary<string, object> dict = new Dictionary<string, object>();
    /// <summary>
    /// The getter throws KeyNotFoundException for an absent key; the setter adds or overwrites.
    /// </summary>
    public object this[string key]
    {
        get
        {
            return dict[key];
        }
        set
        {
            dict[key] = value;
        }
    }


    /// <summary>
    /// Keys are written unquoted, exactly as stored. Decimal values become single-quoted strings
    /// and all other values go through JavaScriptSerializer. Example: a=1 and b=2.5m give
    /// {a:1,b:'2.5'}. bFirst actually means "something already written" and is what places commas
    /// between pairs. Pair order follows the dictionary's enumeration.
    /// </summary>
    public string ToJson()
    {
        StringBuilder js = new StringBuilder();
        js.Append("{");
        bool bFirst = false;
        foreach (KeyValuePair<string, object> o in dict)
        {
            if (bFirst)
                js.Append(",");
            else
                bFirst = true;
            if (null != o.Value && typeof(decimal) == o.Value.GetType())
                js.Append(o.Key + ":'" + o.Value.ToString() + "'");
            else
                js.Append(o.Key + ":" + JavaScriptSerializer.Serialize(o.Value));
        }
        js.Append("}");
        return js.ToString();
    }
}

public class MyAjaxObjectConvert : IJavaScriptConverter
{
    /// <summary>
    /// Falls back to the base serializer for anything that is not a MyAjaxObject.
    /// </summary>
    public override string Serialize(object o)
    {
        MyAjaxObject m = o as MyAjaxObject;
        if (null == m)
            return base.Serialize(o);
        return m.ToJson();
    }

    /// <summary>
    /// Advertises MyAjaxObject as the type this converter handles.
    /// </summary>
    public override Type[] DeserializableTypes
    {
        get { return new Type[] { typeof(MyAjaxObject) }; }
    }
}
