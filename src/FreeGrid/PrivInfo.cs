/*
 * Decides, and remembers, whether the current user passes the page privilege rule. A rule with the
 * "dll:" prefix is run as a method on the document; any other rule goes to the user's privilege
 * helper.
 */
using System;
using GardetorUsing;

namespace FreeGrid
{
    public class PrivInfo
    {
        private string strPriv = "";
        private NorviviaDocument d = null;
        private NorviviaPrivHelper priv = null;
        private int nResult = -1;   /// -1:没有结果 0:false 1:true
        public string PrivStr
        {
            get { return strPriv; }
            set { strPriv = value; }
        }
        public void SetDocument(NorviviaDocument doc, int nUserNum)
        {
            d = doc;
            priv = new NorviviaPrivHelper(nUserNum, false);
        }
        /// <summary>
        /// Returns true when no helper is set or the rule is empty. Otherwise the first evaluation
        /// is cached, so changing PrivStr afterwards has no effect. For example, "dll:X" parses and
        /// invokes "X", whose result must be a bool.
        /// </summary>
        public bool IsHasPriv()
        {
            if (priv == null) return true;
            if (string.IsNullOrEmpty(strPriv)) return true;
            if (nResult == -1)
            {
                string str = strPriv;
                if (str.StartsWith("dll:"))
                {
                    str = str.Substring(4);
                    NorviviaDllUsing dl = new NorviviaDllUsing();
                    dl.Parse(str);
                    nResult = (bool)dl.Invoke(d) ? 1 : 0;
                }
                else nResult = priv.Judge(str) ? 1 : 0;
            }
            return nResult == 1;
        }
        public NorviviaPrivHelper Helper
        {
            get { return priv; }
        }
    }
}
