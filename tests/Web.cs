/*
 * Runs one request in process through HttpRuntime and blocks until EndOfRequest fires. It returns
 * the response body, prefixed with the status code when that code is not 200. Cookie is static, so
 * the session cookie set by one request is sent with the next. SignIn clears it before logging in,
 * and Ajax posts JSON to the AjaxPro handler with the method header.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Tests
{
    /// <summary>
    /// Inside the host: one request to the site through HttpRuntime, keeping the session cookie.
    /// </summary>
    public class Web : SimpleWorkerRequest
    {
        public static string Cookie = "";
        private string strPath;
        private byte[] arrBody;
        private Dictionary<string, string> dictHeaders = new Dictionary<string, string>();
        private ManualResetEvent evtDone = new ManualResetEvent(false);
        public int Status = 200;

        Web(string strPage, string strQuery, TextWriter output, string strBody, Dictionary<string, string> dictHeaders)
            : base(strPage, strQuery, output)
        {
            strPath = "/" + strPage;
            arrBody = null == strBody ? null : Encoding.UTF8.GetBytes(strBody);
            this.dictHeaders = dictHeaders;
        }

        public static string Send(string strPage, string strQuery, string strBody, params string[] arrHeaders)
        {
            Dictionary<string, string> dictHeaders = new Dictionary<string, string> { { "Cookie", Cookie } };
            // arrHeaders holds name/value pairs, and an odd count runs past the array end. A pair
            // can replace the Cookie entry.
            for (int i = 0; i < arrHeaders.Length; i += 2) dictHeaders[arrHeaders[i]] = arrHeaders[i + 1];
            StringWriter output = new StringWriter();
            Web wr = new Web(strPage, strQuery, output, strBody, dictHeaders);
            HttpRuntime.ProcessRequest(wr);
            // ProcessRequest can finish asynchronously, so the output is read only after
            // EndOfRequest sets the event.
            wr.evtDone.WaitOne();
            // For example, a 302 response gives "302 " followed by the body.
            return (wr.Status == 200 ? "" : wr.Status + " ") + output.ToString();
        }

        public static string SignIn(int nUserNum)
        {
            Cookie = "";
            return Send("Login.aspx", "usernum=" + nUserNum, null);
        }

        public static string Ajax(string strMethod, string strJson)
        {
            return Send("ajaxpro/NorviviaGrid,FreeGrid.ashx", "", strJson, "X-AjaxPro-Method", strMethod);
        }

        public override string GetUriPath()
        {
            return strPath;
        }

        public override string GetFilePath()
        {
            return strPath;
        }

        public override string GetPathInfo()
        {
            return "";
        }

        public override string GetHttpVerbName()
        {
            // Any body, even an empty string, makes the request a POST.
            return null == arrBody ? "GET" : "POST";
        }

        public override byte[] GetPreloadedEntityBody()
        {
            return arrBody;
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            return true;
        }

        public override string GetKnownRequestHeader(int index)
        {
            if (index == HeaderContentLength) return null == arrBody ? null : arrBody.Length.ToString();
            // A body without an explicit Content-Type header is sent as application/json.
            if (index == HeaderContentType) return null == arrBody ? null : dictHeaders.ContainsKey("Content-Type") ? dictHeaders["Content-Type"] : "application/json";
            // Other known headers are looked up by name in the same dictionary.
            return GetUnknownRequestHeader(GetKnownRequestHeaderName(index));
        }

        public override string GetUnknownRequestHeader(string name)
        {
            string strValue;
            return dictHeaders.TryGetValue(name, out strValue) ? strValue : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            // Known header names are left out here because GetKnownRequestHeader already serves
            // them.
            return dictHeaders.Where(kv => GetKnownRequestHeaderIndex(kv.Key) < 0).Select(kv => new[] { kv.Key, kv.Value }).ToArray();
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Status = statusCode;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            // Only the name=value part is kept, so "id=abc; path=/" stores "id=abc". A later
            // Set-Cookie replaces the earlier one.
            if (name == "Set-Cookie") Cookie = value.Split(';')[0];
        }

        public override void EndOfRequest()
        {
            base.EndOfRequest();
            // Signalled after base.EndOfRequest, so Send reads a completed response.
            evtDone.Set();
        }
    }
}
