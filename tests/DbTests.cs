using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using AjaxPro;
using DBAdapte;
using FreeGrid;
using NorviviaCommon;
using Xunit;

namespace Tests
{
    public class DbTests
    {
        [Fact]
        public void ConfigHelperFromDbGetSetUnknown()
        {
            if (Host.RunInside(this, "ConfigHelperFromDbGetSetUnknown")) return;
            using (new TestDb())
            {
                // CONFIG_FROM_DB is static, so it is reset in finally, before other tests run.
                BaseInformation.CONFIG_FROM_DB = true;
                try
                {
                    ConfigHelper.SetConfigOvertime();
                    Assert.Equal("0", ConfigHelper.GetConfig("NoCheckRepeat"));
                    Assert.True(ConfigHelper.SetConfig("NoCheckRepeat", "1"));
                    Assert.Equal("1", ConfigHelper.GetConfig("NoCheckRepeat"));
                    // An unknown key cannot be set and reads as "".
                    Assert.False(ConfigHelper.SetConfig("Unknown", "1"));
                    Assert.Equal("", ConfigHelper.GetConfig("Unknown"));
                }
                finally
                {
                    BaseInformation.CONFIG_FROM_DB = false;
                }
            }
        }

        [Fact]
        public void PrivHelperJudgesRolesPrivilegesAndSession()
        {
            if (Host.RunInside(this, "PrivHelperJudgesRolesPrivilegesAndSession")) return;
            using (new TestDb())
            {
                // These session values feed the [session:...] terms below.
                HttpContext.Current.Session["dept"] = "7";
                HttpContext.Current.Session["flag"] = "1";
                Assert.True(new NorviviaPrivHelper(1, false).Judge("[admin]"));
                Assert.False(new NorviviaPrivHelper(1, false).Judge("[audit]"));
                // Spaces inside brackets are ignored, and ! negates a term.
                Assert.True(new NorviviaPrivHelper(1, false).Judge("[ admin ] && ![ audit ]"));
                Assert.True(new NorviviaPrivHelper(2, false).Judge("[audit]"));
                Assert.True(new NorviviaPrivHelper(3, false).Judge("[base] && ![admin]"));
                NorviviaPrivHelper clerk = new NorviviaPrivHelper(4, false);
                Assert.True(clerk.Judge("[id:clerk] && [edit]"));
                Assert.True(clerk.Judge("[session:dept=7] && [session:flag]"));
                Assert.False(clerk.Judge("[session:dept=8] || ([admin] && [edit])"));
                Assert.False(new NorviviaPrivHelper(5, false).Judge("[edit] || [id:clerk]"));
                // User 99 matches no role.
                Assert.False(new NorviviaPrivHelper(99, false).Judge("[admin] || [edit]"));
                // With the second argument false, a blank expression is true.
                Assert.True(clerk.Judge(" "));

                NorviviaPrivHelper admin = new NorviviaPrivHelper(1, true);
                Assert.True(admin.Judge("[audit] || [admin]"));
                // With the second argument true, "!false" does not make the expression true, and
                // an empty one (see below) is false.
                Assert.False(admin.Judge("[edit] || !false"));
                Assert.True(new NorviviaPrivHelper(4, true).Judge("[edit]"));
                Assert.False(new NorviviaPrivHelper(4, true).Judge(""));
            }
        }

        /// <summary>
        /// Only the eAuto key column is created with the fifth argument false.
        /// </summary>
        static NorviviaDBColumn Column(NorviviaDBTable table, NorviviaDBColType type, string strCol, NorviviaDataUnit unit, bool bEncrypt = false)
        {
            NorviviaDBColumn col = new NorviviaDBColumn(type, "", table.Name, strCol, type != NorviviaDBColType.eAuto, bEncrypt);
            col.Data = unit;
            table.AddColumn(col);
            return col;
        }

        [Fact]
        public void DBTableSelectSaveDelete()
        {
            if (Host.RunInside(this, "DBTableSelectSaveDelete")) return;
            using (TestDb t = new TestDb("CREATE TABLE tbItem (itemid INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, secret TEXT)",
                "CREATE TABLE tbItemNote (itemid INTEGER, note TEXT)"))
            {
                DBAdapter db = t.Manager.GetDBAdapter("");
                NorviviaDBTable item = new NorviviaDBTable("tbItem");
                NorviviaRequestInit key = new NorviviaRequestInit("id");
                Column(item, NorviviaDBColType.eAuto, "itemid", key);
                NorviviaDBColumn name = Column(item, NorviviaDBColType.eGeneral, "name", new NorviviaBaseDataUnit());
                NorviviaDBColumn secret = Column(item, NorviviaDBColType.eGeneral, "secret", new NorviviaBaseDataUnit(), true);
                name.SetData("pen");
                secret.SetData("s1");

                // The first Save inserts and returns the new auto id, 1 as a long. It also writes
                // the id into the key's data unit.
                object oNewId = item.Save(db);
                Assert.Equal(1L, oNewId);
                Assert.Equal(oNewId, key.GetData());
                // The secret column is stored encrypted.
                Assert.NotEqual("s1", db.GetSingleValue("SELECT secret FROM tbItem"));
                name.SetData("ink");
                // A Save once the key is set updates in place and returns null. The row count
                // stays 1.
                Assert.Null(item.Save(db));
                name.SetData(null);
                secret.SetData(null);
                // Select reloads both columns and decrypts the secret.
                item.Select(db);
                Assert.Equal("ink", name.GetData());
                Assert.Equal("s1", secret.GetData());
                Assert.Equal(1L, db.GetSingleValue("SELECT COUNT(*) FROM tbItem"));

                NorviviaDBTable note = new NorviviaDBTable("tbItemNote");
                NorviviaBaseDataUnit related = new NorviviaBaseDataUnit();
                related.SetData(oNewId);
                Column(note, NorviviaDBColType.eKey, "itemid", related);
                NorviviaDBColumn text = Column(note, NorviviaDBColType.eGeneral, "note", new NorviviaBaseDataUnit());
                text.SetData("first");
                // Saving an eKey table twice replaces the row for that key: only "second" is left.
                note.Save(db);
                text.SetData("second");
                note.Save(db);
                Assert.Equal("second", db.GetSingleValue("SELECT group_concat(note) FROM tbItemNote WHERE itemid=1"));

                item.Delete(db);
                note.Delete(db);
                Assert.Equal(0L, db.GetSingleValue("SELECT COUNT(*) FROM tbItem"));
                Assert.Equal(0L, db.GetSingleValue("SELECT COUNT(*) FROM tbItemNote"));
            }
        }

