/*
 * Stores and checks per-field signature records in table ES_SignRc, where a record number (RcId)
 * and a field key (RtfId) together identify one row. ESSignRcInfo holds one row's values, and
 * ESSignRcInfos keys those objects for lookup. ESSignRcRepo maps the columns in Init_ and moves
 * values between objects and the shared MainTable through _SetBO and _GetBO. Each public repo
 * method clears MainTable's values and filters before setting its own, either directly or through
 * GetOne, so no filter from an earlier call carries over. Compare hashes supplied content with MD5
 * and checks it against the stored ProtectContent.
 */
using System;

/// <summary>
/// Each instance mirrors one ES_SignRc row, and RcId and RtfId together pick that row in Save,
/// Delete and GetOne.
/// </summary>
public class ESSignRcInfo : BOItem
{
    #region 基本属性
    /// <summary>
    /// 记录编号
    /// </summary>
    public string RcId;
    /// <summary>
    /// 记录表主键
    /// </summary>
    public int RtfId;
    /// <summary>
    /// 记录表的(+vRtId_)
    /// </summary>
    public string RtId;
    /// <summary>
    /// 表编号singtable.Rttid
    /// </summary>
    public int RttId;
    /// <summary>
    /// 签章ID
    /// </summary>
    public int SignId;
    /// <summary>
    /// 记录签名，防止记录被修改 [保护内容]
    /// </summary>
    public string ProtectContent
    {
        get { return m_sMd5Content; }
        set { m_sMd5Content = value; }
    }
    string m_sMd5Content;
    /// <summary>
    /// 字段值是否有变
    /// </summary>
    public bool changed; //用于判断关联的字段值是否发生变化

    public string BindRtfIds;

    #endregion

    #region 构造方法
    /// <summary>
    /// These defaults are what GetOne returns when no row matches, so ProtectContent is then an
    /// empty string rather than null when Compare reads it.
    /// </summary>
    public ESSignRcInfo()
    {
        RcId = "";
        RtfId = 0;
        RtId = "";
        RttId = 0;
        SignId = 0;
        ProtectContent = "";
        changed = false;
    }
    #endregion

    #region 公共方法
    /// <summary>
    /// Runs after a save and flags the object as present in the database, as _GetBO also does for
    /// rows that are read.
    /// </summary>
    internal override void AfterSave_()
    {
        ExistsInDB = true;
    }

    #endregion
}

//类集合.
public class ESSignRcInfos : BOList<ESSignRcInfo>
{
    /// <summary>
    /// rtfid 作为Key
    /// </summary>
    /// <param name="item"></param>
    public void Add(ESSignRcInfo item)
    {
        // Keys by the bare RtfId, so RtfId 12 gives key "12", while GetListByRcId uses "F12"; Item
        // accepts both forms.
        Add(item.RtfId.ToString(), item, 0);
    }

    /// <summary>
    /// Tries the exact key first; otherwise it accepts only a key made of F followed by an integer
    /// and passes that number to ItemById. Example: if "F12" is not a key, it parses to 12 and
    /// calls ItemById(12); "X12" or "Fab" returns null.
    /// </summary>
    public new ESSignRcInfo Item(string key)
    {
        if (ContainsKey(key))
        {
            return base.Item(key);
        }
        else
        {
            if (key.Substring(0, 1) != "F") return null;
            int rtfId = 0;
            if (!int.TryParse(key.Substring(1), out rtfId)) return null;
            return ItemById(rtfId);
        }
    }
}

/// <summary>
///操作类.
/// </summary>
public class ESSignRcRepo : BOSet
{
    private ESSignRcInfo m_oPureObj = new ESSignRcInfo();

    /// <summary>
    /// 构造函数
    /// </summary>
    public ESSignRcRepo()
    {
        Init_();
    }

    /// <summary>
    /// 获取bo
    /// </summary>
    protected override void GetBO_()
    {
        m_oPureObj = _GetBO(0);
    }

