/*
 * Looks up values sent from the client as an AjaxPro array of objects, each with an "id" and a
 * "value" key, so placeholders can be filled by id.
 */
namespace FreeGrid
{
    /// <summary>
    /// 通过ajax传来的数据
    /// </summary>
    public class AjaxJsArray : IDataGetter
    {
        private AjaxPro.JavaScriptArray _args = null;
        public AjaxJsArray(AjaxPro.JavaScriptArray arrArgs)
        {
            this._args = arrArgs;
        }
        #region IDataGetter 成员

        public object GetDataById(string strId)
        {
            if(null==this._args)//没有参数呢
                return null;

            // The first element whose id matches exactly (case-sensitive) wins. No arguments or no
            // match gives null.
            foreach(AjaxPro.JavaScriptObject objJso in this._args)
            {
                string strKey = objJso["id"].ToString();
                if (strId == strKey)
                    return objJso["value"];
            }

            return null;
        }

        #endregion
    }
}
