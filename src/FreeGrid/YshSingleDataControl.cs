using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using YshBaseConfig;
using System.Web;
using System.Web.UI.HtmlControls;
using YshCommon;
using YshClassExt;
using YshSM;
using System.Web.UI.MobileControls;

public enum XmlType
{
    Name,
    Attribute
}

namespace FreeGrid
{
    public interface IDataGetter
    {
        object GetDataById(string strId);
    }
    public enum YshDBColType
    {
        eGeneral,
        eKey, 
        eAuto, 
        eCondition
    }
    public enum ShowState
    {
        eNormal,
        eReadOnly,
        eHidden
    }
    /// <summary>
    /// eSelf means the hosted control loads and keeps its own data. ePage means the page's save
    /// handles it.
    /// </summary>
    public enum SaveType
    {
        eNone, eSelf, ePage
    }
}
