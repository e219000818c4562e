/// <summary>
/// Office类型套红时的报表定义类
/// 在当前核心库中还没有把常规模式时的报表内嵌对象等通过公共方式适配WPS的方式取出来，因此
/// 目标是越简单越开放越好
/// </summary>
public class ESRtTableWord : BOItem
{
    /// <summary>
    /// Read by saving code outside this class; the field only holds the flag, and nothing here
    /// switches on it.
    /// </summary>
    internal int UseTrans = 0;//使用事务保存，0: 表示否 1：表示是
    /// <summary>
    /// WPS Sheet对象的ID
    /// </summary>
    public int SheetId = 0;
    /// <summary>
    /// WPS template的行跨度是以行为单位的：0表示没有特别标注
    /// </summary>
    public int Rf;
    public int Rt = 0;
    /// <summary>
    /// WPS template的列跨度是以列为单位的：0表示没有特别标注
    /// </summary>
    public int Cf;
    public int Ct = 0;
    /// <summary>
    /// 是否允许向下扩展
    /// </summary>
    public bool ExtDownward = false;
    /// <summary>
    /// 是否允许向右扩展
    /// </summary>
    public bool ExtRightward = false;

    public string RtId = "";
    public string RtName = "";
    public string SheetName = "";

    public CESEnum_TabStyle Style = CESEnum_TabStyle.simple;

    public string Alias = "";

    /// <summary>
    /// 不显示
    /// </summary>
    public bool Hidden = false;

    public int Num = 0;

    public string SysFldOrd = "";

    public bool Required = false;

    /// <summary>
    /// 取/设 报表表的ID
    /// </summary>
    public int Id { get ; internal set; } = 0;

    /// <summary>
    /// Holds the Id as of the last save, because AfterSave_ copies Id into it, so code comparing Id
    /// with Id_0 can tell whether the ID changed since then.
    /// </summary>
    public int Id_0 { get; internal set; } = 0;

    /// <summary>
    /// <para>取/设关联的数据表或视图ID</para>
    /// <para>建立页面表时设这个属性，更新对应的报表时取这个属性</para>
    /// </summary>
    public int DtId
    {
        get
        {
            // The table ID lives only in m_oDBTable, so DtId, DtId_0, Name, Name_0, RealName and
            // Created all read and write that one object and never keep a copy here.
            return m_oDBTable.Id;
        }
        set
        {
            m_oDBTable.Id = value;
        }
    }
    /// <summary>
    /// 取关联的数据表或视图的原ID
    /// </summary>
    internal int DtId_0 { get { return m_oDBTable.Id_0; } set { m_oDBTable.Id_0 = value; } }
    /// <summary>
    /// <para>取/设关联的数据表(或视图)名称</para>
    /// <para>如果是复杂类型(关联下层字段的字段)则返回或设置的是由前缀+表名或视图名组成的</para>
    /// </summary>
    public string Name
    {
        get
        {
            return m_oDBTable.Name;
        }
        set
        {
            m_oDBTable.Name = value;
        }
    }
    public string Name_0
    {
        get
        {
            return m_oDBTable.Name_0;
        }
        // Only code in this assembly can set the saved name, as AfterSave_ does after a save.
        internal set
        {
            m_oDBTable.Name_0 = value;
        }
    }
    /// <summary>
    /// <para>取/设关联的实际的数据表名(或视图名)</para>
    /// <para>如果如果关联下层字段并且有前缀，则取的是去掉前缀的名称</para>
    /// </summary>
    public string RealName
    {
        get
        {
            return m_oDBTable.RealName;
        }
        set
        {
            m_oDBTable.RealName = value;
        }
    }
    /// <summary>
    /// 是否已经由本对像创建
    /// </summary>
    public bool Created
    {
        get
        {
            return m_oDBTable.Created;
        }
        set
        {
            m_oDBTable.Created = value;
        }
    }
 /// <summary>
 /// <para>取/设页面字段集合</para>
 /// <para>必须调用ESRtFieldsWord类的方法来存取报表字段</para>
 /// </summary>
    public ESRtFieldsWord Fields
    {
        get
        {
            return this.m_oFlds;
        }
        // Replacing the collection leaves m_oFlds_0 as it was, so FldIdsTobeDeleted_ still
        // compares the new set against the old one.
        set
        {
            this.m_oFlds = value;
        }
    }
    private ESRtFieldsWord m_oFlds = new ESRtFieldsWord();
    /// <summary>
    /// 子对象
    /// </summary>
    private ESRtFieldsWord m_oFlds_0 = new ESRtFieldsWord();
    /// <summary>
    /// 取分组表(数据表或视图)信息
    /// </summary>
    private ESRtFieldsWord m_oGrpFlds = new ESRtFieldsWord();
    /// <summary>
    /// 取分组表(数据表或视图)信息
    /// </summary>
    public ESRtFieldsWord GrpFields
    {
        get
        {
            return m_oGrpFlds;
        }
    }
    /// <summary>
    /// 数据表内容
    /// </summary>
    private ESDBTableWord m_oDBTable = new ESDBTableWord();
    /// <summary>
    /// Scans Fields, not GrpFields, and is true once any field has GrpNo above zero; an empty field
    /// set gives false.
    /// </summary>
    public bool HasGrp
    {
        get
        {
            bool blnR = false;
            foreach (ESRtFieldWord oFld in this.Fields)
            {
                if (oFld.GrpNo > 0)
                {
                    blnR = true;
                    break;
                }
            }
            return blnR;
        }
    }
    /// <summary>
    /// 保存后处理
    /// </summary>
    internal override void AfterSave_()
    {
        // Marks the row as stored and copies Id and Name into their _0 copies, so the saved values
        // become the new baseline; each field then records its own save.
        ExistsInDB = true;
        Id_0 = Id;
        this.Name_0 = Name;
        foreach (ESRtFieldWord oFld in this.Fields)
        {
            oFld.AfterSave_();
        }
    }
    /// <summary>
    /// 通过比较准备要保存的与查出的对像确定被删除字段ID
    /// </summary>
    /// <returns>被删除字段ID</returns>
    internal string FldIdsTobeDeleted_()
    {
        // Builds a comma-separated list with no trailing comma, for example old IDs 3, 5 and 8
        // against current ID 5 give "3,8"; the result is an empty string when nothing was removed.
        string strR = "";
        foreach (ESRtFieldWord oFld in this.m_oFlds_0)
        {
            if (!this.m_oFlds.ContainsId(oFld.Id))
            {
                if (!string.IsNullOrEmpty(strR))
                {
                    strR += ",";
                }
                strR += oFld.Id.ToString();
            }
        }
        return strR;
    }
}

