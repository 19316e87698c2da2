/*
 * Extension helpers for searching LINQ-to-XML trees and for unpacking AjaxPro arrays into
 * hashtables. GetAllElements walks descendants depth first and keeps only those with a non-empty
 * id attribute or named "d"; the element overload of GetChildElements filters that result.
 * GetName, GetAttribute and GetValue return "" instead of throwing. GetList and GetKeyValue turn
 * client-sent arrays of objects into hashtables and look up a "value" by its "key".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Data;

public static class XmlExtend
{
    /// <summary>
    /// Filters only the given list, without descending into children. Name mode reads values[0];
    /// Attribute mode needs values[0] as the attribute name and values[1] as the value. Any other
    /// XmlType matches nothing.
    /// </summary>
    public static List<XElement> GetChildElements(this List<XElement> lstXelement, XmlType xmlType, params string[] values)
    {
        List<XElement> lstXe = new List<XElement>();
        foreach (XElement x in lstXelement)
        {
            switch (xmlType)
            {
                case XmlType.Name: if (x.GetName().Equals(values[0])) lstXe.Add(x); break;
                case XmlType.Attribute: if (x.GetAttribute(values[0]).Equals(values[1])) lstXe.Add(x); break;
            }
        }
        return lstXe;
    }

    /// <summary>
    /// Candidates come from GetAllElements, so a descendant without an id and not named "d" is
    /// never returned, whatever its name.
    /// </summary>
    public static List<XElement> GetChildElements(this XElement xelement, XmlType xmlType, params string[] values)
    {
        List<XElement> lstXe = new List<XElement>();
        List<XElement> lstXElement = xelement.GetAllElements();

        foreach (XElement x in lstXElement)
        {
            switch (xmlType)
            {
                case XmlType.Name: if (x.GetName().Equals(values[0])) lstXe.Add(x); break;
                case XmlType.Attribute: if (x.GetAttribute(values[0]).Equals(values[1])) lstXe.Add(x); break;
            }
        }
        return lstXe;
    }

    /// <summary>
    /// Pre-order: each element is added before its descendants, and recursion continues through
    /// elements that are not kept.
    /// </summary>
    public static List<XElement> GetAllElements(this XElement xElement)
    {
        List<XElement> lstXe = new List<XElement>();
        foreach (XElement x in xElement.Elements())
        {
            if (!x.GetAttribute("id").Equals(string.Empty) || x.GetName().Equals("d")) lstXe.Add(x);
            lstXe.AddRange(x.GetAllElements());
        }
        return lstXe;
    }

    public static string GetName(this XElement xelement)
    {
        try
        {
            return xelement.Name.LocalName;
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// A missing attribute makes Attribute return null and the exception is caught, so absent and
    /// empty attributes both read as "".
    /// </summary>
    public static string GetAttribute(this XElement xelement, string attr)
    {
        try
        {
            return xelement.Attribute(attr).Value;
        }
        catch (Exception) { return ""; }
    }
}

public static class JavaScriptArrayExtend
{
    /// <summary>
    /// Every item must be an AjaxPro.JavaScriptObject, otherwise the foreach cast throws.
    /// </summary>
    public static List<Hashtable> GetList(this AjaxPro.JavaScriptArray jsArray)
    {
        List<Hashtable> lstHs = new List<Hashtable>();
        Hashtable ht;
        foreach (AjaxPro.JavaScriptObject js in jsArray)
        {
            ht = new Hashtable();
            foreach (string key in js.Keys)
            {
                ht.Add(key, js[key]);
            }
            lstHs.Add(ht);
        }
        return lstHs;
    }
}

public static class HashtableExtend
{
    /// <summary>
    /// Returns the "value" of the first hashtable whose "key" equals the given key as a string, or
    /// null when none matches.
    /// </summary>
    public static string GetKeyValue(this List<Hashtable> lst, string key)
    {
        foreach (Hashtable ht in lst)
        {
            if (ht.GetValue("key").Equals(key)) return ht.GetValue("value");
        }
        return null;
    }

    /// <summary>
    /// A missing key or a null value makes ToString throw, which is turned into "".
    /// </summary>
    public static string GetValue(this Hashtable ht, string key)
    {
        try
        {
            return ht[key].ToString();
        }
        catch (Exception) { return ""; }
    }
}
