// Stand-in for the maker's DBAdapte, DBSearch and UserPrivilege libraries: database access over ADO.NET, the provider and connection
// string taken from <connectionStrings> (Mono.Data.Sqlite here); written from its callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DBAdapte
{
    public class AuditLog
    {
        internal string Type { get; private set; }
        internal string Text { get; private set; }

        public static AuditLog NewBusiness(string strType, string strText)
        {
            return new AuditLog { Type = strType, Text = strText };
        }
    }

    public class DBAdapter
    {
        private DbProviderFactory factory;
        private DbConnection conn = null;
        private DbTransaction trans = null;
        private DBAdapter dbLog = null;
        internal DBAdapterManager Manager = null;

        internal string ConnectionString { get; private set; }
        public bool NeedAutoTransaction { get; set; } = true;

        public static DBAdapter FromConnCfg(string strName)
        {
            ConnectionStringSettings cfg = ConfigurationManager.ConnectionStrings[strName];
            if (null == cfg) throw new ConfigurationErrorsException("No connection string named " + strName);
            return new DBAdapter { factory = DbProviderFactories.GetFactory(cfg.ProviderName), ConnectionString = cfg.ConnectionString };
        }

        public IDbConnection Open()
        {
            if (null == conn)
            {
                conn = factory.CreateConnection();
                conn.ConnectionString = ConnectionString;
            }
            if (conn.State != ConnectionState.Open) conn.Open();
            return conn;
        }

        public void Close()
        {
            if (null != trans) trans.Dispose();
            trans = null;
            if (null != conn) conn.Dispose();
            conn = null;
        }

        internal void EndTransaction(bool bCommit)
        {
            if (null == trans) return;
            if (bCommit) trans.Commit(); else trans.Rollback();
            trans.Dispose();
            trans = null;
        }

        /// <summary>
        /// A command on the open connection; {n} marks in the SQL become parameters of args.
        /// </summary>
        DbCommand CreateCommand(string strSQL, object[] arrArgs)
        {
            Open();
            if (null == trans && null != Manager && Manager.NeedAutoTransaction && NeedAutoTransaction) trans = conn.BeginTransaction();
            DbCommand cmd = conn.CreateCommand();
            cmd.Transaction = trans;
            if (null != arrArgs && arrArgs.Length > 0)
            {
                strSQL = DBHelper.regMark.Replace(strSQL, m => "@p" + m.Groups[1].Value);
                for (int i = 0; i < arrArgs.Length; i++)
                {
                    DbParameter param = cmd.CreateParameter();
                    param.ParameterName = "@p" + i;
                    param.Value = arrArgs[i] ?? DBNull.Value;
                    cmd.Parameters.Add(param);
                }
            }
            cmd.CommandText = strSQL;
            return cmd;
        }

        public IDataReader ExecuteReader(string strSQL, params object[] arrArgs)
        {
            return CreateCommand(strSQL, arrArgs).ExecuteReader();
        }

        public int ExecuteCommand(string strSQL, params object[] arrArgs)
        {
            using (DbCommand cmd = CreateCommand(strSQL, arrArgs)) return cmd.ExecuteNonQuery();
        }

        public object GetSingleValue(string strSQL, params object[] arrArgs)
        {
            using (DbCommand cmd = CreateCommand(strSQL, arrArgs)) return cmd.ExecuteScalar();
        }

        public object ExecuteCommandReturnID(string strSQL, string strTable, params object[] arrArgs)
        {
            ExecuteCommand(strSQL, arrArgs);
            return GetSingleValue("SELECT last_insert_rowid()");
        }

        /// <summary>
        /// Runs the statements nCount at a time.
        /// </summary>
        public void ExecuteHugeCommands(List<string> lstSQL, int nCount)
        {
            for (int i = 0; i < lstSQL.Count; i += nCount)
            {
                ExecuteCommand(string.Join(";\n", lstSQL.Skip(i).Take(nCount)));
            }
        }

        public void SetLogDB(DBAdapter db)
        {
            dbLog = db;
        }

        public void AddAuditLog(AuditLog log)
        {
            if (null == dbLog) return;
            dbLog.ExecuteCommand("INSERT INTO tbAuditLog (logtime, logtype, logtext) VALUES ({0}, {1}, {2})", DateTime.Now, log.Type, log.Text);
        }

        static string Marks(IEnumerable<string> lstCols, int nStart, string strFormat, string strLink)
        {
            return string.Join(strLink, lstCols.Select((c, i) => string.Format(strFormat, c, "{" + (nStart + i) + "}")));
        }

        public static string GetInsertCommandSQL(string strTable, IEnumerable<string> lstValueCols)
        {
            return GetInsertCommandSQL(strTable, lstValueCols, new string[0]);
        }

        /// <summary>
        /// Value marks come first, then key marks.
        /// </summary>
        public static string GetInsertCommandSQL(string strTable, IEnumerable<string> lstValueCols, IEnumerable<string> lstKeyCols)
        {
            List<string> lstCols = lstValueCols.Concat(lstKeyCols).ToList();
            return "INSERT INTO " + strTable + " (" + string.Join(",", lstCols) + ") VALUES (" + Marks(lstCols, 0, "{1}", ",") + ")";
        }

        /// <summary>
        /// Key marks come first, then value marks.
        /// </summary>
        public static string GetUpdateCommandSQL(string strTable, IEnumerable<string> lstKeyCols, IEnumerable<string> lstValueCols)
        {
            return "UPDATE " + strTable + " SET " + Marks(lstValueCols, lstKeyCols.Count(), "{0}={1}", ",")
                + " WHERE " + Marks(lstKeyCols, 0, "{0}={1}", " AND ");
        }

        /// <summary>
        /// Updates the row with these keys, or inserts it when there is none; key marks first.
        /// </summary>
        public string GetUpdateCommand(string strTable, IEnumerable<string> lstKeyCols, IEnumerable<string> lstValueCols)
        {
            List<string> lstCols = lstKeyCols.Concat(lstValueCols).ToList();
            string strWhere = Marks(lstKeyCols, 0, "{0}={1}", " AND ");
            return GetUpdateCommandSQL(strTable, lstKeyCols, lstValueCols) + ";\nINSERT INTO " + strTable + " (" + string.Join(",", lstCols)
                + ") SELECT " + Marks(lstCols, 0, "{1}", ",") + " WHERE NOT EXISTS (SELECT 1 FROM " + strTable + " WHERE " + strWhere + ")";
        }
    }

    /// <summary>
    /// The adapters of one request or call, one per connection, with their transactions.
    /// </summary>
    public class DBAdapterManager : IDisposable
    {
        static Dictionary<object, DBAdapterManager> dictManagers = new Dictionary<object, DBAdapterManager>();
        private object identify;
        private Func<string, DBAdapter> fCreate;
        private Dictionary<string, DBAdapter> dictAdapters = new Dictionary<string, DBAdapter>();

        public bool NeedAutoTransaction { get; set; }

        public static DBAdapterManager StartUseDB(object identify, Func<string, DBAdapter> fCreate)
        {
            DBAdapterManager manager = new DBAdapterManager { identify = identify, fCreate = fCreate };
            lock (dictManagers) dictManagers[identify] = manager;
            return manager;
        }

        public static DBAdapterManager GetManager(object identify)
        {
            lock (dictManagers)
            {
                DBAdapterManager manager;
                return dictManagers.TryGetValue(identify, out manager) ? manager : null;
            }
        }

        public DBAdapter GetDBAdapter(string strName)
        {
            DBAdapter db;
            if (dictAdapters.TryGetValue(strName, out db)) return db;
            db = fCreate(strName);
            // Names that lead to one database share its adapter, so they share its transaction.
            DBAdapter dbSame = dictAdapters.Values.FirstOrDefault(d => d.ConnectionString == db.ConnectionString);
            if (null != dbSame) db = dbSame;
            db.Manager = this;
            dictAdapters[strName] = db;
            return db;
        }

        public void CommitTransaction()
        {
            foreach (DBAdapter db in dictAdapters.Values.Distinct()) db.EndTransaction(true);
        }

        public void RollbackTransaction()
        {
            foreach (DBAdapter db in dictAdapters.Values.Distinct()) db.EndTransaction(false);
        }

        public void Dispose()
        {
            foreach (DBAdapter db in dictAdapters.Values.Distinct()) db.Close();
            lock (dictManagers)
            {
                if (GetManager(identify) == this) dictManagers.Remove(identify);
            }
        }
    }

    public static class DBHelper
    {
        internal static readonly Regex regMark = new Regex(@"\{(\d+)\}");

        /// <summary>
        /// Replaces each {n} with the SQL literal of args[n].
        /// </summary>
        public static string Format(DBAdapter db, string strSQL, params object[] arrArgs)
        {
            if (null == arrArgs || arrArgs.Length == 0) return strSQL;
            return regMark.Replace(strSQL, m => GetSQL(db, arrArgs[int.Parse(m.Groups[1].Value)]));
        }

        public static string GetSQL(DBAdapter db, object o)
        {
            if (null == o || o == DBNull.Value) return "NULL";
            if (o is AjaxPro.JavaScriptValue) o = ((AjaxPro.JavaScriptValue)o).Value;
            if (o is string || o is AjaxPro.JavaScriptString) return "'" + o.ToString().Replace("'", "''") + "'";
            if (o is bool) return (bool)o ? "1" : "0";
            if (o is DateTime) return "'" + ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss") + "'";
            if (o is IFormattable) return ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture);
            if (o is IEnumerable) return string.Join(",", ((IEnumerable)o).Cast<object>().Select(v => GetSQL(db, v)));
            return "'" + o.ToString().Replace("'", "''") + "'";
        }

        public static DateTime GetTimeFromDB(object o, DateTime dtDefault)
        {
            if (o is DateTime) return (DateTime)o;
            DateTime dt;
            return null != o && DateTime.TryParse(o.ToString(), out dt) ? dt : dtDefault;
        }
    }
}