/// <summary>
/// 报表表 - 集合类
/// </summary>
public class ESRtTablesWord : BOList<ESRtTableWord>
{
    /// <summary>
    /// 通过报表字段ID来取实体表上被对应的数据表字段信息
    /// </summary>
    /// <param name="rtfId">报表字段ID</param>
    public ESDBFieldWord GetFieldNameByRtfId(int rtfId)
    {
        // Searches tables in order, then each table's fields in order, and copies the first field
        // whose Id matches into a new object; the copy's Id is BaseFldId, not the report field ID.
        // Returns null when no field matches.
        ESDBFieldWord oFldR = new ESDBFieldWord();
        for (int t = 0; t < Count; t++)
        {
            ESRtTableWord oTbl = Item(t);
            for (int i = 0; i < oTbl.Fields.Count; i++)
            {
                ESRtFieldWord oFld = oTbl.Fields.Item(i);
                if (oFld.Id == rtfId)
                {
                    oFldR.BaseType = oFld.BaseType;
                    oFldR.DataType = oFld.DataType;
                    oFldR.InnerType = oFld.InnerType;
                    oFldR.Name = oFld.Name;
                    oFldR.Id = oFld.BaseFldId;
                    oFldR.PicType = oFld.PicType;
                    oFldR.RealName = oFld.RealName;
                    return oFldR;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// 通过报表字段ID来取对应的报表字段信息
    /// </summary>
    /// <param name="rtfId">报表字段ID</param>
    public ESRtFieldWord GetFieldByRtfId(int rtfId)
    {
        // Same search order as GetFieldNameByRtfId, but returns the field object itself, so
        // changes to it show up in its table's Fields.
        for (int t = 0; t < Count; t++)
        {
            ESRtTableWord oTbl = Item(t);
            for (int i = 0; i < oTbl.Fields.Count; i++)
            {
                ESRtFieldWord oFld = oTbl.Fields.Item(i);
                if (oFld.Id == rtfId)
                {
                    return oFld;
                }
            }
        }
        return null;
    }
    /// <summary>
    /// 通过报表字段对应实体表字段ID来取报表字段信息
    /// </summary>
    public ESRtFieldWord GetFieldByFldId(int fldId)
    {
        // Matches on BaseFldId; if several report fields share one base field, the first in
        // table-then-field order is returned, and null when none match.
        for (int t = 0; t < Count; t++)
        {
            ESRtTableWord oTbl = Item(t);
            for (int i = 0; i < oTbl.Fields.Count; i++)
            {
                ESRtFieldWord oFld = oTbl.Fields.Item(i);
                if (oFld.BaseFldId == fldId)
                {
                    return oFld;
                }
            }
        }
        return null;
    }
}
