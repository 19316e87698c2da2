/*
 * Maps page data units onto database columns and builds SQL from them. NorviviaDBColumn describes
 * one column: its kind (key, auto, condition or value), where it lives, save/encrypt flags, a
 * compare operator, and the NorviviaDataUnit that holds its current value. NorviviaDBTable sorts
 * columns into key, value and condition lists as they are added. Those lists then drive the SELECT
 * column list, WHERE clauses, and the parameter arrays for INSERT and UPDATE. Values of columns
 * flagged for encryption are decrypted when selected and encrypted when saved. All columns must be
 * added before Select, Save or Delete run, because the auto-column index points into the key list.
 */
using System;
using System.Collections.Generic;
using System.Web;

using System.Data;
using DBAdapte;
using GardetorUsing;
using NorviviaClassExt;
using DBSearch;

namespace FreeGrid
{
    public class NorviviaDBColumn
    {
        private NorviviaDBColType _colType;
        private string _strDB;
        private string _strTable;
        private string _strName;
        private NorviviaDataUnit data = null;
        private bool _bNeedSave;
        private bool _bDataKey;
        private bool _bNeedEncrypt;
        private CompareEnum _compare;

        /// <summary>
        /// Defaults: saved, not a data key, not encrypted, compared with EQUAL.
        /// </summary>
        protected NorviviaDBColumn()
        {
            IsNeedSave = true;
            IsDataKey = false;
            IsNeedEncrypt = false;
            Compare = CompareEnum.EQUAL;
        }

        /// <summary>
        /// IsDataKey stays false and Data stays null until set separately.
        /// </summary>
        public NorviviaDBColumn(NorviviaDBColType t, String db, String tbl, String col, bool bSave, bool bEncrypt)
        {
            ColType = t;
            DB = db;
            Table = tbl;
            Name = col;
            IsNeedSave = bSave;
            IsNeedEncrypt = bEncrypt;
            Compare = CompareEnum.EQUAL;
        }

        /// <summary>
        /// Auto columns count as keys too, which is why AddColumn files them in the key list.
        /// </summary>
        public bool IsKey
        {
            get { return ColType == NorviviaDBColType.eAuto || ColType == NorviviaDBColType.eKey; }
        }

        public bool IsAuto
        {
            get { return ColType == NorviviaDBColType.eAuto; }
        }

        public NorviviaDBColType ColType
        {
            get { return _colType; }
            set { _colType = value; }
        }

        public String DB
        {
            get { return _strDB; }
            set { _strDB = value; }
        }

        public String Table
        {
            get { return _strTable; }
            set { _strTable = value; }
        }

        public String Name
        {
            get { return _strName; }
            set { _strName = value; }
        }

        public NorviviaDataUnit Data
        {
            get
            {
                return data;
            }

            set
            {
                data = value;
            }
        }

        /// <summary>
        /// Silently ignored when no data unit is attached.
        /// </summary>
        public void SetData(Object o)
        {
            if (null == data)
                return;
            data.SetData(o);
        }

        /// <summary>
        /// Returns null when no data unit is attached, which Save and AddColumnCondition then treat
        /// as having no value.
        /// </summary>
        public Object GetData()
        {
            if (null == data)
                return null;
            return data.GetData();
        }

        public bool IsNeedSave
        {
            get { return _bNeedSave; }
            set { _bNeedSave = value; }
        }

        /// <summary>
        /// Marks a non-key column that AddColumn also appends to the key list.
        /// </summary>
        public bool IsDataKey
        {
            get { return _bDataKey; }
            set { _bDataKey = value; }
        }

        public bool IsNeedEncrypt
        {
            get { return _bNeedEncrypt; }
            set { _bNeedEncrypt = value; }
        }

        /// <summary>
        /// Operator used by AddColumnCondition when building WHERE text; GetDeleteWhere ignores it
        /// and always uses EQUAL.
        /// </summary>
        public CompareEnum Compare
        {
            get { return _compare; }
            set { _compare = value; }
        }
    }

    public class NorviviaDBTable
    {
        /// <summary>
        /// Position of the auto column inside _lstKeyCol; -1 means the table has none.
        /// </summary>
        private int _nAutoCol = -1;
        private string _strTable = "";
        /// <summary>
        /// Optional replacement for the table name in SELECT; empty means use the table itself.
        /// </summary>
        private string _strSource = "";
        private List<NorviviaDBColumn> _lstKeyCol = new List<NorviviaDBColumn>();
        private List<NorviviaDBColumn> _lstValueCol = new List<NorviviaDBColumn>();
        private List<NorviviaDBColumn> _lstConditionCol = new List<NorviviaDBColumn>();

