// Stand-in for the maker's NorviviaClassExt library (delegates and small extensions); written from its callers in src/.
using System;
using System.Collections.Generic;

namespace NorviviaClassExt
{
    public delegate void DoFunc1<T>(T t);
    public delegate T GetFunc<T>();
    public delegate TResult GetFunc1<TResult, T>(T t);

    public static class ClassExt
    {
        public static V GetValue<K, V>(this IDictionary<K, V> dictMap, K key, V def)
        {
            V value;
            return dictMap.TryGetValue(key, out value) ? value : def;
        }

        public static string ToStr(this object o)
        {
            return null == o ? "" : o.ToString();
        }
    }

    /// <summary>
    /// A series of curve values (AjaxHelper.OutputCurve).
    /// </summary>
    public class PartDataCurve
    {
        private List<object> lstValues = new List<object>();

        public PartDataCurve(params object[] arrValues)
        {
            lstValues.AddRange(arrValues);
        }

        public int Size
        {
            get { return lstValues.Count; }
        }

        public object this[int nIndex]
        {
            get { return lstValues[nIndex]; }
        }
    }
}
