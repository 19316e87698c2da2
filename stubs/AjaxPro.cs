// Stand-in for the AjaxPro library: JSON object model, serializer, deserializer and the handler that
// runs [AjaxMethod] methods (mapped on ajaxpro/*.ashx in Web.config); Utility registers its client
// proxy on a page. Written from its callers in src/; JSON text is read with System.Web.Extensions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.SessionState;

namespace AjaxPro
{
    public interface IJavaScriptObject
    {
    }

    public class JavaScriptArray : List<object>, IJavaScriptObject
    {
    }

    public class JavaScriptObject : IJavaScriptObject
    {
        private List<string> lstKeys = new List<string>();
        private Dictionary<string, object> dictMap = new Dictionary<string, object>();

        public object this[string key]
        {
            get { return dictMap[key]; }
            set
            {
                if (!dictMap.ContainsKey(key)) lstKeys.Add(key);
                dictMap[key] = value;
            }
        }

        public bool Contains(string key)
        {
            return dictMap.ContainsKey(key);
        }

        public string[] Keys
        {
            get { return lstKeys.ToArray(); }
        }
    }

    public class JavaScriptString : IJavaScriptObject
    {
        private string strValue;

        public JavaScriptString(string strValue)
        {
            this.strValue = strValue;
        }

        public override string ToString()
        {
            return strValue;
        }
    }

    /// <summary>
    /// A JSON number or boolean; the deserializer converts it to the parameter's type.
    /// </summary>
    public class JavaScriptValue : IJavaScriptObject
    {
        internal object Value { get; private set; }

        public JavaScriptValue(object oValue)
        {
            Value = oValue;
        }