        public NorviviaDBTable(string strName)
        {
            _strTable = strName;
        }

        public String Name
        {
            get { return _strTable; }
        }

        public String SelectSource
        {
            get { return String.IsNullOrEmpty(_strSource) ? _strTable : _strSource; }
        }

        public void SetSelectSource(String strSrc)
        {
            _strSource = strSrc;
        }

        /// <summary>
        /// _nAutoCol takes the key count before the add, which is the index the auto column is
        /// about to get. Example: eKey A then eAuto B gives _nAutoCol = 1. A column with IsDataKey
        /// is appended to the key list in addition to its own list, so a value column can sit in
        /// both lists and a key column can appear twice among the keys.
        /// </summary>
        public void AddColumn(NorviviaDBColumn c)
        {
            if (c.IsAuto)
            {
                _nAutoCol = _lstKeyCol.Count;
            }
            if (c.ColType == NorviviaDBColType.eCondition) _lstConditionCol.Add(c);
            else if (c.IsKey) _lstKeyCol.Add(c); else _lstValueCol.Add(c);
            if (c.IsDataKey) _lstKeyCol.Add(c);
        }

        /// <summary>
        /// Value columns come first, then keys, with a separating comma only when both parts are
        /// non-empty. Example: values Name,Age and key Id give "SELECT Name,Age,Id FROM " plus
        /// SelectSource.
        /// </summary>
        public String GetSelectSQL()
        {
            String strValueCol = GardetorUsing.StringHelper.LinkArray(_lstValueCol, ",", delegate(NorviviaDBColumn c) { return c.Name; });
            String strKeyCol = GardetorUsing.StringHelper.LinkArray(_lstKeyCol, ",", delegate(NorviviaDBColumn c) { return c.Name; });

            String strSQL = "SELECT " + strValueCol + ((!String.IsNullOrEmpty(strValueCol) && !String.IsNullOrEmpty(strKeyCol)) ? "," : "") + strKeyCol + " FROM " + SelectSource;
            return strSQL;
        }

        /// <summary>
        /// Passing false makes null keys still produce conditions. Only the first row is read, and
        /// when there is none the data units are left untouched. Values are copied out before the
        /// reader is disposed, then decrypted where flagged and pushed into each column.
        /// </summary>
        public void Select(DBAdapter db)
        {
            string strSQL = GetSelectSQL() + " WHERE " + GetKeyWhere(db, false);
            Dictionary<string, object> dict = new Dictionary<string, object>();
            using (IDataReader dr = db.ExecuteReader(strSQL))
            {
                if (!dr.Read())
                    return;
                foreach (NorviviaDBColumn c in _lstValueCol)
                {
                    dict[c.Name] = dr[c.Name];
                }
            }
            foreach (NorviviaDBColumn c in _lstValueCol)
            {
                object o = dict[c.Name];
                if (c.IsNeedEncrypt)
                {
                    if (null != o)
                        o = Encryption.Decrypt(o.ToString());
                }
                c.SetData(o);
            }
        }

        /// <summary>
        /// Keeps only value columns flagged IsNeedSave whose data NorviviaDataUnit.IsNoSaveData
        /// does not reject. Names are kept unique in first-seen order, and this list fixes the
        /// parameter order in Save.
        /// </summary>
        private List<string> GetRealValueColumn()
        {
            List<string> lstNames = new List<string>();
            foreach (NorviviaDBColumn c in _lstValueCol)
            {
                if (!c.IsNeedSave)
                    continue;
                if (NorviviaDataUnit.IsNoSaveData(c.GetData()))
                    continue;
                if (!lstNames.Contains(c.Name))
                    lstNames.Add(c.Name);
            }
            return lstNames;
        }

        /// <summary>
        /// Matches the name case-insensitively and applies the same filters as GetRealValueColumn.
        /// It returns the first match, or null when there is none.
        /// </summary>
        public NorviviaDBColumn GetSaveColumnById(string strId)
        {
            foreach (NorviviaDBColumn c in _lstValueCol)
            {
                if (c.Name.ToUpper() != strId.ToUpper())
                    continue;
                if (!c.IsNeedSave)
                    continue;
                if (NorviviaDataUnit.IsNoSaveData(c.GetData()))
                    continue;
                return c;
            }
            return null;
        }

