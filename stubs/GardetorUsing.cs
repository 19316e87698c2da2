// Stand-in for the maker's GardetorUsing library (exceptions, logging, column encryption, string and
// reader helpers, calls of named methods); written from its callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace GardetorUsing
{
    /// <summary>
    /// An exception whose message the user may see.
    /// </summary>
    public class CanSeeExcept : Exception
    {
        public CanSeeExcept(string strMessage) : base(strMessage)
        {
        }
    }

    public static class ExceptHelper
    {
        static readonly object oLock = new object();

        /// <summary>
        /// Appends a timed line to log.txt in the application's base directory.
        /// </summary>
        internal static void AppendLog(string strText)
        {
            lock (oLock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + strText + Environment.NewLine);
            }
        }

        public static void Log(Exception ex)
        {
            AppendLog(ex.ToString());
        }

        public static string GetErrMsg(Exception ex)
        {
            while (null != ex.InnerException) ex = ex.InnerException;
            return ex.Message;
        }
    }

    /// <summary>
    /// Reversible encryption of columns marked encode (AES, Base64 text).
    /// </summary>
    public static class Encryption
    {
        static readonly byte[] arrKey = new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes("FreeGrid.Encryption"));

        static string Transform(string strText, bool bEncrypt)
        {
            if (strText.Length == 0) return "";
            using (Aes aes = Aes.Create())
            {
                aes.Key = arrKey;
                aes.IV = new byte[16];
                ICryptoTransform transform = bEncrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
                byte[] arrIn = bEncrypt ? Encoding.UTF8.GetBytes(strText) : Convert.FromBase64String(strText);
                byte[] arrOut = transform.TransformFinalBlock(arrIn, 0, arrIn.Length);
                return bEncrypt ? Convert.ToBase64String(arrOut) : Encoding.UTF8.GetString(arrOut);
            }
        }

        public static string Encrypt(string strText)
        {
            return Transform(strText, true);
        }

        public static string Decrypt(string strText)
        {
            return Transform(strText, false);
        }
    }

    public static class StringHelper
    {
        public static string LinkArray<T>(IEnumerable<T> arr, string strLink)
        {
            return LinkArray(arr, strLink, t => null == t ? "" : t.ToString(), null);
        }

        public static string LinkArray<T>(IEnumerable<T> arr, string strLink, Func<T, string> fToString)
        {
            return LinkArray(arr, strLink, fToString, null);
        }

        public static string LinkArray<T>(IEnumerable<T> arr, string strLink, Func<T, string> fToString, Predicate<T> fSkip)
        {
            List<string> lstItems = new List<string>();
            foreach (T t in arr)
            {
                if (null == fSkip || !fSkip(t)) lstItems.Add(fToString(t));
            }
            return string.Join(strLink, lstItems);
        }

        /// <summary>
        /// Evaluates an expression of true, false, !, &&, || and parentheses.
        /// </summary>
        public static bool Judge(string strExpr)
        {
            int nPos = 0;
            bool bResult = JudgeOr(strExpr, ref nPos);
            SkipSpace(strExpr, ref nPos);
            if (nPos != strExpr.Length) throw new FormatException("Bad expression: " + strExpr);
            return bResult;
        }

        static void SkipSpace(string s, ref int nPos)
        {
            while (nPos < s.Length && char.IsWhiteSpace(s[nPos])) nPos++;
        }

        static bool Take(string s, ref int nPos, string strToken)
        {
            SkipSpace(s, ref nPos);
            if (string.CompareOrdinal(s, nPos, strToken, 0, strToken.Length) != 0) return false;
            nPos += strToken.Length;
            return true;
        }

        static bool JudgeOr(string s, ref int nPos)
        {
            bool bValue = JudgeAnd(s, ref nPos);
            while (Take(s, ref nPos, "||"))
            {
                bool bRight = JudgeAnd(s, ref nPos);
                bValue = bValue || bRight;
            }
            return bValue;
        }

        static bool JudgeAnd(string s, ref int nPos)
        {
            bool bValue = JudgeUnary(s, ref nPos);
            while (Take(s, ref nPos, "&&"))
            {
                bool bRight = JudgeUnary(s, ref nPos);
                bValue = bValue && bRight;
            }
            return bValue;
        }

        static bool JudgeUnary(string s, ref int nPos)
        {
            if (Take(s, ref nPos, "!")) return !JudgeUnary(s, ref nPos);
            if (Take(s, ref nPos, "("))
            {
                bool bValue = JudgeOr(s, ref nPos);
                if (!Take(s, ref nPos, ")")) throw new FormatException("Missing ) in " + s);
                return bValue;
            }
            if (Take(s, ref nPos, "true")) return true;
            if (Take(s, ref nPos, "false")) return false;
            throw new FormatException("Bad expression: " + s);
        }
    }

    public static class ReaderHelper
    {
        public delegate object GetFunc();
        public delegate T CreateItemFunc<T>();

        /// <summary>
        /// One item per row, made by func while the reader stands on that row.
        /// </summary>
        public static List<T> ReadList<T>(IDataReader reader, GetFunc func)
        {
            List<T> lstItems = new List<T>();
            while (reader.Read()) lstItems.Add((T)func());
            return lstItems;
        }

        public static Dictionary<K, V> ReadDictionary<K, V>(IDataReader reader, GetFunc fKey, CreateItemFunc<V> fItem)
        {
            Dictionary<K, V> dictMap = new Dictionary<K, V>();
            while (reader.Read()) dictMap[(K)fKey()] = fItem();
            return dictMap;
        }
    }

    /// <summary>
    /// Calls a public method named "Namespace.Class.Method[:argument]" of a loaded assembly.
    /// </summary>
    public class NorviviaDllUsing
    {
        public string strArg = null;
        private string strType = "";
        private string strMethod = "";

        public void Parse(string strDll)
        {
            int nColon = strDll.IndexOf(':');
            if (nColon >= 0)
            {
                strArg = strDll.Substring(nColon + 1);
                strDll = strDll.Substring(0, nColon);
            }
            int nDot = strDll.LastIndexOf('.');
            strType = strDll.Substring(0, nDot);
            strMethod = strDll.Substring(nDot + 1);
        }

        MethodInfo FindMethod(int nCount, out Type type)
        {
            type = null;
            foreach (Assembly ass in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = ass.GetType(strType);
                if (null != type) break;
            }
            if (null == type) throw new TypeLoadException("Type not found: " + strType);
            foreach (MethodInfo mi in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
            {
                if (mi.Name == strMethod && mi.GetParameters().Length == nCount) return mi;
            }
            throw new MissingMethodException(strType, strMethod);
        }

        object Call(List<object> lstArgs, Func<object, ParameterInfo, object> fConvert)
        {
            if (null != strArg) lstArgs.Add(strArg);
            Type type;
            MethodInfo mi = FindMethod(lstArgs.Count, out type);
            ParameterInfo[] arrParams = mi.GetParameters();
            object[] arrValues = lstArgs.ToArray();
            if (null != fConvert)
            {
                for (int i = 0; i < arrValues.Length - (null != strArg ? 1 : 0); i++) arrValues[i] = fConvert(arrValues[i], arrParams[i]);
            }
            return mi.Invoke(mi.IsStatic ? null : Activator.CreateInstance(type), arrValues);
        }

        public object Invoke(params object[] arrArgs)
        {
            return Call(new List<object>(arrArgs), null);
        }

        public object InvokeEx(IList arrArgs, Func<object, ParameterInfo, object> fConvert)
        {
            List<object> lstArgs = new List<object>();
            foreach (object o in arrArgs) lstArgs.Add(o);
            return Call(lstArgs, fConvert);
        }
    }
}
