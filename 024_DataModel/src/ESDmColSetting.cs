/*
 * Holds one user's setting for a document-list column: its key, order, visibility and sort value,
 * plus a list type for a full set. ColName maps a known column key to a localized caption and, as
 * a side effect, sets DefaultIndex to the matching column enum. An unknown key yields an empty
 * string and leaves DefaultIndex unchanged.
 */
using CLDBCommon;
using System;

public class ESDmColSetting : ESDmBase
{
    /// <summary>
    /// Only marks the object as stored. No original-key copy is kept here, unlike the document
    /// classes.
    /// </summary>
    internal override void AfterSave_()
    {
        ExistsInDB = true;
    }

    public string ColKey;
    public int UserId;
    public int OrderNo;
    public int ShowCol;
    public int Sorting;

    /// <summary>
    /// Assigned only when ColName is read; until then it keeps its default value.
    /// </summary>
    public CESEnum_DOCCOLS_DM DefaultIndex;

    /// <summary>
    /// ColKey is upper-cased before matching, so "doc_name" and "DOC_NAME" both match. A null
    /// ColKey throws at ToUpper.
    /// </summary>
    public string ColName
    {
        get
        {
            string sName = "";
            switch (ColKey.ToUpper())
            {
                // Every case passes a resource key along with a built-in default text to
                // LoadResString.
                case "DOC_NAME":
                    sName = ResourceExternal.LoadResString("R57801", "文档名称");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_DOCNAME;
                    break;
                case "PATH_NAME":
                    sName = ResourceExternal.LoadResString("R57802", "文档库路径");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_PATH;
                    break;
                case "FILENAME_USER":
                    sName = ResourceExternal.LoadResString("R57803", "文件名");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_FILENAME;
                    break;
                case "CAXDOCTYPE":
                    sName = ResourceExternal.LoadResString("R57804", "文档类型");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_CAXDOCTYPE;
                    break;
                case "STATE":
                    sName = ResourceExternal.LoadResString("R57805", "状态");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_STATE;
                    break;
                case "VERSION":
                    sName = ResourceExternal.LoadResString("R57806", "当前版本号");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_VERSION;
                    break;
                case "OPERATE_TIME":
                    sName = ResourceExternal.LoadResString("R57814", "修改时间");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_OPERATETIME;
                    break;
                // LOCAL_PATH maps to COL_LOCALREV.
                case "LOCAL_PATH":
                    sName = ResourceExternal.LoadResString("R57808", "本地副本");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_LOCALREV;
                    break;
                case "CHECKOUT_BY_NAME":
                    sName = ResourceExternal.LoadResString("R57810", "签出人");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_CHECKOUT;
                    break;
                case "CREATOR_NAME":
                    sName = ResourceExternal.LoadResString("R57811", "创建人");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_CREATOR;
                    break;
                case "CREATE_TIME":
                    sName = ResourceExternal.LoadResString("R57812", "创建时间");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_CREATETIME;
                    break;
                case "OPERATOR_NAME":
                    sName = ResourceExternal.LoadResString("R57813", "修改人");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_OPERATOR;
                    break;
                case "SIZE":
                    sName = ResourceExternal.LoadResString("R57815", "文档大小");
                    DefaultIndex = CESEnum_DOCCOLS_DM.COL_SIZE;
                    break;
            }

            return sName;

        }
    }

    public ESDmColSetting() { }
    /// <summary>
    /// Sets every stored field; DefaultIndex stays unset until ColName is read.
    /// </summary>
    public ESDmColSetting(string colKey, int userId, int orderNo, int showCol, int sorting)
    {
        ColKey = colKey;
        UserId = userId;
        OrderNo = orderNo;
        ShowCol = showCol;
        Sorting = sorting;
    }


}

public class ESDmColSettings : BOList<ESDmColSetting>
{
    public ESDmColSettings() { }
}
