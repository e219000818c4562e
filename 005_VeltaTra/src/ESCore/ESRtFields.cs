/*
 * Keeps row-type fields in a BOList keyed by field name, with each field's Id passed as well so
 * entries can also be reached by id. Lookups try the name key first, then either a local name of
 * the form "F<id>" or a case-insensitive alias. ToXml_ wraps each field's own XML in one Fields
 * element.
 */
using System;
using System.Xml;

namespace ESCore;

/// <summary>
/// 字段集合类.
/// 必知:
/// 包含四大类信息:
/// ①系统信息: 如字段所在套红文版Id; 字段编号...
/// ②字段属性信息
/// ③字段关联信息:如如字段的OpCond条件表达式; 验证规则等;
/// ④字段与印章,2D条码对应关系信息
/// </summary>
public class ESRtFields : BOList<ESRtField>
{
    // Methods
    public ESRtField? Item(string key)
    {
        // Tries the name key first; any other key must start with F or f, so e.g. "F12" returns
        // ItemById(12), "Fx" returns null and "X12" throws.
        if (string.IsNullOrEmpty(key))
        {
            throw new ESProgException("The key of field to be find can not be empty.");
        }

        if (ContainsKey(key))
        {
            return base.Item(key);
        }

        if (key.ToUpper().Substring(0, 1) != "F")
        {
            throw new ESProgException(string.Format("Field {0} is not in the set of fields.", key));
        }

        var id = 0;
        if (int.TryParse(key.Substring(1), out id))
        {
            return ItemById(id);
        }

        return null;
    }

    public ESRtField FindByNameOrAlias(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            throw new ESProgException("The key of field to be find can not be empty.");
        }

        if (ContainsKey(key))
        {
            return base.Item(key);
        }

        // Returns the first field whose alias equals the key ignoring case, or null when no name
        // or alias matches; an empty key throws.
        foreach (var fld in this)
        {
            if (!string.IsNullOrEmpty(fld.Alias) && fld.Alias.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return fld;
            }
        }

        return null;
    }

    public new void Remove(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        if (ContainsKey(key))
        {
            base.Remove(key);
            return;
        }

        // Removes by id after dropping the first character without checking it; a one-character or
        // non-numeric remainder removes nothing.
        var id = 0;
        if (int.TryParse(key.Substring(1), out id))
        {
            RemoveById(id);
        }
    }

    public void Add(ESRtField f)
    {
        // The field's Name becomes the key and its Id is stored alongside it, so both should be
        // set before adding.
        Add(f.Name, f, f.Id);
    }

    public bool Exists(string name)
    {
        return ContainsKey(name);
    }

    internal XmlElement ToXml_(XmlDocument oXml)
    {
        var fldsNode = oXml.CreateElement("Fields");
        foreach (var f in this)
        {
            fldsNode.AppendChild(f.ToXml_(oXml));
        }
        return fldsNode;
    }

    public void AddRange(ESRtFields flds)
    {
        // Each field goes through Add, so it is keyed by its Name and Id like any other.
        for (var i = 0; i < flds.Count; i++)
        {
            Add(flds[i]);
        }
    }
}
