/*
 * Converts a configured value string into a typed object according to a type name matched
 * case-insensitively; unknown types return the string unchanged. A null or empty value always
 * yields null, whatever the type.
 */
using System;
using GardetorUsing;
using DBAdapte;

namespace FreeGrid
{
    /// <summary>
    /// 获取数值的一些数据列
    /// </summary>
    public class NorviviaValueGetter
    {
        public static object GetData(NorviviaDocument doc,string strType, string strValue)
        {
            if (string.IsNullOrEmpty(strValue))
                return null;

            switch (strType.ToLower())
            {
                case "date":
                    // "now" in any letter case gives the current time. Other text goes to
                    // DateTime.Parse, which throws on text it cannot read, as do the decimal and
                    // int branches.
                    if (strValue.ToLower() == "now")//特殊情况下的时间
                        return DateTime.Now;

                    return DateTime.Parse(strValue);//转换

                case "decimal":
                    return decimal.Parse(strValue);
                case "int":
                    return int.Parse(strValue);
                case "session":
                    return System.Web.HttpContext.Current.Session[strValue];
                case "request":
                    return System.Web.HttpContext.Current.Request[strValue];
                case "dll":
                    NorviviaDllUsing dll = new NorviviaDllUsing();
                    dll.Parse(strValue);
                    return dll.Invoke(new object[]{doc});
                case "config":
                    return FreeGrid.ConfigHelper.GetConfig(strValue);
                default://其他不转换
                    return strValue;
            }
        }
    }
}
