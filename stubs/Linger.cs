// Stand-in for the maker's Linger libraries (INI settings, log, named SQL statements, device parameters);
// written from their callers in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DBAdapte;
using GardetorUsing;

namespace Linger.Common
{
    /// <summary>
    /// Reads and writes config.ini in the application's base directory.
    /// </summary>
    public class IniHelper
    {
        private string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");

        public string GetValue(string strSection, string strKey)
        {
            if (!File.Exists(strFile)) return "";
            string strCurrent = "";
            foreach (string strLine in File.ReadAllLines(strFile))
            {
                string s = strLine.Trim();
                if (s.StartsWith("[") && s.EndsWith("]")) strCurrent = s.Substring(1, s.Length - 2);
                else if (strCurrent == strSection && s.StartsWith(strKey + "=")) return s.Substring(strKey.Length + 1);
            }
            return "";
        }

        public bool WriteValue(string strSection, string strKey, string strValue)
        {
            List<string> lstLines = File.Exists(strFile) ? new List<string>(File.ReadAllLines(strFile)) : new List<string>();
            int nSection = lstLines.FindIndex(s => s.Trim() == "[" + strSection + "]");
            if (nSection < 0)
            {
                lstLines.Add("[" + strSection + "]");
                nSection = lstLines.Count - 1;
            }
            int nEnd = lstLines.FindIndex(nSection + 1, s => s.Trim().StartsWith("["));
            if (nEnd < 0) nEnd = lstLines.Count;
            int nKey = lstLines.FindIndex(nSection + 1, nEnd - nSection - 1, s => s.Trim().StartsWith(strKey + "="));
            if (nKey >= 0) lstLines[nKey] = strKey + "=" + strValue;
            else lstLines.Insert(nEnd, strKey + "=" + strValue);
            File.WriteAllLines(strFile, lstLines);
            return true;
        }
    }

    public class Loger
    {
        public void AddLog(string strText)
        {
            ExceptHelper.AppendLog(strText);
        }
    }

    public static class XmlHelper
    {
        /// <summary>
        /// The statement &lt;sql id="flag"&gt; of conn/sql.xml, or the flag itself (plain SQL).
        /// </summary>
        public static string GetSQLStatement(string strSQLFlag)
        {
            string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conn", "sql.xml");
            if (!File.Exists(strFile)) return strSQLFlag;
            XmlDocument doc = new XmlDocument();
            doc.Load(strFile);
            foreach (XmlNode nd in doc.GetElementsByTagName("sql"))
            {
                if (XmlUsing.XMLHelper.GetAttribute(nd, "id") == strSQLFlag) return nd.InnerText.Trim();
            }
            return strSQLFlag;
        }
    }
}

namespace Linger.Device
{
    public class DeviceParamOperate
    {
        private DBAdapter db;

        public DeviceParamOperate(DBAdapter db)
        {
            this.db = db;
        }
    }
}