    /// <summary>
    /// 初始化
    /// </summary>
    protected override void Init_()
    {
        SetMainTable("ES_SignRc", "", "", "", "", "");
        // RcId and RtfId are the only fields declared with the sixth argument true, and they are
        // the pair that every lookup filters on.
        AddFldInMain("RcId", CLDBCommon.ESDataTypes.ES_String, "", "", 50, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("RtfId", CLDBCommon.ESDataTypes.ES_Int, "", "", 0, true, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("RtId", CLDBCommon.ESDataTypes.ES_String, "", "", 20, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("RttId", CLDBCommon.ESDataTypes.ES_Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("SignId", CLDBCommon.ESDataTypes.ES_Int, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("ProtectContent", CLDBCommon.ESDataTypes.ES_String, "", "", 0, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
        AddFldInMain("BindRtfIds", CLDBCommon.ESDataTypes.ES_String, "", "", 1000, false, CESEnum_SysId.none, false, "", "", 0, false, true, "", false);
    }

    private void _SetBO(ESSignRcInfo x, int index = 0)
    {
        ClearValues();
        MainTable.SetFldValue("SignId", x.SignId, index);
        MainTable.SetFldValue("RcId", x.RcId, x.RcId, index);
        MainTable.SetFldValue("RtfId", x.RtfId, x.RtfId, index);
        MainTable.SetFldValue("RtId", x.RtId, index);
        MainTable.SetFldValue("RttId", x.RttId, index);
        MainTable.SetFldValue("ProtectContent", x.ProtectContent, index);
        MainTable.SetFldValue("BindRtfIds", x.BindRtfIds, index);
    }

    /// <summary>
    /// 读记录到bo
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    private ESSignRcInfo _GetBO(int index = 0)
    {
        return new ESSignRcInfo()
        {
            ExistsInDB = true,
            SignId = MainTable.GetFldValue<int>("SignId", index),
            RcId = MainTable.GetFldValue<string>("RcId", index),
            RtfId = MainTable.GetFldValue<int>("RtfId", index),
            RtId = MainTable.GetFldValue<string>("RtId", index),
            RttId = MainTable.GetFldValue<int>("RttId", index),
            ProtectContent = MainTable.GetFldValue<string>("ProtectContent", index),
            BindRtfIds = MainTable.GetFldValue<string>("BindRtfIds", index),
        };
    }

    /// <summary>
    /// 保存
    /// 存在则修改，不存在则新增
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    public bool Save(ESSignRcInfo x)
    {
        bool hasparent = false;

        try
        {
            // BeginTrans sets hasparent, which is then passed to CommitTrans and EndTrans;
            // EndTrans sits in finally, so it also runs when Add or Update fails and the method
            // returns false.
            BeginTrans(ref hasparent);

            ClearValuesAndFilter();
            MainTable.SetFilter("RcId", x.RcId);
            MainTable.SetFilter("RtfId", x.RtfId);
            // Existence probe on the same RcId and RtfId pair; it decides between insert and
            // update, and values and filter are cleared again before _SetBO fills the row.
            MainTable.GetOne("SignId");
            var isNew = (MainTable.RecordNum == 0);
            ClearValuesAndFilter();

            _SetBO(x);

            // With no matching row the object is inserted through Add, otherwise it goes through
            // Update; if either fails, the method returns false before CommitTrans.
            if (isNew)
            {
                if (!Add(false, "", true)) return false;
            }
            else
            {
                if (!Update(false, "", false, "")) return false;
            }

            return CommitTrans(ref hasparent);
        }
        finally
        {
            EndTrans(hasparent);
        }
    }

    /// <summary>
    /// 删除数据
    /// </summary>
    /// <param name="rcId">记录编号</param>
    /// <param name="rtfId">记录表关联字段</param>
    /// <returns></returns>
    public bool Delete(String rcId, int rtfId)
    {
        // Removes the rows matching the RcId and RtfId pair through MainTable directly, with no
        // transaction opened here.
        ClearValuesAndFilter();
        MainTable.SetFilter("RcId", rcId);
        MainTable.SetFilter("RtfId", rtfId);
        return MainTable.Delete();
    }

    /// <summary>
    /// 根据记录编号获取签名记录集,联合查记录表带出字段值
    /// </summary>
    /// <param name="rcId"></param>
    /// <returns></returns>
    public ESSignRcInfos GetListByRcId(string rcId)
    {
        ESSignRcInfos list = new ESSignRcInfos();
        ClearValuesAndFilter();
        MainTable.SetFilter("RcId", rcId);
        // A failed query raises through ThrowError with MainTable's error text, and an empty
        // result gives an empty list.
        if (!MainTable.GetList())
        {
            ThrowError(MainTable.ErrInfo);
        }
        if (MainTable.RecordNum == 0)
        {
            return list;
        }
        for (int i = 0; i < MainTable.RecordNum; i++)
        {
            ESSignRcInfo item = new ESSignRcInfo();
            item = _GetBO(i);
            // RtfId 12 becomes key "F12", the form that Item parses.
            list.Add("F" + item.RtfId.ToString(), item); //用 字段code作为key
        }
        return list;
    }

    /// <summary>
    /// 获取一条记录
    /// </summary>
    /// <param name="rcId"></param>
    /// <param name="rtfId"></param>
    /// <returns></returns>
    public ESSignRcInfo GetOne(String rcId, int rtfId)
    {
        ClearValuesAndFilter();
        MainTable.SetFilter("RcId", rcId);
        MainTable.SetFilter("RtfId", rtfId);
        // The row is fetched before reading field values; a missing row gives an empty object.
        if (!MainTable.GetList())
        {
            ThrowError(MainTable.ErrInfo);
        }
        if (MainTable.RecordNum == 0)
        {
            return new ESSignRcInfo();
        }
        // Reads row 0, so if several rows match the pair, only the first is returned.
        return _GetBO();
    }

    /// <summary>
    /// 比较多副签名数据
    /// </summary>
    /// <param name="rcId"></param>
    /// <param name="rtfId"></param>
    /// <param name="content"></param>
    /// <returns></returns>
    public bool Compare(string rcId, int rtfId, string content)
    {
        // Hashes content with Pubfunc.MD5_Str and compares it with string.Equals, which is
        // case-sensitive, against the stored ProtectContent. When no row matches, the comparison
        // uses the default ProtectContent of GetOne's new object.
        var rcinfo = GetOne(rcId, rtfId);
        return rcinfo.ProtectContent.Equals(Pubfunc.MD5_Str(content));
    }
}
