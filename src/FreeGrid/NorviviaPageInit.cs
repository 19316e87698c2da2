/*
 * Defines the sources of initial page values, chosen by type string. Request and session sources
 * read their named key from the current request or session on the first GetValue and cache it. The
 * input source returns only what SetData stored. Each one serializes itself as a client literal
 * carrying its id and type.
 */
using GardetorUsing;
using System.Web.UI;
using NorviviaClassExt;
using WebUsing;

namespace FreeGrid
{
    public abstract class NorviviaPageInit : NorviviaDataUnit
    {
        /// <summary>
        /// Type names match case-sensitively; an unknown type returns null.
        /// </summary>
        public static NorviviaPageInit Create(string strType, string strArg)
        {
            switch (strType)
            {
                case "request": return new NorviviaRequestInit(strArg);
                case "session": return new NorviviaSessionInit(strArg);
                case "input": return new NorviviaInputInit();
            }
            return null;
        }
        public abstract string GetInitType();
        public abstract object GetValue(Page p);
        public abstract string ToJSON(string id);
    }
    public class NorviviaRequestInit : NorviviaPageInit
    {
        private object _value = null;
        private string _arg = string.Empty;

        public NorviviaRequestInit(string strArg)
        {
            _arg = strArg;
        }

        public override string GetInitType()
        {
            return "request";
        }

        public override string ToJSON(string id)
        {
            return "{ id:\"" + id + "\",type:\"request\",arg:\"" + _arg + "\"}";
        }

        public override void SetData(object o)
        {
            _value = o;
        }

        public override object GetData()
        {
            return _value;
        }

        public string GetArg()
        {
            return _arg;
        }

        /// <summary>
        /// An empty arg returns null without reading the request. The request indexer looks in the
        /// query string, form, cookies and server variables. A non-null result is cached; a null
        /// result is looked up again on the next call.
        /// </summary>
        public override object GetValue(Page p)
        {
            if (null == _value)
            {
                if (string.IsNullOrEmpty(_arg)) return null;
                _value = p.Request[_arg];
            }
            return _value;
        }
    }
    public class NorviviaSessionInit : NorviviaPageInit
    {
        private object _value = null;
        private string _arg = string.Empty;

        public NorviviaSessionInit(string strArg)
        {
            _arg = strArg;
        }

        public override string GetInitType()
        {
            return "session";
        }

        public override string ToJSON(string id)
        {
            return "{ id:\"" + id + "\",type:\"session\",arg:\"" + _arg + "\"}";
        }

        public override void SetData(object o)
        {
        }

        public override object GetData()
        {
            return _value;
        }

        /// <summary>
        /// SetData has no effect in this class, so the value comes only from the session and is
        /// cached once it is non-null.
        /// </summary>
        public override object GetValue(Page p)
        {
            if (null == _value)
            {
                if (string.IsNullOrEmpty(_arg)) return null;
                _value = p.Session[_arg];
            }
            return _value;
        }
    }
    public class NorviviaInputInit : NorviviaPageInit
    {
        private object _value = null;


        public override string GetInitType()
        {
            return "input";
        }

        public override string ToJSON(string id)
        {
            return "{ id:\"" + id + "\",type:\"input\" }";
        }

        public override void SetData(object o)
        {
            _value = o;
        }

        public override object GetData()
        {
            return _value;
        }

        /// <summary>
        /// Null until SetData supplies a value.
        /// </summary>
        public override object GetValue(Page p)
        {
            return _value;
        }
    }

}
