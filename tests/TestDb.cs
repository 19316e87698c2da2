/*
 * Gives each test fresh main.db and log.db SQLite files in App_Data, built from main.sql and
 * log.sql. Extra SQL passed to the constructor is appended to main.sql. The constructor also sets
 * up an HttpContext with an in-process session and creates a DB manager. Dispose releases the
 * manager and clears the context.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Web;
using System.Web.SessionState;
using DBAdapte;

namespace Tests
{
    /// <summary>
    /// Inside the host: fresh App_Data SQLite files made from their .sql files, and a request context
    /// with a session.
    /// </summary>
    public class TestDb : IDisposable
    {
        /// <summary>
        /// Resolves a folder named web four levels above the base directory.
        /// </summary>
        public static readonly string WebDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../web"));
        public DBAdapterManager Manager;

        public TestDb(params string[] arrSQL)
        {
            string strDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            // The extra statements are joined with ';' and appended directly to main.sql, so
            // main.sql should end with ';' for the first extra statement to stand apart.
            MakeDb(Path.Combine(strDir, "main.db"), File.ReadAllText(Path.Combine(strDir, "main.sql")) + string.Join(";", arrSQL));
            MakeDb(Path.Combine(strDir, "log.db"), File.ReadAllText(Path.Combine(strDir, "log.sql")));
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter()));
            // The session has id "s", a 10-minute timeout and is marked new, so session reads
            // inside the code under test find a live store.
            SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 10, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            Manager = NorviviaGrid.CreateDBManager();
        }

        public static void MakeDb(string strFile, string strSQL)
        {
            // Deleting first means the script always runs against an empty file. File.Delete does
            // nothing when the file is absent.
            File.Delete(strFile);
            // The Mono.Data.Sqlite provider must be registered with DbProviderFactories. The whole
            // script is sent as one command.
            using (DbConnection conn = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection())
            {
                conn.ConnectionString = "Data Source=" + strFile;
                conn.Open();
                DbCommand cmd = conn.CreateCommand();
                cmd.CommandText = strSQL;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A value read on a connection of its own.
        /// </summary>
        public static object Scalar(string strSQL, string strConn = "ConnMain")
        {
            // Opens its own adapter from the named connection setting, ConnMain by default, so
            // reads stay apart from Manager's connections.
            DBAdapter db = DBAdapter.FromConnCfg(strConn);
            using (db.Open()) return db.GetSingleValue(strSQL);
        }

        public void Dispose()
        {
            Manager.Dispose();
            HttpContext.Current = null;
        }
    }
}
