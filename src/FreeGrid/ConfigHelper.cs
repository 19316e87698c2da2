/*
 * Reads and writes named settings grouped into sections, from either a database table or an INI
 * file depending on a global switch. In database mode the whole table is loaded once into a static
 * two-level dictionary (section, then node) and served from there. SetConfigOvertime or SetConfig
 * drops that dictionary, which forces the next read to reload it. In INI mode each call goes
 * straight to a new IniHelper with no caching. Lookups of an unknown section or node give an empty
 * string rather than null.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace FreeGrid
{
    public class ConfigHelper
    {
        #region Config类
        /// <summary>
        /// Holds one loaded snapshot of the table. Its GetConfig returns an empty string for a
        /// missing section or node, the same as for an empty stored value.
        /// </summary>
        private class Config
        {
            Dictionary<string, Dictionary<string, string>> dictConfig=new Dictionary<string,Dictionary<string,string>>();

            public Dictionary<string,Dictionary<string,string>> All
            {
                get { 
                    return this.dictConfig;
                }
            }
             

            bool bIsUseful = false;
            public bool IsUseful
            {
                get { return bIsUseful; }
                set { bIsUseful = value; }
            }


            public string GetConfig(string strSection, string strNode)
            {
                if(!this.dictConfig.ContainsKey(strSection))
                    return string.Empty ;

                Dictionary<string, string> dictSection = this.dictConfig[strSection];
                if (!dictSection.ContainsKey(strNode))
                    return string.Empty;
                return dictSection[strNode];
            }
        }
        #endregion

        #region 配置管理器
        /// <summary>
        /// Shared cached snapshot. Null means nothing is loaded or the last load failed, so the
        /// next database-mode read queries the table again.
        /// </summary>
        static private Config cfg = null;

        static public void SetConfigOvertime()
        {
            cfg = null;
        }
        static public string GetConfig(string strNode)
        {
            return GetConfig("Config", strNode);
        }

        static public string GetConfig(string strSection, string strNode)
        {
            if(NorviviaCommon.BaseInformation.CONFIG_FROM_DB)
            {
                // Copied to a local so one call works on a single snapshot even if another call
                // clears or replaces the static field meanwhile.
                Config cfgRead = cfg;
                if (null == cfgRead || !cfgRead.IsUseful)//缓存配置信息
                {
                    try
                    {
                        DBAdapte.DBAdapter dba = NorviviaGrid.GetDBAdapter(string.Empty);
                        using (dba.Open())
                        {
                            using (IDataReader dr = dba.ExecuteReader("SELECT cfggroup,cfgname,cfgvalue FROM dbPDPConfig ORDER BY cfggroup,cfgname"))
                            {
                                // Filled aside and published whole: other requests never see it half filled.
                                cfgRead = new Config();
                                cfgRead.IsUseful = true;

                                string strSectionPrev = string.Empty;
                                while (dr.Read())
                                {
                                    string strTheGroup = dr[0].ToString();
                                    string strGroupName = dr[1].ToString();
                                    string strGroupValue = dr[2].ToString();

                                    // Rows come sorted by group, so each group is contiguous and
                                    // gets one new dictionary when it first appears. For example,
                                    // rows (A,x,1),(A,y,2),(B,x,3) give A={x:1,y:2} and B={x:3}. A
                                    // repeated name within a group keeps its last value.
                                    if (strTheGroup != strSectionPrev)//遇到新的组
                                    {
                                        cfgRead.All[strTheGroup] = new Dictionary<string, string>();
                                    }

                                    cfgRead.All[strTheGroup][strGroupName] = strGroupValue;

                                    strSectionPrev = strTheGroup;
                                }
                                cfg = cfgRead;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        GardetorUsing.ExceptHelper.Log(ex);
                        // On any failure the cache is cleared and this call returns an empty
                        // string; the next call retries the load.
                        cfg = cfgRead = null;
                    }
                }

                if (null == cfgRead)
                    return string.Empty;

                return  cfgRead.GetConfig(strSection, strNode);
            }
            else
            {
                Linger.Common.IniHelper cfg = new Linger.Common.IniHelper();
                return cfg.GetValue(strSection, strNode);
            }
        }

        static public bool SetConfig(string strNode, string strValue)
        {
            return SetConfig("Config", strNode, strValue);
        }

        static public bool SetConfig(string strSection, string strNode, string strValue)
        {
            if(NorviviaCommon.BaseInformation.CONFIG_FROM_DB)
            {
                DBAdapte.DBAdapter dba = NorviviaGrid.GetDBAdapter(string.Empty);
                using (dba.Open())
                {
                    // Only existing rows are updated, so a missing section and node is not added
                    // and the method returns false. The cache is cleared so later reads see the value.
                    int nCount = dba.ExecuteCommand("UPDATE dbPDPConfig SET cfgvalue={2} WHERE cfgname={1} AND cfggroup={0}", strSection, strNode, strValue);
                    SetConfigOvertime();
                    return nCount > 0;
                }
            }
            else
            {
                Linger.Common.IniHelper cfg = new Linger.Common.IniHelper();
                return cfg.WriteValue(strSection, strNode, strValue);
            }
        }
        #endregion
    }
}
