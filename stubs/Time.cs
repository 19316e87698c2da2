// Stand-in for the maker's Time library (date formatting).
using System;
using System.Text;

namespace Time
{
    public static class Format
    {
        public static string GetDateTimeStr(DateTime dt, bool bTime)
        {
            return dt.ToString(bTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd");
        }

        public static string GetDateTimeStr(DateTime dt, bool bYear, bool bMonth, bool bDay, bool bHour, bool bMinute, bool bSecond, bool bMillisecond)
        {
            string strDate = (bYear ? "-yyyy" : "") + (bMonth ? "-MM" : "") + (bDay ? "-dd" : "");
            string strTime = (bHour ? ":HH" : "") + (bMinute ? ":mm" : "") + (bSecond ? ":ss" : "");
            string strFormat = (strDate.TrimStart('-') + " " + strTime.TrimStart(':')).Trim() + (bMillisecond ? ".fff" : "");
            return dt.ToString(strFormat);
        }
    }
}