        [Fact]
        public void GridCompareResultReportsDifferencesAtBothEnds()
        {
            if (Host.RunInside(this, "GridCompareResultReportsDifferencesAtBothEnds")) return;
            using (new TestDb("CREATE TABLE cmpA (k INTEGER, v TEXT)", "CREATE TABLE cmpB (k INTEGER, v TEXT)",
                "INSERT INTO cmpA VALUES (1,'a'),(2,'b'),(3,'c'),(5,'e')", "INSERT INTO cmpB VALUES (0,'z'),(2,'b'),(3,'x'),(4,'d'),(6,'f'),(7,'g')"))
            {
                // The second query gets -1 for {0}, so key 0 is included. Equal rows (k = 2) are
                // left out, "diff" marks a changed v, and rows on one side only are reported at
                // both ends.
                List<MyAjaxObject> lst = new NorviviaGrid().GetCompareResult("", "SELECT k,v FROM cmpA ORDER BY k", new string[0],
                    "", "SELECT k,v FROM cmpB WHERE k>{0} ORDER BY k", new[] { "{value:\"-1\",type:\"int\"}" }, "k", "v");
                Assert.Equal("0 only2,1 only1,3 diff,4 only2,5 only1,6 only2,7 only2",
                    string.Join(",", lst.Select(o => o["k"] + " " + o["CompareResult"])));
            }
        }

        [Fact]
        public void GridReadsListsObjectsAndTrees()
        {
            if (Host.RunInside(this, "GridReadsListsObjectsAndTrees")) return;
            using (new TestDb("CREATE TABLE tbPrice (name TEXT, price DECIMAL(10,2))", "INSERT INTO tbPrice VALUES ('pen', 1.5)",
                "CREATE TABLE tbNode (id INTEGER, name TEXT, parentid INTEGER)", "INSERT INTO tbNode VALUES (1,'root',NULL),(2,'leaf',1)"))
            {
                NorviviaGrid grid = new NorviviaGrid();
                // Decimals come out as text. GetObjectList writes them in single quotes.
                Assert.Equal("[[\"pen\",\"1.5\"]]", JavaScriptSerializer.Serialize(grid.GetDataList("", "SELECT * FROM tbPrice WHERE name={0}", "pen")));
                Assert.Equal("[{name:\"pen\",price:'1.5'}]", JavaScriptSerializer.Serialize(grid.GetObjectList("", "SELECT * FROM tbPrice")));
                // The first argument fills {0}: "null" gives the root and 1 gives the children of
                // node 1.
                Assert.Equal("root", JavaScriptSerializer.Serialize(grid.GetSQLTree("null", "", "SELECT id,name FROM tbNode WHERE parentid{0}")).Split('"')[3]);
                Assert.Contains("\"id\":\"2\"", JavaScriptSerializer.Serialize(grid.GetSQLTree(1, "", "SELECT id,name FROM tbNode WHERE parentid{0}")));
            }
        }

        [Fact]
        public void AjaxExecuteCommitsOrRollsBack()
        {
            if (Host.RunInside(this, "AjaxExecuteCommitsOrRollsBack")) return;
            using (TestDb t = new TestDb("CREATE TABLE tbLine (txt TEXT)"))
            {
                t.Manager.Dispose();
                JavaScriptArray arrBad = AjaxHelper.Execute(delegate
                {
                    NorviviaGrid.GetCurrDBManager().GetDBAdapter("").ExecuteCommand("INSERT INTO tbLine VALUES ({0})", "lost");
                    throw new InvalidOperationException("boom");
                }, null, true);
                // A throw gives [false, 2, "错误：" + message], and the insert made before it is
                // undone. Success gives [true, result].
                Assert.Equal(new object[] { false, 2, "错误：boom" }, arrBad.ToArray());
                JavaScriptArray arrGood = AjaxHelper.Execute(
                    () => NorviviaGrid.GetCurrDBManager().GetDBAdapter("").ExecuteCommand("INSERT INTO tbLine VALUES ({0})", "kept"), null, true);
                Assert.Equal(new object[] { true, 1 }, arrGood.ToArray());
                // Only "kept" remains, so the first insert did not survive the exception.
                Assert.Equal("kept", TestDb.Scalar("SELECT group_concat(txt) FROM tbLine"));
            }
        }
    }
}
