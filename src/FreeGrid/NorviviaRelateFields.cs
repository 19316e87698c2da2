/*
 * A hidden-field page control that round-trips a set of related database rows as one
 * comma-separated string. On load it runs the configured select SQL and flattens the first N
 * columns of every row into the field, where N is the number of "datatype" entries. On save it
 * queues the delete SQL, then one insert per group of N values read back from the field, and sends
 * them all through ExecuteHugeCommands. Parse must run before DoLoad and DoSave, because it sets
 * the database name and the type list both of them use.
 */
using System;
using System.Xml;
using System.Data;
using DBAdapte;
using NorviviaClassExt;
using System.Web;
using System.Collections.Generic;

namespace FreeGrid
{
    public class NorviviaRelateFields : NorviviaControl
    {
        /// <summary>
        /// Name handed to doc.GetDBAdapter.
        /// </summary>
        private string strDB = "";
        /// <summary>
        /// One entry per field of a row, and its length sets the group size. Without the attribute,
        /// "".Split(',') still yields one empty entry, so rows are one field wide.
        /// </summary>
        private string[] arrDataType = null;

        public override string GetTag()
        {
            return "relatefields";
        }

        protected override System.Web.UI.Control CreateWebSelf(System.Web.UI.Page p)
        {
            return new System.Web.UI.WebControls.HiddenField();
        }

        private System.Web.UI.WebControls.HiddenField GetInnerControl()
        {
            return GetWebControl() as System.Web.UI.WebControls.HiddenField;
        }

        public override SaveType GetSaveType()
        {
            return SaveType.eSelf;
        }

        public override void Parse(System.Xml.XmlNode nd)
        {
            base.Parse(nd);

            strDB = dictSelfAttr.GetValue("db", "");
            arrDataType = dictSelfAttr.GetValue("datatype", "").Split(',');
        }

        /// <summary>
        /// With no "selectsql" attribute only the base load runs and the field keeps its value. The
        /// SQL is first resolved by NorviviaGrid.GetSQLStatement and then expanded against the
        /// document by ParseSQL.
        /// </summary>
        public override void DoLoad(NorviviaDocument doc)
        {
            base.DoLoad(doc);
            DBAdapter db = doc.GetDBAdapter(strDB);

            String strSelectSQL = dictSelfAttr.GetValue("selectsql", "");

            if (String.IsNullOrEmpty(strSelectSQL))
                return;

            strSelectSQL = NorviviaGrid.GetSQLStatement(strSelectSQL);
            strSelectSQL = NorviviaScriptParser.ParseSQL(db, doc, strSelectSQL);
            using (IDataReader dr = db.ExecuteReader(strSelectSQL))
            {
                String strResult = "";
                while (dr.Read())
                {
                    for (int i = 0; i < arrDataType.Length; i++)
                    {
                        object o = dr[i];
                        // A DBNull still emits its comma, so the positions of later fields stay
                        // aligned.
                        if (o == DBNull.Value)
                        {
                            strResult += ",";
                            continue;
                        }
                        // Only the type "date" gets special formatting; every other type uses
                        // ToString.
                        if (arrDataType[i] == "date")
                            strResult += Time.Format.GetDateTimeStr(DBHelper.GetTimeFromDB(o, DateTime.MinValue), false) + ",";
                        else
                            strResult += o.ToString() + ",";
                    }
                }
                // Trims the single trailing comma. Example: rows (1,x) and (2,y) give "1,x,2,y".
                GetInnerControl().Value = string.IsNullOrEmpty(strResult) ? strResult : strResult.Substring(0, strResult.Length - 1);
            }
        }

        /// <summary>
        /// Skipped when the control is not editable or when either SQL is missing. The delete is
        /// always queued first, so an empty field clears the related rows. Field values must not
        /// contain commas, because commas are the only delimiter.
        /// </summary>
        public override void DoSave(NorviviaDocument doc)
        {
            if (!Editable)
                return;

            String strDeleteSQL = dictSelfAttr.GetValue("deletesql", "");
            String strInsertSQL = dictSelfAttr.GetValue("insertsql", "");

            if (String.IsNullOrEmpty(strInsertSQL) || String.IsNullOrEmpty(strDeleteSQL))
                return;

            strDeleteSQL = NorviviaGrid.GetSQLStatement(strDeleteSQL);
            strInsertSQL = NorviviaGrid.GetSQLStatement(strInsertSQL);

            String strFields = GetInnerControl().Value;
            DBAdapter db = doc.GetDBAdapter(strDB);
            List<string> lstSQL = new List<string>();
            lstSQL.Add(NorviviaScriptParser.ParseSQL(db, doc, strDeleteSQL));

            if (!string.IsNullOrEmpty(strFields))
            {
                strInsertSQL = NorviviaScriptParser.ParseSQL(db, doc, strInsertSQL);
                String[] arrFields = strFields.Split(',');
                int nFieldsCount = arrDataType.Length;
                // Steps through the values in groups of nFieldsCount and drops an incomplete
                // trailing group. Example: 5 values with 2 types run i = 0 and 2, and the fifth
                // value is ignored.
                for (int i = 0; i < arrFields.Length + 1 - nFieldsCount; i = i + nFieldsCount)
                {
                    object[] arrParams = new object[nFieldsCount];
                    // Each value is converted according to its declared type before
                    // DBHelper.Format places it into the insert SQL.
                    for (int j = 0; j < nFieldsCount; j++) arrParams[j] = NorviviaValueGetter.GetData(doc, arrDataType[j], arrFields[i + j]);
                    lstSQL.Add(DBHelper.Format(db, strInsertSQL, arrParams));
                }
            }

            db.ExecuteHugeCommands(lstSQL, 200);
        }
    }

}
