/*
 * Turns request parameter strings into typed .NET values. Each string is expected to be JSON with
 * a value field and a type field. GetParam deserializes it into Param, and GetValue then chooses
 * between a single value and a JSON array. GetSingleValue or GetArrayValue parse the text
 * according to the type that GetParamType resolves. Parse applies this to a whole argument list
 * and keeps positions, so result index i matches input index i.
 */
using System;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Web;
using GardetorUsing;
using WebUsing;
namespace FreeGrid
{
    public class ParamConverter
    {
        /// <summary>
        /// Shape of one incoming parameter; the lower-case property names match the JSON keys that
        /// the serializer fills.
        /// </summary>
        public class Param
        {
            public string value { get; set; }
            public string type { get; set; }
        }

        public enum ParamType
        {
            Int,
            String,
            Float,
            Double,
            Byte,
            Bool,
            Date

        }

        /// <summary>
        /// Example: Parse("{value:\"5\",type:\"int\"}", "") yields { 5, "" }; null or empty entries
        /// pass through unchanged.
        /// </summary>
        public static object[] Parse(params string[] strParams)
        {
            object[] paramList = new object[strParams.Length];

            int iParamIndex = 0;
            foreach (string strParam in strParams)
            {
                paramList[iParamIndex] = GetParam(strParam);

                iParamIndex = iParamIndex + 1;
            }

            return paramList;
        }

        public static object GetParam(string strParam)
        {
            if (string.IsNullOrEmpty(strParam))
                return strParam;

            JavaScriptSerializer json = new JavaScriptSerializer();
            Param pm = null;

            try
            {
                pm = json.Deserialize<Param>(strParam);
            }
            catch
            {
                // When the string is not valid JSON for Param, it is wrapped as a string-typed
                // parameter whose value is the text returned by ClientHelper.GetClientScript, so
                // plain text still yields a value.
                pm = json.Deserialize<Param>("{value:\"" + ClientHelper.GetClientScript(strParam) + "\" , type:\"string\"}");
            }
            return GetValue(pm);

        }

        public static object GetValue(Param pm)
        {
            if (pm == null)
                return null;

            object value=null;

            // An array needs more than two characters with brackets at both ends, so "[]" is
            // handled as a single value. For example, value "[1,2]" with type "int" becomes int[]
            // {1, 2}.
            bool bIsArray = (pm.value.Length > 2 && pm.value[0] == '[' && pm.value[pm.value.Length - 1] == ']');
            if (bIsArray)
                value = GetArrayValue(pm);
            else
                value = GetSingleValue(pm);


            return value;
        }

        private static object GetSingleValue(Param pm)
        {
            object value = null;

            // Numbers and dates are parsed with the current culture, and a malformed value lets
            // the parse exception propagate to the caller.
            switch (ParamConverter.GetParamType(pm.type))
            {
                case ParamConverter.ParamType.Int:
                    value = int.Parse(pm.value);
                    break;

                case ParamConverter.ParamType.String:
                    value = pm.value;
                    break;

                case ParamConverter.ParamType.Float:
                    value = float.Parse(pm.value);
                    break;

                case ParamConverter.ParamType.Double:
                    value = double.Parse(pm.value);
                    break;

                case ParamConverter.ParamType.Byte:
                    value = byte.Parse(pm.value);
                    break;

                case ParamConverter.ParamType.Bool:
                    value = bool.Parse(pm.value);
                    break;

                case ParamConverter.ParamType.Date:
                    value = DateTime.Parse(pm.value);
                    break;

                default:
                    throw new CanSeeExcept("未知参数类型");
            }

            return value;
        }

        private static object GetArrayValue(Param pm)
        {
            object value = null;

            switch (ParamConverter.GetParamType(pm.type))
            {
                case ParamConverter.ParamType.Int:
                    value = ParamConverter.GetArray<int>(pm.value);
                    break;

                case ParamConverter.ParamType.String:
                    value = GetArray<string>(pm.value);
                    break;

                case ParamConverter.ParamType.Float:
                    value = GetArray<float>(pm.value);
                    break;

                case ParamConverter.ParamType.Double:
                    value = GetArray<double>(pm.value);
                    break;

                case ParamConverter.ParamType.Byte:
                    value = GetArray<byte>(pm.value);
                    break;

                case ParamConverter.ParamType.Bool:
                    value = GetArray<bool>(pm.value);
                    break;

                case ParamConverter.ParamType.Date:
                    value = GetArray<DateTime>(pm.value);
                    break;

                default:
                    throw new CanSeeExcept("未知参数类型");
            }

            return value;
        }


        /// <summary>
        /// The serializer reads the whole JSON array text, so elements must be JSON literals of T;
        /// strings need quotes, as in ["a","b"].
        /// </summary>
        private static T[] GetArray<T>(string strValues)
        {

            JavaScriptSerializer json = new JavaScriptSerializer();
            T[] value = json.Deserialize<T[]>(strValues);
            return value;
        }

        private static bool Match(string strRegFormat, string strMatch)
        {
            Regex myReg = new Regex(strRegFormat);
            Match myMatch = myReg.Match(strMatch);
            return myMatch.Success;
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower, and any unrecognised name, including
        /// "string", maps to String. An unknown type therefore yields the raw text rather than an
        /// error.
        /// </summary>
        private static ParamType GetParamType(string strParamType)
        {
            switch (strParamType.ToLower())
            {
                case "int":
                    return ParamType.Int;

                case "float":
                    return ParamType.Float;

                case "double":
                    return ParamType.Double;

                case "byte":
                    return ParamType.Byte;

                case "bool":
                    return ParamType.Bool;

                case "date":
                    return ParamType.Date;

                default:
                    return ParamType.String;
            }
        }


    }


}
