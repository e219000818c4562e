/*
 * Models database index definitions for a data source. CESType_IdxFld holds one indexed field and
 * its sort order, and ESDBIndex holds an index with its fields plus copies of Id, Name and IsIndex
 * as last saved. ESDBIndexs collects indexes by name and sets deleted ones aside in TobeDelete.
 * ESDBIndex.GetIndexCol_ turns the field list into a comma-separated column clause, and ESDBIndexs
 * offers helpers for a free index name, the clustered index and name uniqueness.
 */
using System.Collections.Generic;
using CLDBCommon;


public class CESType_IdxFld
{
    public int FldId;
    public string FldName = "";
    public CESEnum_OrdType OrderBy;
    public int FldNo;
    public bool DelFlag;
}

public class IdxFlds : BOList<CESType_IdxFld>
{
}

public class ESDBIndex : BOItem
{
    public int DtId;
    public string DtName = "";
    public int Id { get; internal set; }
    internal int Id_0 { get; set; }
    public string Name = "";
    public string Name_0 { get; internal set; }
    /// <summary>
    /// 是否聚簇索引
    /// </summary>
    public bool IsClustered;
    public bool IsUnique;
    public bool IsIndex_0 { get; internal set; }
    public bool IsIndex;
    public bool IsDelete;
    public bool IsChange;

    private IdxFlds m_oIdxFlds = new IdxFlds();

    /// <summary>
    /// 得到所有字段集合
    /// </summary>
    public IdxFlds IdxFlds
    {
        get { return m_oIdxFlds; }
    }
    public void AddFld(CESType_IdxFld item)
    {
        // Fields are keyed by FldName and also indexed by FldId, which RemoveFldId_ looks up;
        // removing an id that is not present does nothing.
        m_oIdxFlds.Add(item.FldName, item, item.FldId);
    }

    internal void RemoveFldId_(int fldId)
    {
        if (m_oIdxFlds.ContainsId(fldId)) m_oIdxFlds.RemoveById(fldId);
    }

    public int FldCount
    {
        get { return m_oIdxFlds.Count; }
    }

    public CESType_IdxFld FldItem(int i)
    {
        return m_oIdxFlds.Item(i);
    }

    public void RemoveFld(int i)
    {
        m_oIdxFlds.RemoveAt(i);
    }

    public void ClearFld()
    {
        m_oIdxFlds.Clear();
    }

    /// <summary>
    /// After a save, the current Id, Name and IsIndex are copied into their _0 counterparts and the
    /// delete and change flags are cleared, so the item matches what was just stored.
    /// </summary>
    internal override void AfterSave_()
    {
        this.ExistsInDB = true;
        this.Id_0 = this.Id;
        this.Name_0 = this.Name;
        this.IsIndex_0 = this.IsIndex;
        this.IsDelete = false;
        this.IsChange = false;
    }

    internal string GetIndexCol_()
    {
        string sCol = "";
        CESType_IdxFld item = null;
        string order = "";
        for (int i = 0; i < this.FldCount; i++)
        {
            item = this.IdxFlds.Item(i);
            // Example: field A ascending, B descending and C with any other order give quoted A
            // followed by " asc", quoted B with " desc", and C alone, joined by commas; the
            // quoting comes from SqlHelper.AddSquareBrackets for DBMSType2.
            switch (item.OrderBy)
            {
                case CESEnum_OrdType.eOrderByAsc:
                    order = " asc";
                    break;
                case CESEnum_OrdType.eOrderByDesc:
                    order = " desc";
                    break;
                default:
                    order = "";
                    break;
            }
            Pubfunc.f_appItemToList(string.Format("{0}{1}", SqlHelper.AddSquareBrackets(item.FldName, DBMSType2),
                                                        order),
                                    ref sCol, ",", false);
        }

        return sCol;
    }
}

/// <summary>
/// 指标中完整的指标集合,哪怕只有一个指标
/// </summary>
public class ESDBIndexs : BOList<ESDBIndex>
{
    private List<ESDBIndex> m_lTobeDelete = new List<ESDBIndex>();
    /// <summary>
    /// 得到所有需要删除的指标集合
    /// </summary>
    internal List<ESDBIndex> TobeDelete
    {
        get { return m_lTobeDelete; }
    }
    public void Add(ESDBIndex x)
    {
        // An index marked for deletion is not added under its name; it goes to TobeDelete only
        // when its Id is nonzero, and is otherwise dropped.
        if (x.IsDelete)
        {
            if (x.Id != 0)
            {
                this.m_lTobeDelete.Add(x);
            }
        }
        else
        {
            this.Add(x.Name, x, x.Id);
        }
    }
    /// <summary>
    /// 得到一个数据源的索引名称
    /// </summary>
    /// <param name="dtName"></param>
    /// <returns></returns>
    public string GetIdxName(string dtName)
    {
        int loop = -1;
        bool defFlag = false;
        string sValue = "";
        string temp = string.Format("IX_{0}", dtName); //内置Name
        // Tries IX_ plus dtName, then appends _1, _2 and so on until a name is not already a key.
        // Example: with IX_T and IX_T_1 taken, dtName T gives IX_T_2.
        while (!defFlag)
        {
            loop++;
            sValue = temp + (loop == 0 ? "" : ("_" + loop.ToString()));
            defFlag = !ContainsKey(sValue);
        }
        return sValue;
    }
    public bool CheckClustered(ref string idxName)
    {
        string oth = "";
        // Only the first clustered index found counts. The result is true when there is none or it
        // is idxName itself; idxName is then overwritten with that index's name, or with an empty
        // string if there is none.
        foreach (ESDBIndex item in this)
        {
            if (item.IsClustered)
            {
                oth = item.Name;
                break;
            }
        }

        bool bFlag = string.IsNullOrEmpty(oth) || oth == idxName;
        idxName = oth;
        return bFlag;
    }

    public bool CheckNameUnique(string idxName)
    {
        // A name already in use still counts as free when the index holding it is marked IsDelete.
        if (!ContainsKey(idxName)) return true;
        return this.Item(idxName).IsDelete;
    }
}