        /// <summary>
        /// Names come from GetRealValueColumn, so a matching column exists; encryption is applied
        /// to the string form of the value.
        /// </summary>
        private object GetSaveColumnData(String strValueCol)
        {
            NorviviaDBColumn c = GetSaveColumnById(strValueCol);
            object o = c.GetData();
            if (c.IsNeedEncrypt)
            {
                if (null != o)
                    o = GardetorUsing.Encryption.Encrypt(o.ToString());
            }
            return o;
        }
        /// <summary>
        /// Returns null when nothing qualifies for saving. There are three paths. An auto column
        /// with a null, DBNull or empty value means INSERT, with parameters = saved values followed
        /// by the non-auto key values; the new id is returned. An auto column holding a value means
        /// UPDATE keyed by that column alone. No auto column means UPDATE keyed by every key
        /// column, with keys first and then values.
        /// </summary>
        public object Save(DBAdapter db)
        {
            List<string> arrValueColName = GetRealValueColumn();

            if (arrValueColName.Count == 0)
                return null;

            String strSQL = "";
            Object[] arrParam = null;
            List<string> lstKeyCol = new List<string>();
            foreach (NorviviaDBColumn c in _lstKeyCol)
                lstKeyCol.Add(c.Name);
            // Offset where value parameters start: the key count for the plain UPDATE path, reset
            // to 1 for the auto-key UPDATE.
            int nParamIndex = lstKeyCol.Count;
            if (_nAutoCol >= 0)
            {
                Object o = _lstKeyCol[_nAutoCol].GetData();
                if (o == null || o == DBNull.Value || o.ToString() == "")
                {
                    // Example: keys Id(auto) and Org with values Name and Age give 2 + (2 - 1) = 3
                    // slots: Name, Age, Org.
                    arrParam = new Object[arrValueColName.Count + (_lstKeyCol.Count - 1)];
                    int nParamIdx = 0;
                    foreach (String c in arrValueColName)
                    {
                        arrParam[nParamIdx] = GetSaveColumnData(c);
                        nParamIdx++;
                    }
                    int nSourceColIdx = 0;
                    for (; nSourceColIdx < _lstKeyCol.Count; nSourceColIdx++)
                    {
                        if (nSourceColIdx == _nAutoCol)
                            continue;
                        arrParam[nParamIdx] = _lstKeyCol[nSourceColIdx].GetData();
                        nParamIdx++;
                    }
                    // Drops the auto column's name so the INSERT does not list the generated
                    // column.
                    lstKeyCol.RemoveAt(_nAutoCol);
                    if (lstKeyCol.Count == 0)
                        strSQL = DBAdapter.GetInsertCommandSQL(_strTable, arrValueColName);
                    else
                        strSQL = DBAdapter.GetInsertCommandSQL(_strTable, arrValueColName, lstKeyCol);

                    // The id returned by the database is written back into the auto column's data
                    // unit.
                    Object objNewId = db.ExecuteCommandReturnID(strSQL, _strTable, arrParam);
                    _lstKeyCol[_nAutoCol].SetData(objNewId);
                    return objNewId;
                }

                // Other key columns are not part of this UPDATE; only the auto column identifies
                // the row.
                strSQL = DBAdapter.GetUpdateCommandSQL(_strTable, new string[] { _lstKeyCol[_nAutoCol].Name }, arrValueColName);
                arrParam = new Object[1 + arrValueColName.Count];
                arrParam[0] = o;
                nParamIndex = 1;
            }
            else
            {
                strSQL = db.GetUpdateCommand(_strTable, lstKeyCol, arrValueColName);
                arrParam = new Object[lstKeyCol.Count + arrValueColName.Count];
                for (int n = 0; n < lstKeyCol.Count; n++)
                    arrParam[n] = _lstKeyCol[n].GetData();
            }

            // Fills the value slots after the key slots for both UPDATE paths.
            int nValueIdx = 0;
            for (; nValueIdx < arrValueColName.Count; nValueIdx++)
            {
                arrParam[nParamIndex + nValueIdx] = GetSaveColumnData(arrValueColName[nValueIdx]);
            }
            db.ExecuteCommand(strSQL, arrParam);
            return null;
        }

