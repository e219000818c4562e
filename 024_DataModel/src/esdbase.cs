/*
 * Abstract base for document-management objects, with ExistsInDB saying whether a record is stored
 * and AfterSave_ as the post-save step each subclass defines.
 */
using CLDBCommon;

/// <summary>
/// 文档管理对象基类
/// </summary>
public abstract class ESDmBase : ESBaseObj
{
    private bool m_bInDB;   // 是否已经保存到数据库

    public override DBMSTypes DBMSType2
    {
        get;
        set;
    }
    public bool ExistsInDB
    {
        get { return m_bInDB; }
        set { m_bInDB = value; }
    }
    abstract internal void AfterSave_();
}
public abstract class ESDmBaseRepo : BOSet
{
    // ## 非表属性
    public string LocalFileName;
}