        public override string ToString()
        {
            return Value is bool ? ((bool)Value ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }

    public enum HttpSessionStateRequirement
    {
        ReadWrite, Read, None
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class AjaxMethodAttribute : Attribute
    {
        /// <summary>
        /// This stub ignores the session requirement, and AjaxHandler always implements
        /// IRequiresSessionState, so every method gets read-write session state. In AjaxPro, the
        /// argument decides whether the method gets read-write, read-only or no session.
        /// </summary>
        public AjaxMethodAttribute(HttpSessionStateRequirement requirement)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class JavaScriptConverterAttribute : Attribute
    {
        internal Type ConverterType { get; private set; }

        public JavaScriptConverterAttribute(Type converterType)
        {
            ConverterType = converterType;
        }
    }

    public abstract class IJavaScriptConverter
    {
        /// <summary>
        /// The plain serialization, without this converter.
        /// </summary>
        public virtual string Serialize(object o)
        {
            StringBuilder sb = new StringBuilder();
            JavaScriptSerializer.Write(sb, o, false);
            return sb.ToString();
        }

        public virtual Type[] DeserializableTypes
        {
            get { return new Type[0]; }
        }
    }

    public static class JavaScriptSerializer
    {
        public static string Serialize(object o)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, o, true);
            return sb.ToString();
        }

        internal static void Write(StringBuilder sb, object o, bool bUseConverter)
        {
            JavaScriptConverterAttribute attr = null == o ? null : (JavaScriptConverterAttribute)Attribute.GetCustomAttribute(o.GetType(), typeof(JavaScriptConverterAttribute));
            if (null == o || o == DBNull.Value) sb.Append("null");
            else if (bUseConverter && null != attr) sb.Append(((IJavaScriptConverter)Activator.CreateInstance(attr.ConverterType)).Serialize(o));
            else if (o is string || o is JavaScriptString || o is char || o is Guid) sb.Append(HttpUtility.JavaScriptStringEncode(o.ToString(), true));
            else if (o is bool || o is JavaScriptValue) sb.Append(o is bool ? ((bool)o ? "true" : "false") : o.ToString());
            else if (o is DateTime) sb.Append("\"" + ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss") + "\"");
            else if (o is IFormattable) sb.Append(((IFormattable)o).ToString(null, CultureInfo.InvariantCulture));
            else if (o is JavaScriptObject) WriteMembers(sb, ((JavaScriptObject)o).Keys.Select(k => new KeyValuePair<string, object>(k, ((JavaScriptObject)o)[k])));
            else if (o is IDictionary) WriteMembers(sb, ((IDictionary)o).Keys.Cast<object>().Select(k => new KeyValuePair<string, object>(k.ToString(), ((IDictionary)o)[k])));
            else if (o is IEnumerable)
            {
                sb.Append("[");
                bool bFirst = true;
                foreach (object item in (IEnumerable)o)
                {
                    if (!bFirst) sb.Append(",");
                    bFirst = false;
                    Write(sb, item, true);
                }
                sb.Append("]");
            }
            else WriteMembers(sb, o.GetType().GetProperties().Select(p => new KeyValuePair<string, object>(p.Name, p.GetValue(o, null))));
        }

        static void WriteMembers(StringBuilder sb, IEnumerable<KeyValuePair<string, object>> members)
        {
            sb.Append("{");
            bool bFirst = true;
            foreach (KeyValuePair<string, object> kv in members)
            {
                if (!bFirst) sb.Append(",");
                bFirst = false;
                sb.Append(HttpUtility.JavaScriptStringEncode(kv.Key, true)).Append(":");
                Write(sb, kv.Value, true);
            }
            sb.Append("}");
        }
    }

    public static class JavaScriptDeserializer
    {
        /// <summary>
        /// JSON text as a tree of JavaScriptObject, JavaScriptArray, JavaScriptString and JavaScriptValue;
        /// text that is not JSON is one JavaScriptString.
        /// </summary>
        internal static IJavaScriptObject Parse(string strJson)
        {
            try
            {
                return ToTree(new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(strJson));
            }
            catch (ArgumentException)
            {
                return new JavaScriptString(strJson);
            }
        }

        static IJavaScriptObject ToTree(object o)
        {
            if (null == o) return null;
            if (o is string) return new JavaScriptString((string)o);
            IDictionary<string, object> dict = o as IDictionary<string, object>;
            if (null != dict)
            {
                JavaScriptObject jso = new JavaScriptObject();
                foreach (KeyValuePair<string, object> kv in dict) jso[kv.Key] = ToTree(kv.Value);
                return jso;
            }
            IEnumerable arr = o as IEnumerable;
            if (null != arr)
            {
                JavaScriptArray jsa = new JavaScriptArray();
                foreach (object item in arr) jsa.Add(ToTree(item));
                return jsa;
            }
            return new JavaScriptValue(o);
        }

        public static object Deserialize(string strJson, Type type)
        {
            return Deserialize(Parse(strJson), type);
        }

        public static object Deserialize(IJavaScriptObject o, Type type)
        {
            if (null == o) return null;
            if (type.IsInstanceOfType(o)) return o;
            if (type.IsArray)
            {
                JavaScriptArray jsa = o as JavaScriptArray ?? new JavaScriptArray { o };
                Array arr = Array.CreateInstance(type.GetElementType(), jsa.Count);
                for (int i = 0; i < jsa.Count; i++) arr.SetValue(Deserialize(jsa[i] as IJavaScriptObject, type.GetElementType()), i);
                return arr;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            string s = o.ToString();
            if (type == typeof(DateTime)) return DateTime.Parse(s);
            if (type.IsEnum) return Enum.Parse(type, s);
            return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// ajaxpro/TYPE,ASSEMBLY.ashx: GET answers the type's client proxy; POST runs the [AjaxMethod] named
    /// by the X-AjaxPro-Method header with the JSON body's members as its parameters.
    /// </summary>
    public class AjaxHandler : IHttpHandler, IRequiresSessionState
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            Type type = Type.GetType(Path.GetFileNameWithoutExtension(context.Request.FilePath), true);
            IEnumerable<MethodInfo> methods = type.GetMethods().Where(m => m.IsDefined(typeof(AjaxMethodAttribute), false));
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.ContentType = "text/javascript";
                context.Response.Write(GetProxy(type, context.Request.FilePath, methods));
                return;
            }
            context.Response.ContentType = "application/json";
            try
            {
                string strMethod = context.Request.Headers["X-AjaxPro-Method"];
                MethodInfo mi = methods.First(m => m.Name == strMethod);
                JavaScriptObject jso = JavaScriptDeserializer.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()) as JavaScriptObject ?? new JavaScriptObject();
                object[] arrArgs = mi.GetParameters().Select(p => jso.Contains(p.Name)
                    ? JavaScriptDeserializer.Deserialize(jso[p.Name] as IJavaScriptObject, p.ParameterType)
                    : (p.ParameterType.IsArray ? Array.CreateInstance(p.ParameterType.GetElementType(), 0) : null)).ToArray();
                context.Response.Write(JavaScriptSerializer.Serialize(mi.Invoke(Activator.CreateInstance(type), arrArgs)));
            }
            catch (Exception ex)
            {
                while (null != ex.InnerException) ex = ex.InnerException;
                context.Response.StatusCode = 500;
                context.Response.Write("{\"error\":" + HttpUtility.JavaScriptStringEncode(ex.Message, true) + "}");
            }
        }

        static string GetProxy(Type type, string strUrl, IEnumerable<MethodInfo> methods)
        {
            StringBuilder sb = new StringBuilder("var " + type.Name + "={url:\"" + strUrl + "\",call:function(m,a){var x=new XMLHttpRequest();"
                + "x.open(\"POST\",this.url,false);x.setRequestHeader(\"X-AjaxPro-Method\",m);x.send(JSON.stringify(a));"
                + "return {value:eval(\"(\"+x.responseText+\")\")};}};\n");
            foreach (MethodInfo mi in methods)
            {
                string[] arrNames = mi.GetParameters().Select(p => p.Name).ToArray();
                sb.Append(type.Name + "." + mi.Name + "=function(" + string.Join(",", arrNames) + "){return this.call(\"" + mi.Name + "\",{"
                    + string.Join(",", arrNames.Select(n => n + ":" + n)) + "});};\n");
            }
            return sb.ToString();
        }
    }

    public static class Utility
    {
        /// <summary>
        /// Includes the type's client proxy (served by AjaxHandler) in the current page.
        /// </summary>
        public static void RegisterTypeForAjax(Type type)
        {
            System.Web.UI.Page page = (System.Web.UI.Page)HttpContext.Current.Handler;
            string strUrl = VirtualPathUtility.ToAbsolute("~/ajaxpro/" + type.FullName + "," + type.Assembly.GetName().Name + ".ashx");
            page.ClientScript.RegisterClientScriptInclude(typeof(Utility), strUrl, strUrl);
        }
    }
}