namespace DBSearch
{
    public enum CompareEnum
    {
        EQUAL
    }

    public static class Condition
    {
        public static string GetWhereString(DBAdapte.DBAdapter db, CompareEnum compare, object o)
        {
            if (null == o || o == DBNull.Value) return "IS NULL";
            return "= " + DBAdapte.DBHelper.GetSQL(db, o);
        }
    }
}

namespace UserPrivilege
{
    /// <summary>
    /// Users and their roles and privileges, read from tbUser and tbUserPriv of the APPUSER database.
    /// </summary>
    public class UserCtrlClass
    {
        private DBAdapte.DBAdapter db;

        public UserCtrlClass(DBAdapte.DBAdapter db)
        {
            this.db = db;
        }

        public string GetUserIDByNum(int nUserNum)
        {
            object o = db.GetSingleValue("SELECT userid FROM tbUser WHERE usernum={0}", nUserNum);
            return null == o || o == DBNull.Value ? "" : o.ToString();
        }

        bool HasRole(string strUserID, string strRole)
        {
            return Convert.ToInt32(db.GetSingleValue("SELECT COUNT(*) FROM tbUser WHERE userid={0} AND role={1}", strUserID, strRole)) > 0;
        }

        public bool CheckSuper(string strUserID)
        {
            return HasRole(strUserID, "admin");
        }

        public bool CheckAudit(string strUserID)
        {
            return HasRole(strUserID, "audit");
        }

        public bool CheckConfig(string strUserID)
        {
            return HasRole(strUserID, "base");
        }

        /// <summary>
        /// 1 when the user has the privilege, else 0.
        /// </summary>
        public int GetBitIDPrivilege(int nUserNum, string strPriv)
        {
            return Convert.ToInt32(db.GetSingleValue("SELECT COUNT(*) FROM tbUserPriv WHERE usernum={0} AND privname={1}", nUserNum, strPriv)) > 0 ? 1 : 0;
        }
    }
}
