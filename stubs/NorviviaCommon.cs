// Stand-in for the maker's NorviviaCommon library: global settings and a keyed cache; written from its callers in src/.
using System.Collections.Generic;
using System.Configuration;

namespace NorviviaCommon
{
    public static class BaseInformation
    {
        public static bool CONFIG_FROM_DB = IsOn("CONFIG_FROM_DB");
        public static bool DEBUG_MODE = IsOn("DEBUG_MODE");

        static bool IsOn(string strKey)
        {
            string strValue = ConfigurationManager.AppSettings[strKey];
            return strValue == "1" || "true".Equals(strValue, System.StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Loads each key once through LoadContent and keeps the result.
    /// </summary>
    public abstract class CacheData<T>
    {
        private Dictionary<string, T> dictData = new Dictionary<string, T>();

        public bool IsUseful { get; set; }

        public T Get(string key)
        {
            lock (dictData)
            {
                T value;
                if (!dictData.TryGetValue(key, out value))
                {
                    value = LoadContent(key);
                    dictData[key] = value;
                }
                return value;
            }
        }

        protected abstract T LoadContent(string key);
    }
}
