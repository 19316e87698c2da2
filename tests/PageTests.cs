using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using AjaxPro;
using GardetorUsing;
using NorviviaClassExt;
using NorviviaDogInfo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Default.aspx of the hosted site: display, save and delete of demo records, the licence dog
    /// plugged by the test.
    /// </summary>
    public class PageTests
    {
        /// <summary>
        /// The dog is plugged for this one request only. An unplugged Send is expected to be
        /// refused.
        /// </summary>
        static string Page(string strQuery, string strBody = null)
        {
            PDPTimeDog.PlugLocalDog(true);
            try
            {
                return Web.Send("Default.aspx", strQuery, strBody, "Content-Type", "application/x-www-form-urlencoded");
            }
            finally
            {
                PDPTimeDog.PlugLocalDog(false);
            }
        }

        /// <summary>
        /// Posts the form of the displayed page with the fields changed, as the client script would:
        /// t_span lists the checked fields, t_code is the code and the md5 of their values.
        /// </summary>
        static string Submit(string strQuery, string strButton, string strCode, bool bGoodMd5, params string[] arrFields)
        {
            Dictionary<string, string> dictForm = new Dictionary<string, string>();
            // Collects the current input values but skips buttons, so that only the button pressed
            // below is posted.
            foreach (Match m in Regex.Matches(Page(strQuery), "<input[^>]*? name=\"?([^\" >]+)\"?[^>]*? value=\"([^\"]*)\""))
            {
                if (!m.Groups[1].Value.StartsWith("btn")) dictForm[m.Groups[1].Value] = HttpUtility.HtmlDecode(m.Groups[2].Value);
            }
            List<string> lstNames = new List<string>();
            // arrFields holds name/value pairs. An odd count throws at arrFields[i + 1].
            for (int i = 0; i < arrFields.Length; i += 2)
            {
                dictForm[arrFields[i]] = arrFields[i + 1];
                lstNames.Add(arrFields[i]);
            }
            dictForm["t_span"] = "120," + string.Join(",", lstNames);
            // Sending "0" in place of the md5 makes the post be refused as incomplete.
            dictForm["t_code"] = strCode + "," + (bGoodMd5 ? NorviviaSM.MD5Helper.GetMd5(string.Join(",", lstNames.Select(n => dictForm[n]))) : "0");
            dictForm[strButton] = strButton;
            return Page(strQuery, string.Join("&", dictForm.Select(kv => kv.Key + "=" + HttpUtility.UrlEncode(kv.Value))));
        }

        [Fact]
        public void DisplayRecordOrRefuse()
        {
            if (Host.RunInside(this, "DisplayRecordOrRefuse")) return;
            // The secret is stored encrypted, and the page must show it decrypted as "hidden".
            using (new TestDb("UPDATE tbDemo SET secret='" + Encryption.Encrypt("hidden") + "' WHERE id=1"))
            {
                Web.SignIn(4);
                string strPage = Page("f=demo&id=1");
                Assert.Contains("value=\"First\" name=\"docNorvivia_title$txt\"", strPage);
                Assert.Contains("value=\"1.5\" readonly=\"ReadOnly\" name=\"docNorvivia_price$txt\"", strPage);
                Assert.Contains("value=\"hidden\" name=\"docNorvivia_secret$txt\"", strPage);
                Assert.Contains("name=\"docNorvivia_tags\" value=\"blue,red\"", strPage);
                Assert.Contains("<script src=\"/ajaxpro/NorviviaGrid,FreeGrid.ashx\"", strPage);
                Assert.Contains("<script src=\"/conn/jsfile/norvivia-dialog.js\"", strPage);
                Assert.Contains("$('#docNorvivia_dlg').yshdialog({ title: 'Demo record'", strPage);
                Assert.Contains("var docNorvivia=CreateYshDocument(\"docNorvivia\",true);", strPage);
                Assert.Contains("def:\"New item\"", strPage);
                Assert.Contains("\"docNorvivia_title_txt\",\"docNorvivia_price_txt\"", strPage);
                Assert.Contains("AttachdocNorviviaControls();", strPage);
                Assert.Contains("<input type=hidden id=t_span name=t_span><input type=hidden id=t_code name=t_code>", strPage);

                Web.SignIn(5);
                // User 5 is refused the whole page.
                Assert.Contains("您没有访问此页面的权限", Page("f=demo&id=1"));
                Web.SignIn(2);
                // User 2 gets the page, but the dialog fails its visible rule.
                Assert.Contains("privs:{visible:\"[admin] || [edit]\"},isVisible:false", Page("f=demo&id=1"));
                Assert.Contains("未检测到加密狗", Web.Send("Default.aspx", "f=demo&id=1", null));
                Assert.Contains("无效的文件名：../gridxml/demo", Page("f=../gridxml/demo&id=1"));
            }
        }

        [Fact]
        public void SaveNewThenExistingRecord()
        {
            if (Host.RunInside(this, "SaveNewThenExistingRecord")) return;
            using (new TestDb())
            {
                Web.SignIn(4);
                // The two seeded rows make the new record ID 3. Each tag becomes its own tbDemoTag
                // row, and the audit line goes to ConnLog.
                Assert.Contains("已保存 ID:3", Submit("f=demo", "btnSave", "c1", true, "docNorvivia_title$txt", "Third",
                    "docNorvivia_secret$txt", "pw", "docNorvivia_tags", "green,gold"));
                Assert.Equal("Third " + Encryption.Encrypt("pw"), TestDb.Scalar("SELECT title || ' ' || secret FROM tbDemo WHERE id=3"));
                Assert.Equal("gold,green", TestDb.Scalar("SELECT group_concat(tag) FROM (SELECT tag FROM tbDemoTag WHERE id=3 ORDER BY tag)"));
                Assert.Equal("【数据修改】页面:Demo record,ID:3", TestDb.Scalar("SELECT logtext FROM tbAuditLog", "ConnLog"));

                // The code differs from the one used before ("c2"), otherwise the save would be
                // refused as a repeat. With id=3 it updates, so the count stays 3.
                Assert.Contains("已保存 ID:3", Submit("f=demo&id=3", "btnSave", "c2", true, "docNorvivia_title$txt", "Third again"));
                Assert.Contains("value=\"Third again\"", Page("f=demo&id=3"));
                Assert.Equal(3L, TestDb.Scalar("SELECT COUNT(*) FROM tbDemo"));
            }
        }

        [Fact]
        public void DeleteRecordAndRelated()
        {
            if (Host.RunInside(this, "DeleteRecordAndRelated")) return;
            using (new TestDb())
            {
                Web.SignIn(1);
                Assert.Contains("已删除 ID:1", Submit("f=demo&id=1", "btnDelete", "c1", true));
                Assert.Equal("2", TestDb.Scalar("SELECT group_concat(id) FROM tbDemo"));
                // Both seeded tags belonged to record 1, so the delete empties tbDemoTag.
                Assert.Equal(0L, TestDb.Scalar("SELECT COUNT(*) FROM tbDemoTag"));
                Assert.Equal("【数据删除】页面:Demo record,ID:1", TestDb.Scalar("SELECT logtext FROM tbAuditLog", "ConnLog"));
            }
            using (new TestDb("INSERT INTO tbDemoTag VALUES (2, 'red')"))
            {
                // A page keyed by a request value, with no auto key: no ID to log.
                HttpContext.Current.Handler = new System.Web.UI.Page();
                using (DBAdapte.DBAdapterManager manager = NorviviaGrid.CreateDBManager())
                {
                    // The dog is needed only for LoadFile.
                    PDPTimeDog.PlugLocalDog(true);
                    FreeGrid.NorviviaDocument doc = new FreeGrid.NorviviaDocument("d");
                    doc.LoadFile("<page><init><i id='t' type='request' arg='tag'/></init><datakey><d db='' src='tbDemoTag' col='tag' i='t' type='1'/></datakey></page>", false, false, null);
                    PDPTimeDog.PlugLocalDog(false);
                    doc.SetRequestInit("tag", "red");
                    // The key is tag alone, so every "red" row is deleted, including the one for
                    // id 2: "blue,red" plus "red" leaves "blue".
                    doc.Delete(false);
                    manager.CommitTransaction();
                }
                Assert.Equal("blue", TestDb.Scalar("SELECT group_concat(tag) FROM tbDemoTag"));
            }
        }

        [Fact]
        public void CheckRepeatRefusesResubmitAndWrongMd5()
        {
            if (Host.RunInside(this, "CheckRepeatRefusesResubmitAndWrongMd5")) return;
            using (new TestDb())
            {
                Web.SignIn(4);
                Assert.Contains("已保存 ID:2", Submit("f=demo&id=2", "btnSave", "same", true, "docNorvivia_title$txt", "A"));
                // Reusing code "same" is refused even when the value is new.
                Assert.Contains("多次的提交请求", Submit("f=demo&id=2", "btnSave", "same", true, "docNorvivia_title$txt", "B"));
                Assert.Contains("不完整的数据请求", Submit("f=demo&id=2", "btnSave", "other", false, "docNorvivia_title$txt", "C"));
                // Only the first save took effect.
                Assert.Equal("A", TestDb.Scalar("SELECT title FROM tbDemo WHERE id=2"));
            }
        }

        /// <summary>
        /// Called by name through strDLL.
        /// </summary>
        public static string ClientIP()
        {
            return NorviviaGrid.GetClientIP(HttpContext.Current.Request);
        }

        /// <summary>
        /// The identity hash of the cached list.
        /// </summary>
        public static int CacheId()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(NorviviaGrid.GetCache<List<int>>());
        }

        [Fact]
        public void HelpersThatPagesCall()
        {
            if (Host.RunInside(this, "HelpersThatPagesCall")) return;
            using (new TestDb())
            {
                System.Web.UI.Page page = new System.Web.UI.Page();
                AjaxHelper.RegisterCheckScript(page, "/app");
                // Registering a second time must not fail.
                AjaxHelper.RegisterCheckScript(page, "/app");
                Assert.True(page.ClientScript.IsClientScriptIncludeRegistered(typeof(WebUsing.ClientHelper), "/app/conn/jsfile/BackData.js"), "include");
                Assert.True(page.ClientScript.IsClientScriptBlockRegistered(page.GetType(), "BackData"));
                Assert.Equal(new object[] { "t", 1.5, 2 }, AjaxHelper.OutputCurve("t", new PartDataCurve(1.5, 2)).ToArray());
                // An empty name is left out of the curve.
                Assert.Equal(new object[] { 3 }, AjaxHelper.OutputCurve("", new PartDataCurve(3)).ToArray());
                // '+' decodes to a space. Quotes in keys and values are escaped with a backslash.
                Assert.Equal("\r\nvar arrRequest=[{key:'f',value:'demo'},{key:'q',value:'it\\'s \\\"x\\\"'},{key:'a\\'b',value:'1'}];",
                    NorviviaGrid.GetRequest(new HttpRequest("", "http://127.0.0.1/Default.aspx", "f=demo&q=it's+\"x\"&a'b=1")));

                Web.SignIn(4);
                // The first X-Forwarded-For address is taken as the client. Without the header,
                // the connection address is used.
                Assert.Equal("[true,\"198.51.100.7\"]", Web.Send("ajaxpro/NorviviaGrid,FreeGrid.ashx", "", "{\"strDLL\":\"Tests.PageTests.ClientIP\"}",
                    "X-AjaxPro-Method", "Execute", "X-Forwarded-For", "198.51.100.7, 127.0.0.1"));
                Assert.Equal("[true,\"127.0.0.1\"]", Web.Ajax("Execute", "{\"strDLL\":\"Tests.PageTests.ClientIP\"}"));
                string strCall = "{\"arrDLL\":[{\"dll\":\"Tests.PageTests.CacheId\",\"args\":[]},{\"dll\":\"Tests.PageTests.CacheId\",\"args\":[]}],\"bCheckUser\":true}";
                JavaScriptArray arrFirst = (JavaScriptArray)JavaScriptDeserializer.Deserialize(Web.Ajax("Executes", strCall), typeof(JavaScriptArray));
                JavaScriptArray arrIds = (JavaScriptArray)arrFirst[1];
                // Both calls in one request see the same cache object. A second request gets
                // another one.
                Assert.Equal(arrIds[0].ToString(), arrIds[1].ToString());
                Assert.DoesNotContain(arrIds[0].ToString(), Web.Ajax("Executes", strCall));
            }
        }
    }
}
