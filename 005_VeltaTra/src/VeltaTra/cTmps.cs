namespace VeltaTra;


/// <summary>
/// Template list whose entries are keyed by RtId.
/// </summary>
public class cTmps : BOList<cTmp>
{
    #region 重载方法
    /// <summary>
    /// 添加对象，（以对象Id为key）
    /// 采用此种方式添加可以根据反射从外部（非套打程序内）修改某些属性等，
    /// 如果只添加对象，不做其它特殊操作，尽量使用重载的简单add方法。
    /// </summary>
    /// <param name="item"></param>
    public new void Add(cTmp item)
    {
        // The key is RtId at the time of adding; a later change to RtId does not rekey the entry.
        base.Add(item.RtId, item
            , item.ObjId);
    }
    #endregion
}
