using System;
using System.Collections.Generic;
using FreeGrid;
using NorviviaDogInfo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The [AjaxMethod] jobs of NorviviaGrid, each a POST through the ajax handler of the hosted site.
    /// </summary>
    public class AjaxTests
    {
        /// <summary>
        /// Called by name through the strDLL strings "Tests.AjaxTests.Add", so renaming it or its
        /// class breaks those calls.
        /// </summary>
        public static int Add(int a, int b)
        {
            return a + b;
        }

        /// <summary>
        /// The message "no way" is expected back as "错误：no way" with status 2.
        /// </summary>
        public static string Fail()
        {
            throw new InvalidOperationException("no way");
        }

        public static Dictionary<string, string> Options(NorviviaDocument doc, string strArg)
        {
            return new Dictionary<string, string> { { "doc", doc.ID }, { "arg", strArg } };
        }

        /// <summary>
        /// An answer that succeeds is a JSON string literal, so it is decoded before its text is
        /// compared.
        /// </summary>
        static string Text(string strJson)
        {
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(strJson);
        }

        [Fact]
        public void LoadXmlRefusedUntilDogPluggedThenDesignAndRuntime()
        {
            // The name passed here must equal this method's own name. When the call returns true,
            // the body is skipped in this process.
            if (Host.RunInside(this, "LoadXmlRefusedUntilDogPluggedThenDesignAndRuntime")) return;
            using (new TestDb())
            {
                // Before the dog is plugged, LoadXml answers with status 500 and a JSON error.
                Assert.Equal("500 {\"error\":\"未检测到加密狗\"}", Web.Ajax("LoadXml", "{\"strId\":\"d\",\"strFile\":\"demo\",\"bDesign\":true}"));
                // The dog is unplugged in finally so that a failed assert does not leave it
                // plugged for later tests.
                PDPTimeDog.PlugLocalDog(true);
                try
                {
                    string strDesign = Text(Web.Ajax("LoadXml", "{\"strId\":\"d\",\"strFile\":\"demo\",\"bDesign\":true}"));
                    Assert.StartsWith("{ init : [{ id:\"id\",type:\"request\",arg:\"id\"}],datakey : [{id:\"key\",db:\"\",src:\"tbDemo\",col:\"id\",i:\"id\",type:\"2\"}]", strDesign);
                    Assert.Contains("colrelations : [{db0:\"\",src0:\"tbDemo\",col0:\"id\",db1:\"\",src1:\"tbDemoTag\",col1:\"id\"}],ctrls:{tag:\"norvivia_dialog\",id:\"dlg\"", strDesign);
                    Assert.Contains(",loadstart : \"\",loadend : \"\",savestart : \"\"", strDesign);
                    // At runtime, control ids take the document id as a prefix: "dlg" becomes
                    // "d_dlg", and name keeps "dlg".
                    Assert.StartsWith("{ ctrls:{tag:\"norvivia_dialog\",id:\"d_dlg\",name:\"dlg\"", Text(Web.Ajax("LoadXml", "{\"strId\":\"d\",\"strFile\":\"demo\",\"bDesign\":false}")));
                    // A path that leaves gridxml is refused even if it leads back into it. The
                    // message shows the joined path.
                    Assert.Equal("500 {\"error\":\"无效的文件名：conn/gridxml/../gridxml/demo\"}", Web.Ajax("LoadXml", "{\"strId\":\"d\",\"strFile\":\"../gridxml/demo\",\"bDesign\":true}"));
                }
                finally
                {
                    PDPTimeDog.PlugLocalDog(false);
                }
            }
        }

        [Fact]
        public void SignInAndExecute()
        {
            if (Host.RunInside(this, "SignInAndExecute")) return;
            using (new TestDb())
            {
                Assert.Contains("nobody signed in", Web.SignIn(99));
                // Before sign-in, both Execute and UserExecute give status 1 with the
                // expired-login text.
                Assert.Equal("[false,1,\"登录信息已过期\"]", Web.Ajax("Execute", "{\"strDLL\":\"Tests.AjaxTests.Add\",\"arrArgs\":[1,2]}"));
                Assert.Equal("[false,1,\"登录信息已过期\"]", Web.Ajax("UserExecute", "{\"strDLL\":\"Tests.AjaxTests.Add\",\"arrArgs\":[1,2]}"));
                Assert.Contains("signed in: clerk", Web.SignIn(4));
                // Arguments may be plain values or typed "{value:...,type:...}" strings. "2" + 3 =
                // 5 shows both reach Add as ints.
                Assert.Equal("[true,5]", Web.Ajax("Execute", "{\"strDLL\":\"Tests.AjaxTests.Add\",\"arrArgs\":[\"2\",\"{value:'3',type:'int'}\"]}"));
                Assert.Equal("[true,3]", Web.Ajax("UserExecute", "{\"strDLL\":\"Tests.AjaxTests.Add\",\"arrArgs\":[1,2]}"));
                Assert.Equal("[false,2,\"错误：no way\"]", Web.Ajax("Execute", "{\"strDLL\":\"Tests.AjaxTests.Fail\",\"arrArgs\":[]}"));
            }
        }

        [Fact]
        public void ExecutesAndReturnsPassedOn()
        {
            if (Host.RunInside(this, "ExecutesAndReturnsPassedOn")) return;
            using (new TestDb())
            {
                Web.SignIn(4);
                Assert.Equal("[true,[3,7]]", Web.Ajax("Executes", "{\"arrDLL\":[{\"dll\":\"Tests.AjaxTests.Add\",\"args\":[1,2]},"
                    + "{\"dll\":\"Tests.AjaxTests.Add\",\"args\":[3,4]}],\"bCheckUser\":true}"));
                // "@return0" is the result of the first call, so 3 + 10 = 13. Null args call a
                // method that takes no parameters.
                Assert.Equal("[true,[3,13,\"127.0.0.1\"]]", Web.Ajax("ExecutesEx", "{\"arrDLL\":[{\"dll\":\"Tests.AjaxTests.Add\",\"args\":[1,2]},"
                    + "{\"dll\":\"Tests.AjaxTests.Add\",\"args\":[\"@return0\",10]},{\"dll\":\"Tests.PageTests.ClientIP\",\"args\":null}],\"bCheckUser\":true}"));
            }
        }

        [Fact]
        public void ExecuteSqlPlainAndNamed()
        {
            if (Host.RunInside(this, "ExecuteSqlPlainAndNamed")) return;
            using (new TestDb())
            {
                Web.SignIn(4);
                // "demo.rename" is a named statement. The apostrophe in "It's" must be stored
                // intact (see the title check below).
                Assert.Equal("[true,1]", Web.Ajax("ExecuteSQL", "{\"strConn\":\"\",\"strSQL\":\"demo.rename\",\"arrArgs\":[\"1\",\"It's\"]}"));
                // The 2 is the number of rows deleted: both seeded tbDemoTag rows have id 1.
                Assert.Equal("[true,2]", Web.Ajax("ExecuteSQL", "{\"strConn\":\"ConnMain\",\"strSQL\":\"DELETE FROM tbDemoTag WHERE id={0}\",\"arrArgs\":[\"{value:'1',type:'int'}\"]}"));
                Assert.Equal("[true,true]", Web.Ajax("ExecuteSQLs", "{\"arrSQL\":[{\"sql\":\"demo.rename\",\"args\":[\"2\",\"Two\"]},"
                    + "{\"sql\":\"INSERT INTO tbDemoTag VALUES (2, 'x')\",\"db\":\"ConnMain\"}]}"));
                Assert.Equal("It's,Two", TestDb.Scalar("SELECT group_concat(title) FROM tbDemo"));
                Assert.Equal("2", TestDb.Scalar("SELECT group_concat(id) FROM tbDemoTag"));
            }
        }

        [Fact]
        public void ExecuteReaderRowsWithDecimalsAsText()
        {
            if (Host.RunInside(this, "ExecuteReaderRowsWithDecimalsAsText")) return;
            using (new TestDb())
            {
                Web.SignIn(4);
                // Decimal columns come back as strings ("1.5", "2.25"). An argument of 1 returns
                // both rows and 2 returns only row 2.
                Assert.Equal("[true,[[1,\"First\",\"1.5\"],[2,\"Second\",\"2.25\"]]]", Web.Ajax("ExecuteReader", "{\"strConn\":\"\",\"strSQL\":\"demo.list\",\"arrArgs\":[\"{value:'1',type:'int'}\"]}"));
                // ExecuteReaders gives one row list per statement, in order.
                Assert.Equal("[true,[[[2,\"Second\",\"2.25\"]],[[2]]]]", Web.Ajax("ExecuteReaders", "{\"arrSQL\":[{\"sql\":\"demo.list\",\"args\":[\"{value:'2',type:'int'}\"]},"
                    + "{\"sql\":\"SELECT COUNT(*) FROM tbDemoTag\"}]}"));
            }
        }

        [Fact]
        public void SelectOptionsFromSqlAndDll()
        {
            if (Host.RunInside(this, "SelectOptionsFromSqlAndDll")) return;
            using (new TestDb())
            {
                Web.SignIn(4);
                Assert.Equal("[true,{\"1\":\"admin\",\"2\":\"auditor\"}]", Web.Ajax("GetSQLSelectOptions",
                    "{\"strDB\":\"\",\"strSQL\":\"demo.users\",\"arrArgs\":[{\"id\":\"max\",\"value\":2}],\"bXml\":true}"));
                // Text after the colon is the argument template. @@p@@ is replaced by the value of
                // p.
                Assert.Equal("[true,{\"doc\":\"temp\",\"arg\":\"of x\"}]", Web.Ajax("GetDLLSelectOptions",
                    "{\"strDLL\":\"Tests.AjaxTests.Options:of @@p@@\",\"arrArgs\":[{\"id\":\"p\",\"value\":\"x\"}]}"));
            }
        }

        [Fact]
        public void SaveGridCellsUpdatesOrInserts()
        {
            if (Host.RunInside(this, "SaveGridCellsUpdatesOrInserts")) return;
            using (new TestDb())
            {
                Assert.Equal("\"true\"", Web.Ajax("Save", "{\"arrRequest\":[{\"key\":\"f\",\"value\":\"demo\"},{\"key\":\"id\",\"value\":\"2\"}],"
                    + "\"arrData\":[{\"id\":\"title\",\"value\":\"Changed\"}]}"));
                Assert.Equal("\"true\"", Web.Ajax("Save", "{\"arrRequest\":[{\"key\":\"f\",\"value\":\"demo\"}],"
                    + "\"arrData\":[{\"id\":\"title\",\"value\":\"New\"},{\"id\":\"price\",\"value\":\"3\"}]}"));
                // Backslash paths are refused too.
                Assert.Contains("无效的文件名", Web.Ajax("Save", "{\"arrRequest\":[{\"key\":\"f\",\"value\":\"..\\\\gridxml\\\\demo\"}],"
                    + "\"arrData\":[{\"id\":\"title\",\"value\":\"Outside\"}]}"));
                // Row 1 is untouched, row 2 is renamed, and one row is added with price 3. The
                // refused save adds nothing.
                Assert.Equal("First,Changed,New 3", TestDb.Scalar("SELECT group_concat(title) || ' ' || max(price) FROM tbDemo"));
            }
        }
    }
}
