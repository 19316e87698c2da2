/*
 * Three plain holders filled from LINQ-to-XML elements or a hashtable, with every property
 * defaulting to "". Values come through the GetAttribute and GetValue extensions, which return ""
 * for anything missing. Any exception during construction resets the whole object through Init, so
 * no partly filled object remains.
 */
using System;
using System.Xml.Linq;
using System.Collections;

public class JSDataKey
{
    public string Id { get; set; }
    public string Db { get; set; }
    public string Src { get; set; }
    public string Col { get; set; }
    public string Param { get; set; }
    public string Type { get; set; }

    /// <summary>
    /// Param is read from the attribute named "i", not "param".
    /// </summary>
    public JSDataKey(XElement xElement)
    {
        try
        {
            Id = xElement.GetAttribute("id");
            Db = xElement.GetAttribute("db");
            Src = xElement.GetAttribute("src");
            Col = xElement.GetAttribute("col");
            Param = xElement.GetAttribute("i");
            Type = xElement.GetAttribute("type");
        }
        catch (Exception) { Init(); }

    }

    public JSDataKey()
    {
        Init();
    }

    public void Init()
    {
        Id = "";
        Db = "";
        Src = "";
        Col = "";
        Param = "";
        Type = "";
    }

}

public class JSData
{
    public string Id { get; set; }
    public string Value { get; set; }

    /// <summary>
    /// Expects entries under the keys "id" and "value"; an absent key gives "".
    /// </summary>
    public JSData(Hashtable ht)
    {
        try
        {
            Id = ht.GetValue("id");
            Value = ht.GetValue("value");
        }
        catch (Exception) { Init(); }
    }

    public JSData()
    {
        Init();
    }

    public void Init()
    {
        Id = "";
        Value = "";
    }
}

public class DataSource
{
    public string Db { get; set; }
    public string Src { get; set; }
    public string Col { get; set; }
    public string Deftype { get; set; }
    public string Save { get; set; }
    public string Key { get; set; }

    /// <summary>
    /// Reads the db, src, col, deftype, save and key attributes under the same names as the
    /// properties.
    /// </summary>
    public DataSource(XElement x)
    {
        try
        {
            Db = x.GetAttribute("db");
            Src = x.GetAttribute("src");
            Col = x.GetAttribute("col");
            Deftype = x.GetAttribute("deftype");
            Save = x.GetAttribute("save");
            Key = x.GetAttribute("key");
        }
        catch (Exception) { Init(); }
    }

    public DataSource()
    {
        Init();
    }

    public void Init()
    {
        Db = "";
        Src = "";
        Col = "";
        Deftype = "";
        Save = "";
        Key = "";
    }

}
