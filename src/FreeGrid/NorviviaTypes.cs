/*
 * Shared enums and a lookup interface for the grid code; XmlType is declared outside the
 * namespace, in the global one.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using System.Web.UI.HtmlControls;
using NorviviaCommon;
using NorviviaClassExt;
using NorviviaSM;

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
    public enum NorviviaDBColType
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
    /// YshAscxControl uses this value to choose where loaded data flows.
    /// </summary>
    public enum SaveType
    {
        eNone, eSelf, ePage
    }
}
