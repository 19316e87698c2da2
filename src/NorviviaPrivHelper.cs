/*
 * Decides whether the user with a given number satisfies a privilege expression in which each
 * bracketed token names a privilege. Judge normalises and collects the tokens. In check-version
 * mode it answers only from the user's admin, audit or base role. Otherwise it replaces each token
 * with true or false from HasPriv and passes the resulting text to StringHelper.Judge. Role flags
 * are read once in the constructor, and token results are cached for the life of the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UserPrivilege;
using GardetorUsing;
using NorviviaClassExt;

public class NorviviaPrivHelper
{
    UserCtrlClass ucc = NorviviaGrid.GetUserPrivilege();
    int usernum = -1;
    /// <summary>
    /// Per-instance cache of token results, so each distinct token is looked up once.
    /// </summary>
    Dictionary<string, bool> dictPriv = new Dictionary<string, bool>();
    bool bIsAdmin = false;
    bool bIsAudit = false;
    bool bIsBase = false;
    bool bIsCheckVersion = false;

    public NorviviaPrivHelper(int nUserNum, bool bCheckVersion)
    {
        this.usernum = nUserNum;
        string strUid = ucc.GetUserIDByNum(usernum);
        this.bIsAdmin = ucc.CheckSuper(strUid);
        this.bIsAudit = ucc.CheckAudit(strUid);
        this.bIsBase = ucc.CheckConfig(strUid);
        this.bIsCheckVersion = bCheckVersion;

    }
    /// <summary>
    /// Besides the admin, audit and base roles, "id:X" compares the user ID with X.
    /// "session:name=value" compares the session entry as text with value, which defaults to "1".
    /// Any other token is a bit privilege, granted when GetBitIDPrivilege returns 1.
    /// </summary>
    bool HasPriv(string strPriv)
    {
        if (!dictPriv.ContainsKey(strPriv))
        {
            if (strPriv == "admin")
                dictPriv[strPriv] = this.bIsAdmin;
            else if (strPriv == "audit")
                dictPriv[strPriv] = this.bIsAudit;
            else if (strPriv == "base")
                dictPriv[strPriv] = this.bIsBase;
            else if (strPriv.StartsWith("id:"))
                dictPriv[strPriv] = ucc.GetUserIDByNum(this.usernum) == strPriv.Substring(3);
            else if (strPriv.StartsWith("session:"))
            {
                //session:name=value
                //session:name=1

                string strSession = strPriv.Substring(8);
                // Only the first two parts count, so "session:a=b=c" expects "b".
                string[] strValue = strSession.Split('=');
                string strSessionName = strValue[0];
                string strExpectValue = "1";
                if (strValue.Length > 1)
                    strExpectValue = strValue[1];

                dictPriv[strPriv] = System.Web.HttpContext.Current.Session[strSessionName].ToStr() == strExpectValue;
            }
            else    
                dictPriv[strPriv] = ucc.GetBitIDPrivilege(this.usernum, strPriv) == 1;
        }

        return dictPriv[strPriv];
    }

    public bool Judge(string strPrivStr)
    {
        strPrivStr = strPrivStr.Trim();
        // An empty expression grants access unless version checking is on.
        if (string.IsNullOrEmpty(strPrivStr))
            return !this.bIsCheckVersion;

        Regex regex = new Regex(@"\[(.*?)\]", RegexOptions.Compiled);
        List<string> privList = new List<string>();
        var mc = regex.Matches(strPrivStr);
        string priv;
        foreach (Match m in mc)
        {
            priv = m.Groups[1].Value.Trim();
            // Inner spaces are trimmed in place, so "[ x ]" becomes "[x]" and later matches the
            // replacement text.
            strPrivStr = strPrivStr.Replace(m.Value, "[" + priv + "]");
            if (!privList.Contains(priv))
                privList.Add(priv);
        }

        // Roles are checked in the order admin, audit, base. The first role the user holds decides
        // alone: the result is true only when that role's own name appears as a token, and the
        // rest of the expression is ignored.
        if (this.bIsCheckVersion)
        {
            if (this.bIsAdmin)
            {
                foreach (string item in privList)
                {
                    if (item == "admin")
                        return true;
                }

                return false;
            }

            if (this.bIsAudit)
            {
                foreach (string item in privList)
                {
                    if (item == "audit")
                        return true;
                }

                return false;
            }

            if (this.bIsBase)
            {
                foreach (string item in privList)
                {
                    if (item == "base")
                        return true;
                }
                return false;

            }
        }

        foreach (string item in privList)
        {
            strPrivStr = strPrivStr.Replace("[" + item + "]", HasPriv(item) ? "true" : "false");
        }

        return StringHelper.Judge(strPrivStr);


    }
}
