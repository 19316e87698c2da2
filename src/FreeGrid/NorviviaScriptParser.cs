/*
 * Handles placeholders of the form @@id@@ in script, SQL and plain text. Encode wraps an id in the
 * markers, and Parse rewrites them into client-side $Y lookups scoped by the document id.
 * ParseRelate finds which controls of the document a script refers to. ParseSQL and ParseValue
 * substitute values fetched through an IDataGetter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBAdapte;
using System.Text.RegularExpressions;

namespace FreeGrid
{
    /// <summary>
    /// 解析特殊脚本的解析类，提供了基本的处理方法
    /// </summary>
    public class NorviviaScriptParser
    {

        /// <summary>
        /// 定义正则较验的表达式
        /// </summary>
        protected static Regex reg = new Regex("@@(.*?)@@");

        /// <summary>
        /// 将字符串修改为Ysh特殊标记
        /// </summary>
        /// <param name="strNorviviaID"></param>
        /// <returns></returns>
        public static string Encode(string strNorviviaID)
        {
            return "@@" + strNorviviaID + "@@";
        }

        /// <summary>
        /// 传入脚本（在client端执行），将脚本中带特殊标记的内容，都转换为YSH标记
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="strScript"></param>
        /// <returns></returns>
        public static string Parse(NorviviaDocument doc, string strScript)
        {
            // With doc.ID "d1", "@@name@@" becomes $Y("d1_name").
            return reg.Replace(strScript, "$Y(\"" + doc.ID + "_$1\")");
        }

        /// <summary>
        /// 如果脚本中的ID是互动元素，则将此元素添加到相关元素列表中
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="str"></param>
        public static List<NorviviaControl> ParseRelate(NorviviaDocument doc, string str)
        {

            List<NorviviaControl> lstRelate = new List<NorviviaControl>();
            //检查脚本中是否有需要解析的内容
            MatchCollection mc = reg.Matches(str);
            foreach (Match m in mc)
            {
                if (m.Groups.Count < 2)
                    continue;
                //获取ID，确认localid依赖了这个id
                string strId = m.Groups[1].ToString();
                // Ids that match no control in the document's main control tree are skipped, and
                // each control is listed once however often it is referenced.
                NorviviaControl myControl = doc.GetMainControl().GetControlById(strId);
                //这个ID没有找包相关的控件
                if (null == myControl)
                    continue;
                //加载到控件列表中
                if (lstRelate.Contains(myControl))
                    continue;

                lstRelate.Add(myControl);
            }

            return lstRelate;
        }

        /// <summary>
        /// 解析sql语句
        /// </summary>
        /// <param name="db"></param>
        /// <param name="getter"></param>
        /// <param name="strSQL"></param>
        /// <returns></returns>
        public static string ParseSQL(DBAdapter db,IDataGetter getter, string strSQL)
        {
            MatchCollection matches = reg.Matches(strSQL);
            foreach (Match m in matches)
            {
                if (m.Groups.Count < 2)
                    continue;

                string strId = m.Groups[1].ToString();

                object objControlValue = getter.GetDataById(strId);

                // string.Replace swaps every occurrence of the token at once, so a repeated id is
                // looked up again but finds nothing left to replace. The value is inserted as the
                // text DBHelper.GetSQL builds for it with this adapter.
                strSQL = strSQL.Replace(m.Value, DBHelper.GetSQL(db, objControlValue));
            }

            return strSQL;
        }

        private static string ToValueStr(object o)
        {
            return null == o ? string.Empty : o.ToString();
        }

        public static string ParseValue(IDataGetter getter,string str)
        {
            MatchCollection matches = reg.Matches(str);
            foreach (Match m in matches)
            {
                if (m.Groups.Count < 2)
                    continue;

                string strId = m.Groups[1].ToString();

                object objControlValue = getter.GetDataById(strId);

                // A null value from the getter becomes an empty string; any other value is
                // inserted as its ToString text, with no SQL formatting.
                str = str.Replace(m.Value, ToValueStr(objControlValue));
            }

            return str;
        }
    }
}