        /// <summary>
        /// When there are no key columns the condition is "1=0", so nothing is deleted.
        /// </summary>
        public void Delete(DBAdapter db)
        {
            db.ExecuteCommand("DELETE FROM " + _strTable + " WHERE " + GetDeleteWhere(db));
        }

        /// <summary>
        /// When an auto column is reached, conditions gathered so far are discarded and the loop
        /// stops, so the auto column alone identifies the row. Otherwise every key column is ANDed
        /// with EQUAL on the string form of its data. Example: keys Org, Id(auto), X give only the
        /// Id condition.
        /// </summary>
        private string GetDeleteWhere(DBAdapter db)
        {
            List<string> lst = new List<string>();
            foreach (NorviviaDBColumn c in _lstKeyCol)
            {
                if (c.IsAuto)
                    lst.Clear();
                lst.Add(c.Name + " " + Condition.GetWhereString(db, CompareEnum.EQUAL, Convert.ToString(c.GetData())));
                if (c.IsAuto)
                    break;
            }
            if (lst.Count == 0)
                return "1=0";
            else
                return StringHelper.LinkArray(lst, " AND ");
        }

        /// <summary>
        /// Null data is skipped when bSkipNull is true and otherwise passed on as null. The text
        /// "[ISNULL]" or DBNull also becomes null. An AjaxPro JavaScriptString is turned into a
        /// plain string before Condition.GetWhereString formats it with the column's Compare.
        /// </summary>
        void AddColumnCondition(DBAdapter db, NorviviaDBColumn c, bool bSkipNull, List<String> lstIfSQL)
        {
            object o = c.GetData();
            if (o == null)
            {
                if (bSkipNull)
                    return;
            }
            else if (o.ToString() == "[ISNULL]" || o == DBNull.Value)
            {
                o = null;
            }
            else if (o.GetType() == typeof(AjaxPro.JavaScriptString))
            {
                o = o.ToString();
            }
            lstIfSQL.Add(c.Name + " " + Condition.GetWhereString(db, c.Compare, o));
        }

        /// <summary>
        /// Key conditions come before condition-column conditions, joined with AND. With nothing to
        /// add, skipping nulls yields "1=1" (match all) and otherwise "1=0" (match none).
        /// </summary>
        public string GetKeyWhere(DBAdapter db, bool bSkipNull)
        {
            List<String> lstIfSQL = new List<string>();

            foreach (NorviviaDBColumn c in _lstKeyCol)
            {
                AddColumnCondition(db, c, bSkipNull, lstIfSQL);
            }
            foreach (NorviviaDBColumn c in _lstConditionCol)
            {
                AddColumnCondition(db, c, bSkipNull, lstIfSQL);
            }
            if (lstIfSQL.Count == 0)
                return bSkipNull ? "1=1" : "1=0";
            else
                return StringHelper.LinkArray(lstIfSQL, " AND ");
        }

        /// <summary>
        /// eKey and eAuto share the key list; any type other than these and eCondition maps to the
        /// value list.
        /// </summary>
        private List<NorviviaDBColumn> GetColumns(NorviviaDBColType eType)
        {
            switch (eType)
            {
                case NorviviaDBColType.eKey:
                case NorviviaDBColType.eAuto:
                    return _lstKeyCol;
                case NorviviaDBColType.eCondition:
                    return _lstConditionCol;
                default:
                    return _lstValueCol;
            }
        }

        /// <summary>
        /// Returns an empty string for negative or out-of-range indexes instead of throwing.
        /// </summary>
        public string GetColumn(int nIndex, NorviviaDBColType eType)
        {
            if (nIndex < 0)
                return String.Empty;
            List<NorviviaDBColumn> lst = GetColumns(eType);
            if (nIndex < lst.Count)
                return lst[nIndex].Name;
            else
                return String.Empty;
        }

        /// <summary>
        /// Name match here is case-sensitive, unlike GetSaveColumnById; returns null when there is
        /// no match.
        /// </summary>
        public NorviviaDBColumn GetColumn(NorviviaDBColType eType, string name)
        {
            List<NorviviaDBColumn> lst = GetColumns(eType);
            foreach (NorviviaDBColumn c in lst)
            {
                if (c.Name == name)
                    return c;
            }
            return null;
        }
    }

    public class NorviviaDataStorage
    {
        public NorviviaDataStorage()
        {
        }
    }
}
